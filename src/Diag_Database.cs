/*
 * Lists each session project with record counts for tblDts, tblUser and tblRevisionHistory,
 * skipping tables that do not exist. It returns an empty string when the session or its project
 * list is null.
 */
using System.Linq;
using MqCenCore;
using VNDBUtils;
namespace VNConfigUtils
{
    class Diag_Database
    {
        public static string GetLog(MqCensusSessionCore session)
        {
            var stringBldr = new System.Text.StringBuilder();
            var tables = new[] { "tblDts", "tblUser", "tblRevisionHistory" };

            if (session != null && session.Projects != null)
            {
                foreach (VNProject project in session.Projects)
                {
                    if (project != null)
                    {
                        stringBldr.Append("Project: " + project.Name);
                        stringBldr.AppendLine();
                        foreach (var table in tables)
                        {
                            // Open is called once per table inside the loop, while Close is called
                            // once after all three tables.
                            project.Open();
                            var dataStore = project.DataStore(VNDataStore.DataStoreType.MqMsSql);
                            var dbTable = new VNDBUtils.DBTable(dataStore, table);
                            if (dbTable.Exists())
                            {
                                var sql = new SQLStatementBuilder();
                                sql.SelectAll(table);
                                // Count comes from a SELECT of all columns of the table, run
                                // through the project's SQL Server data store.
                                var count = dataStore.GetCount(sql.GetSQL());
                                stringBldr.Append($"{table}: {count} records");
                                stringBldr.AppendLine();
                            }
                        }

                        project.Close();
                    }

                    stringBldr.AppendLine();
                }
            }

            return stringBldr.ToString();
        }
    }
}
