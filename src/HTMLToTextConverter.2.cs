/*
 * Converts the HTML stored in one text column of a project's tblDts table to plain text, row by
 * row, and reports the result in a message box. It reads every row's nID and column value,
 * extracts the body text, and writes it back with one UPDATE per row. Rows whose text or
 * conversion is empty are left untouched.
 */
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;
using MqWPFCloudCenv1;
using ScheduleQueryService2016;
using System;
using System.Data;
using System.Windows;
using VNDBUtils;

namespace VNConfigUtils
{
    class HTMLToTextConverter
    {
        public static void Convert(VNProject project, string dbFieldName)
        {
            try
            {
                // A blank or whitespace-only name falls back to mDetailedDescription.
                if (string.IsNullOrWhiteSpace(dbFieldName)) dbFieldName = "mDetailedDescription";
                // Doubles any ] so the name stays inside the [ ] identifier quoting used below.
                // For example, a]b becomes [a]]b].
                dbFieldName = dbFieldName.Replace("]", "]]");
                string strSQL = $"SELECT nID, [{dbFieldName}] FROM tblDts";
                using (var aDataTable = project.DataStore(VNDataStore.DataStoreType.OLEDB_JET_DEFAULT).ExecuteQuery(strSQL).Tables[0])
                {
                    foreach (DataRow aRow in aDataTable.Rows)
                    {
                        int nID = MqCenUtils.IfNullL(aRow[0]);
                        string text = MqCenUtils.IfNull(aRow[1]);

                        if (text != "")
                        {
                            string converted = MqHtmlUtils.ExtractBodyAsText(text).Trim();

                            // A conversion that trims to empty leaves the original HTML in place
                            // instead of blanking the field.
                            if (converted != "")
                            {
                                // Single quotes in the text are doubled to fit the SQL string
                                // literal. For example, it's becomes it''s.
                                strSQL = $"UPDATE tblDts SET [{dbFieldName}]='" + converted.Replace("'", "''") + $"' WHERE nID={nID}";
                                project.DataStore(VNDataStore.DataStoreType.OLEDB_JET_DEFAULT).ExecuteScalar(strSQL);
                            }
                        }
                    }
                }

                MessageBox.Show("Finished converting the description field to text");
            }
            catch (Exception exc)
            {
                // Rows already updated before a failure stay updated, because each UPDATE is
                // issued separately.
                MessageBox.Show($"Failed converting the description field to text {exc.Message}");
            }
        }
    }
}
