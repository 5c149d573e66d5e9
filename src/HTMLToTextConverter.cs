/*
 * Replaces the HTML stored in one column of a project's tblDts table with its plain body text, row
 * by row, and reports the outcome in a message box.
 */
using System;
using System.Data;
using MqCenCore;
using VNDBUtils;
using System.Windows;
using MqUtilsNET;

namespace VNConfigUtils
{
    class HTMLToTextConverter
    {
        /// <summary>
        /// Reads nID and the chosen column for every row, and writes back the trimmed body text
        /// only where both the value and the extracted text are non-empty. A blank column name
        /// falls back to mDetailedDescription. Rows updated before a failure stay updated, and the
        /// failure message shows the exception text.
        /// </summary>
        public static void Convert(VNProject project, string dbFieldName)
        {
            try
            {               
                if (string.IsNullOrWhiteSpace(dbFieldName)) 
                {
                    dbFieldName = "mDetailedDescription"; 
                }
                // Doubling "]" keeps the name inside the bracketed identifier, so a]b becomes
                // [a]]b].
                var sql = "SELECT nID, [" + dbFieldName.Replace("]", "]]") + "] FROM tblDts";
                using (DataTable dtbl = project.DataStore(VNDataStore.DataStoreType.UserDtsTable).ExecuteQuery(sql).Tables[0])
                {
                    foreach (DataRow dr in dtbl.Rows)
                    {
                        int nID = MqCenUtils.IfNullL(dr[0]);
                        string value = MqCenUtils.IfNull(dr[1]);

                        if (value != "")
                        {
                            string txt = MqHtmlUtils.ExtractBodyAsText(value).Trim();
                            if (txt != "")
                            {
                                // Single quotes are doubled for the SQL literal, so it's becomes
                                // 'it''s'; nID comes from the numeric first column.
                                sql = "UPDATE tblDts SET [" + dbFieldName.Replace("]", "]]") + "]='" + txt.Replace("'", "''") + "' WHERE nID=" + nID;
                                project.DataStore(VNDataStore.DataStoreType.UserDtsTable).ExecuteScalar(sql);
                            }
                        }
                    }
                }                
                MessageBox.Show("Finished converting the description field to text");
            }
            catch (Exception exc)
            {
                MessageBox.Show("Failed converting the description field to text " + exc.Message);
            }
        }
    }
}
