/*
 * Turns an exported survey CSV into readable text saved beside it with a .txt extension. Each row
 * is written column by column, leaving out the columns picked by IsColumnToSkip. Question names go
 * before their values, and the quiz name is underlined with dashes. Exceptions are logged, not
 * thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using MqUtilsNET;

namespace VNConfigUtils
{
    class ThinkrificConverter
    {
        public void Convert(string file)
        {
            try
            {
                string result = "";

                // Carries across columns and rows: once set, the next kept column is consumed to
                // clear it instead of being written.
                bool skip = false;

                DataTable dt = CSV.CSVFileToDataSet_DoNotUse(file, true);
                if(dt != null)
                {
                   
                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (DataColumn col in dt.Columns)
                        {
                            if (IsColumnToSkip(col.ColumnName) == false)
                            {
                                if (skip == false)
                                {
                                    string val = MqCenUtils.IfNull(row[col.ColumnName]);

                                    if (col.ColumnName.IndexOf("Question #") >= 0)
                                    {
                                        // An empty question column that is not a response sets
                                        // skip, so its own value is not written and the following
                                        // kept column is dropped too.
                                        if (string.IsNullOrEmpty(val) == true && col.ColumnName.IndexOf(".Response") < 0) //skip empty rows
                                        {
                                            skip = true;
                                        }
                                        else
                                        {
                                            // For a non-empty question, the column name comes
                                            // first, followed by a dash.
                                            result += col.ColumnName + " - ";
                                        }
                                    }

                                    if (skip == false)
                                    {
                                        if (col.ColumnName.IndexOf(".Response") >= 0)
                                        {
                                            // Response values get a leading dash and a blank line
                                            // after them, separating one question from the next.
                                            result += " - " + val + "\r\n\r\n";
                                        }
                                        else
                                        {
                                            result += val + "\r\n";
                                        }

                                        if (col.ColumnName == "Survey/Quiz Name")
                                        {
                                            // One dash per character of the quiz name, so a
                                            // ten-letter name gets ten dashes beneath it.
                                            for (int i = 0; i < val.Length; i++)
                                            {
                                                result += "-";
                                            }
                                            result += "\r\n";
                                        }

                                    }
                                }
                                else
                                {
                                    skip = false;
                                }
                            }
                        }
                        result += "\r\n";
                    }
                }

                // Overwrites any existing file with the same name and .txt extension, writing
                // UTF-8.
                StreamWriter writer = new StreamWriter(Path.ChangeExtension(file, ".txt"), false, UTF8Encoding.UTF8);

                writer.Write(result);

                writer.Flush();
                writer.Close();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns true for the fixed summary column names listed and for names containing
        /// "Correct?" past their first character; a name starting with it gives IndexOf 0 and is
        /// kept.
        /// </summary>
        private bool IsColumnToSkip(string colName)
        {
            bool returnvalue = false;
            if (colName == "Course Name" ||
                colName == "Student Name" ||
                colName == "Student Email" ||
                colName == "Total Number of Questions" ||
                colName == "Total Correct" ||
                colName == "% Score" ||
                colName == "Date Completed (UTC)")
            {
                returnvalue = true;
            }
            else if (colName.IndexOf("Correct?") > 0)
            {
                returnvalue = true;
            }


            return returnvalue;
        }
    }
}
