/*
 * Turns an exported survey or quiz CSV into a readable text file next to it. Each row becomes a
 * block of labelled question and response lines, and IsColumnToSkip drops the identity and scoring
 * columns. Errors from reading or writing are logged, not thrown.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using MqUtilsNET;

namespace VNConfigUtils
{
    class ThinkrificConverter
    {
        public void Convert(string file)
        {
            try
            {
                string ret = "";
                // Set when a "Question #" column other than a response is empty. The next kept
                // column is then skipped and the flag cleared, so an empty question hides its
                // response too. The flag is not reset at row end.
                bool skipNext = false;
                // If the CSV yields no table, ret stays empty and an empty .txt file is still
                // written.
                DataTable dt = CSV.CSVFileToDataSet_DoNotUse(file, true);
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (DataColumn col in dt.Columns)
                        {
                            if (!IsColumnToSkip(col.ColumnName))
                            {
                                if (!skipNext)
                                {
                                    string val = MqCenUtils.IfNull(row[col.ColumnName]);
                                    // A column whose name has both Question # and .Response gets
                                    // its name plus " - " here, then " - " and the value below, so
                                    // its line reads name -  - value.
                                    if (col.ColumnName.IndexOf("Question #") >= 0)
                                    {
                                        if (string.IsNullOrEmpty(val) && col.ColumnName.IndexOf(".Response") < 0)
                                        {
                                            skipNext = true;
                                        }
                                        else
                                        {
                                            ret += col.ColumnName + " - ";
                                        }
                                    }
                                    if (!skipNext)
                                    {
                                        if (col.ColumnName.IndexOf(".Response") >= 0)
                                        {
                                            // Response values end with a blank line, which
                                            // separates one question from the next.
                                            ret += " - " + val + "\r\n\r\n";
                                        }
                                        else
                                        {
                                            // TEXT
                                            ret += val + "\r\n";
                                        }
                                        // The quiz name is underlined with one dash per character;
                                        // a 6-character name gets six dashes.
                                        if (col.ColumnName == "Survey/Quiz Name")
                                        {
                                            for (int i = 0; i < val.Length; i++)
                                            {
                                                ret += "-";
                                            }
                                            ret += "\r\n";
                                        }
                                    }
                                }
                                else
                                {
                                    skipNext = false;
                                }
                            }
                        }
                        // A blank line closes each row's block.
                        ret += "\r\n";
                    }
                }
                // Writes beside the input, with the extension changed to .txt, as UTF-8, replacing
                // any existing file.
                StreamWriter w = new StreamWriter(Path.ChangeExtension(file, ".txt"), false, Encoding.UTF8);
                w.Write(ret);
                w.Flush();
                w.Close();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        bool IsColumnToSkip(string colName)
        {
            bool ret = false;
            // Exact-name matches drop the fixed identity, score and date columns. A name that
            // contains Correct? after its first character is dropped too, while one starting with
            // Correct? is kept.
            if (colName == "Course Name" || colName == "Student Name" || colName == "Student Email" ||
                colName == "Total Number of Questions" || colName == "Total Correct" || colName == "% Score" ||
                colName == "Date Completed (UTC)")
            {
                ret = true;
            }
            else if (colName.IndexOf("Correct?") > 0)
            {
                ret = true;
            }
            return ret;
        }
    }
}
