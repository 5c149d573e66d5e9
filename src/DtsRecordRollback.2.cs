/*
 * Reverses changes that the built-in Issue_Agent user made to asset and user records. It reads the
 * revision history and writes earlier values back. Each method picks candidate records either
 * through the records API with a SQLStatementBuilder filter or by a direct query on
 * tblRevisionHistory. Before calling Update, it checks that the automated change is still the
 * relevant latest one for that field. The asset methods build a per-record logMessage trace that
 * goes to MqEventLog once per record. FindOldUserName is the fallback that resolves a name from
 * history to an account when no exact user name matches, and no state is kept between calls.
 */
using System;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using System.Data;
using VNDBUtils;

namespace VNConfigUtils
{
    class DtsRecordRollback
    {
        /// <summary>
        /// Restores the assignee of Unallocated assets updated on or after onlyIfUpdatedAfterTS.
        /// This happens only when the last Status change was made by Issue_Agent from Assigned. The
        /// earlier assignee must resolve to an account. The last Assigned status loaded from
        /// onlyIfAssignedAfterTS onward must come from someone other than Issue_Agent.
        /// </summary>
        public void AssignAutoUnallocatedAssets(VNProject assetsProj,DateTime onlyIfUpdatedAfterTS,DateTime onlyIfAssignedAfterTS)
        {
            string logMessage = "Starting to reassign assets that were checked-in by business rules...";
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.Unallocated);
            sql.AddGTECondition(Asset.DtsFields.UpdatedDate, onlyIfUpdatedAfterTS);
            // A null result is handled by the else branch below as "no assets". An empty array
            // passes the check and the loop simply runs zero times, so only the total line is
            // logged.
            int[] assetIDS = assetsProj.Records.GetIDs(sql);
            if (assetIDS != null)
            {
                logMessage += $"\nProcessing a total of {assetIDS.Count()} assets.";
                MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
                int processedAssets = 0;
                
                foreach (int id in assetIDS) {
                    // logMessage is reset here for every asset, so each event log entry written at
                    // the end of the loop holds one asset's trace only.
                    logMessage = $"Starting to process asset with id: {id}, processed already:{processedAssets}";
                    MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
                    processedAssets++;
                    logMessage = $"Process asset with id: {id}";
                    DtsRecord assetRec = assetsProj.Records.GetRecord(id);
                    DtsRecHistoryChange statusChange = assetRec.History.LastChange(Asset.DtsFields.Status,"");
                    if(statusChange!=null)
                    {
                        logMessage +="\nThe last change to the Status field was found in the history. Checking if it was made by issueagent...";
                        // Only changes recorded under the Issue_Agent built-in user count. The
                        // user name from history is trimmed and lower-cased before it is compared
                        // with the built-in user name.
                        if (statusChange.UserName.Trim().ToLower()==UserAccount.BuiltinUsers.Issue_Agent.UserName){
                            if(statusChange.PreviousValue==Asset.StatusLifeCycle.Assigned.ToString())
                            {
                                logMessage += $"\nYes, it was changed by issueagent. \nThe previous Status was 'Assigned' (in revision {statusChange.Revision}). Now checking if the assignee was valid (not none, etc).";
                                int revNum = statusChange.Revision;
                                DtsRecHistoryQuery reassignedQuery = new DtsRecHistoryQuery(assetsProj);
                                int[] reassignedFields = new int[2] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Allocated_To_Person_MainTab.ID };
                                // Loads history for both allocation fields, limited to the same
                                // revision number as the status change, so the assignee cleared in
                                // that same save is found. DateTime.MinValue sets no lower date
                                // bound.
                                reassignedQuery.Load(DateTime.MinValue,id,reassignedFields, $"nRevisionNumber={revNum}");
                                // If neither allocation field changed in that revision, revChange
                                // is null and nothing further is appended before the log line at
                                // the end of the loop.
                                DtsRecHistoryChange revChange = reassignedQuery.Changes.FirstOrDefault();
                                if (revChange!=null)
                                {
                                    // PreviousValue holds the assignee from before the automated
                                    // save, as a user name string, and is the value to restore.
                                    string revUserName = revChange.PreviousValue;
                                    if(!UserAccount.ValueIsEmptyOrNone(revUserName))
                                    {
                                        logMessage +=$"\nYes, the previous assignee seems valid: {revUserName}. Now checking if it's a valid user in VIZOR.";
                                        // Exact user name match first. If none is found,
                                        // FindOldUserName retries by matching full names that
                                        // start with the name followed by " (".
                                        UserAccount userAccount = assetsProj.Session.UserAccounts.FirstWithName(revUserName);
                                        if(userAccount==null)
                                        {
                                            userAccount = FindOldUserName(revUserName, assetsProj);
                                        }
                                        if(userAccount!=null)
                                        {
                                            logMessage += $"\nYes, the previous assignee IS a valid user in VZ: {revUserName}. Now checking if the last assignment was after: {onlyIfAssignedAfterTS}";
                                            bool isAssignedAfter = false;
                                            DtsRecHistoryQuery assignedAfterQuery = new DtsRecHistoryQuery(assetsProj);
                                            int[] statusFields = new int[] { Asset.DtsFields.Status.ID };
                                            // Loads Status changes from onlyIfAssignedAfterTS
                                            // onward whose new value is the text "Assigned".
                                            assignedAfterQuery.Load(onlyIfAssignedAfterTS,id, statusFields, $"tCurrentValue='{Asset.StatusLifeCycle.Assigned.ToString()}' ");
                                            if (assignedAfterQuery!=null && assignedAfterQuery.Changes.Count >0)
                                            {
                                                // Only the last entry of the loaded changes is
                                                // checked. If that entry is by Issue_Agent, the
                                                // asset is left as is, even when an earlier entry in
                                                // the list came from another user.
                                                DtsRecHistoryChange changeAssigned = assignedAfterQuery.Changes.Last();
                                                if (changeAssigned!=null&& changeAssigned.UserName.Trim().ToLower() != UserAccount.BuiltinUsers.Issue_Agent.UserName)
                                                {
                                                    isAssignedAfter = true;
                                                }
                                            }
                                            if(isAssignedAfter)
                                            {
                                                // Starts from the record's save collection, adds the
                                                // restored assignee ID, and stores the whole trace
                                                // in ActivityLog so the reason is kept on the record
                                                // itself.
                                                FieldValueCollection newValues = assetRec.FieldValuesToSave();
                                                newValues.Add(Asset.DtsFields.Allocated_To_Person, userAccount.ID);
                                                logMessage += $"\nReverting back to the previous assignee.\n\n==>Reassigning {id} to :{revChange.PreviousValue} - {userAccount.ID}";
                                                newValues.Add(Asset.DtsFields.ActivityLog, logMessage);
                                                assetRec.Update(newValues, false);
                                                // After the save, the event log gets a compact
                                                // pipe-separated line in the form
                                                // Reassigning||<serial number>|<account name>
                                                // instead of the detailed trace.
                                                logMessage = $"Reassigning||{assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber)}|{userAccount.Name}";
                                            } else
                                            {
                                                logMessage += $"\nNo, the previous assignment was NOT after: {onlyIfAssignedAfterTS} or it was made by issueagent. => Nothing to do.";
                                            }
                                            
                                        } else
                                        {
                                            logMessage +=$"\nCould not re-assign the asset because no user was found for:{revChange.PreviousValue}";
                                            // The event log receives the short
                                            // UserNotFound||<serial number>|<name> form, keeping
                                            // the unresolved name from history.
                                            logMessage = $"UserNotFound||{assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber)}|{revUserName}";
                                        }
                                       
                                    } else
                                    {
                                        logMessage +=$"\nNo, the previous assignee was invalid => Nothing to do.";
                                    }
                                }
                            } else
                            {
                                logMessage += "\nThe previous Status was not 'Assigned' => Nothing to do.";
                            }

                        } else
                        {
                            logMessage += $"\nNo, the last change to the Status field was not made by issueagent => Nothing to do.";
                        }
                    } else
                    {
                        logMessage += $"\nNo history change was found for the Status field => Nothing to do.";
                    }

                    MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
                }
            } else
            {
                logMessage += $"\nNo assets to process with sql:{sql.Where}";
                MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
            }

           
        }

        /// <summary>
        /// Works on a hard-coded list of asset IDs. For each asset it takes the last allocation
        /// change made after onlyIfAssignedAfterTS, before a fixed cut-off date and by anyone but
        /// Issue_Agent. That change's new value becomes the assignee again, and Status is set to
        /// Assigned.
        /// </summary>
        private void UndoFix(VNProject assetsProj, DateTime onlyIfAssignedAfterTS)
        {
            string logMessage = "Starting to FIX reassigned assets that were checked-in by buisness rules...";
            SQLStatementBuilder sql = new SQLStatementBuilder();
            string idList = "16385,16216,16608,16800,16233,16611,16239,16488,16382,16276,16425,16319,16219,16405,16302,16797,16734,16591,16465,16236,16379,16245,16577,16222,16345,16560,16594,16308,16351,16288,16431,16474,16743,16348,16491,16640,16428,16460,16483,16291,16606,16566,16374,16211,16629,16274,16231,16248,16271,16440,16254,16397,16420,16540,16563,16228,16526,16320,16366,16406,16443,16735,16721,16363,16532,16509,16346,16300,16403,16257,16781,16675,16767,16412,16266,16289,16312,16395,16604,16349,16498,16472,16478,16329,16415,16495,16681,16369,16475,16481,16295,16487,16318,16341,16504,16398,16421,16335,16776,16670,16361,16338,16215,16793,16212,16544,16773,16275,16381,13321,16630,16667,16410,16224,16556,16533,16510,16347,16450,16404,16613,16490,16762,16384,16576,16427,16367,16244,16785,16307,16536,16473,16573,16788,16439,16794,16207,16456,16356,16502,16648,16376,16476,16791,16436,16482,16290,16313,16559,16396,16353,16210,16336,16330,16230";
            // The IDs are passed as one comma-separated string to an IN condition. IDs that no
            // longer exist are simply absent from the result.
            sql.AddINCondition(Asset.DtsFields.ID.Name, idList);
            
            int[] assetIDS = assetsProj.Records.GetIDs(sql);
            if (assetIDS != null)
            {
                logMessage += $"\nProcessing a total of {assetIDS.Count()} assets.";
                MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
                foreach (int id in assetIDS)
                {
                    logMessage = $"Starting to process asset with id: {id}";
                    DtsRecord assetRec = assetsProj.Records.GetRecord(id);
                    DtsRecHistoryQuery reassignedQuery = new DtsRecHistoryQuery(assetsProj);
                    int[] reassignedFields = new int[2] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Allocated_To_Person_MainTab.ID };
                    // The extra SQL text limits rows to those dated before the cut-off and
                    // recorded under a user name other than Issue_Agent. Together with
                    // LastOrDefault, this selects the last such change.
                    reassignedQuery.Load(onlyIfAssignedAfterTS, id, reassignedFields, $"dDate< '2022-12-19' AND tName<> '{UserAccount.BuiltinUsers.Issue_Agent.UserName}' ");
                    DtsRecHistoryChange revChange = reassignedQuery.Changes.LastOrDefault();
                    if (revChange != null)
                    {
                        // Unlike the public method, which restores PreviousValue, this uses
                        // NewValue: the assignee that the non-automated change set.
                        if (!UserAccount.ValueIsEmptyOrNone(revChange.NewValue))
                        {
                            string revUserName = revChange.NewValue;
                            logMessage += $"\nYes, the previous good assignee to use will be : {revUserName}. Now checking if it's a valid user in VIZOR.";
                            UserAccount userAccount = assetsProj.Session.UserAccounts.FirstWithName(revUserName);
                            if (userAccount == null)
                            {
                                // The same full-name LIKE match as FindOldUserName, written
                                // inline. Single quotes are doubled so the name stays inside the
                                // SQL string literal.
                                string fullNameLike = $" '{revUserName?.Replace("'", "''")} (%' ";
                                SQLStatementBuilder sql2 = new SQLStatementBuilder();
                                sql2.Select("nID", "tblUser", 1);
                                sql2.AndToWhere_Simple($"{UserAccount.DtsFields.Full_Name.Name} Like {fullNameLike}");
                                userAccount = assetsProj.Session.UserAccounts.FindFirst(sql2.GetSQL());
                            }
                            if (userAccount != null)
                            {
                                logMessage += $"\nYes, the good assignee IS a valid user in VZ: {revUserName}";
                                FieldValueCollection newValues = assetRec.FieldValuesToSave();
                                newValues.Add(Asset.DtsFields.Allocated_To_Person, userAccount.ID);
                                // Status is written together with the assignee so the asset
                                // returns to Assigned in the same update.
                                newValues.Add(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.Assigned);
                                assetRec.Update(newValues, false);
                                logMessage += $"\nReverting back to the previous assignee.\n\n==>Reassigning||{id}||{userAccount.ID}";
                                // As in the public method, the event log ends up with the short
                                // Reassigning||<serial number>|<account name> form.
                                logMessage = $"Reassigning||{assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber)}|{userAccount.Name}";
                            }
                            else
                            {
                                logMessage += $"\nCould not re-assign the asset because no user was found for:{revUserName}";
                                logMessage = $"UserNotFound||{assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber)}|{revUserName}";
                            }

                        }
                        else
                        {
                            logMessage += $"\nNo, the previous assignee was invalid => Nothing to do.";
                        }
                    }
                    else
                    {
                        logMessage += $"\nNo history change was found for Alocated to Person before 2022-12-19 => Nothing to do.";
                    }

                    MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
                }
            }
            else
            {
                logMessage += $"\nNo assets to process with sql:{sql.Where}";
                MqEventLog.LogInformation(logMessage, MqEventLog.EventLogLevel.Information);
            }
        }

        /// <summary>
        /// Builds the LIKE pattern ' &lt;name&gt; (%' with embedded single quotes doubled, for
        /// example A'B becomes 'A''B (%'. This matches full names such as "A'B (...)". The select
        /// returns one nID from tblUser, and FindFirst turns it into an account. A null name yields
        /// the pattern ' (%'.
        /// </summary>
        private UserAccount FindOldUserName(string fullName,VNProject proj)
        {
            string fullNameLike=$" '{fullName?.Replace("'", "''")} (%' ";
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", "tblUser", 1);
            sql.AndToWhere_Simple($"{UserAccount.DtsFields.Full_Name.Name} Like {fullNameLike}");
            return proj.Session.UserAccounts.FindFirst(sql.GetSQL());
        }

        /// <summary>
        /// Clears Allocated_To_Person back to None for every history row where Issue_Agent changed
        /// it from None to a non-empty value. It acts only if that revision is still the latest for
        /// the field.
        /// </summary>
        public void UnassignAutoAllocatedAssets(VNProject assetsProj)
        {
            // A single value collection setting the assignee to None is built once and reused for
            // every record updated below.
            FieldValueCollection newFieldValues = new FieldValueCollection(assetsProj);
            newFieldValues.Add(Asset.DtsFields.Allocated_To_Person, UserMacros.None.ID);
            
            SQLStatementBuilder sql = new SQLStatementBuilder();
            string[] fields = { "nRecordID", "nRevisionNumber" };
            sql.Select(fields, "tblRevisionHistory");
            // The query reads tblRevisionHistory directly, so it matches by field ID and the
            // stored text values rather than going through the record history API.
            sql.AddEqualCondition("nModifiedDtsFieldID", Asset.DtsFields.Allocated_To_Person.ID);
            sql.AddEqualCondition("tName", UserAccount.BuiltinUsers.Issue_Agent.UserName);
            sql.AddEqualCondition("tPreviousValue", UserMacros.None.Name);
            sql.AddNotEqualCondition("tCurrentValue", "");
           

            MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Verbose);

            DataSet ds = assetsProj.ExecuteQuery(sql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    int recordID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recordID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Verbose);
                    DtsRecord rec = assetsProj.Records.GetRecord(recordID);
                    // Guards later manual changes. If Issue_Agent set the assignee in revision 5
                    // and someone changed it again in revision 8, LastRevisionNumber returns 8,
                    // which is not 5, so the record is skipped.
                    if (rec.History.LastRevisionNumber(Asset.DtsFields.Allocated_To_Person.ID) == revNum)  
                    {
                        MqEventLog.LogInformation("Update the Allocated to Person for " + recordID + " to <None>");
                        rec.Update(newFieldValues);
                    }
                }
            }



        }

        /// <summary>
        /// Runs the cleared-field restore for Location, Country, City and Category, one separate
        /// history query each, for changes recorded under Issue_Agent.
        /// </summary>
        public void UpdateClearedUserFields(VNProject usersProj)
        {
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Location, UserAccount.BuiltinUsers.Issue_Agent.UserName);
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Country, UserAccount.BuiltinUsers.Issue_Agent.UserName);
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.City, UserAccount.BuiltinUsers.Issue_Agent.UserName);
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Category, UserAccount.BuiltinUsers.Issue_Agent.UserName);


        }

        /// <summary>
        /// Finds history rows where the given user emptied this field (current value empty,
        /// previous value not empty). It writes the previous value back only when that clearing
        /// revision is still the latest change to the field on the record.
        /// </summary>
        public void UpdateClearedFieldToPreviousHistoryValue(VNProject proj, DeclaredDtsField field, string user)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            string[] fields = { "nRecordID", "nRevisionNumber", "tPreviousValue" };
            sql.Select(fields, "tblRevisionHistory");
            sql.AddEqualCondition("nModifiedDtsFieldID", field.ID);
            sql.AddEqualCondition("tName", user);
            sql.AddEqualCondition("tCurrentValue", "");
            sql.AddNotEqualCondition("tPreviousValue", "");


            MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Verbose);

            DataSet ds = proj.ExecuteQuery(sql);
            int counter = 0;
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    int recordID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recordID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Verbose);
                    DtsRecord rec = proj.Records.GetRecord(recordID);
                    // Same latest-revision check as in UnassignAutoAllocatedAssets. A record whose
                    // field was edited after the clearing keeps its current value.
                    if (rec.History.LastRevisionNumber(field.ID) == revNum)
                    {
                        // The value to restore comes straight from the history row, since the
                        // query already selected tPreviousValue for this field. The empty check
                        // still skips blank values.
                        string previousValue = VNDataRow.Get(row, "tPreviousValue");
                        if (!String.IsNullOrEmpty(previousValue))
                        {
                            // A new collection is built per record here because the restored value
                            // differs from record to record.
                            FieldValueCollection newFieldValues = new FieldValueCollection(proj);
                            newFieldValues.Add(field, previousValue);

                            MqEventLog.LogInformation("Update the " + field.GID + " for record " + recordID + " to " + previousValue);
                            rec.Update(newFieldValues);
                        }
                    }
                    counter++;
                }
            }
        }

        /// <summary>
        /// Finds revisions where the given user set IntegrationSource to
        /// rollbackFromLastimportSource. For each, it restores the previous value of the given
        /// field from that same revision, if that revision is also the field's latest change.
        /// </summary>
        public void RollbackToLastValueImportedFrom(VNProject proj, DeclaredDtsField field, string user, string rollbackFromLastimportSource)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            string[] fields = { "nRecordID", "nRevisionNumber", "tPreviousValue" };
            sql.Select(fields, "tblRevisionHistory");
            sql.AddEqualCondition("tName", user);
            // Rows are selected by the IntegrationSource change, not by the target field, so
            // tPreviousValue in these rows is the earlier integration source.
            sql.AddEqualCondition("tCurrentValue", rollbackFromLastimportSource);
            sql.AddEqualCondition("nModifiedDtsFieldID", Asset.DtsFields.IntegrationSource.ID.ToString());

            MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Verbose);

            DataSet ds = proj.ExecuteQuery(sql);
            int counter = 0;
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    int recordID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recordID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Verbose);
                    DtsRecord rec = proj.Records.GetRecord(recordID);
                    // The revision that recorded the import source must also be the last one to
                    // touch the target field. That means the field was changed in the import's
                    // save and has not been edited since.
                    if (rec.History.LastRevisionNumber(field.ID) == revNum)
                    {
                        // The previous value is read again from the record history for the target
                        // field in that revision, because the row's tPreviousValue belongs to
                        // IntegrationSource.
                        string previousValue = rec.History.QueryChanges(revNum, field)[0].PreviousValue;
                        if (!String.IsNullOrEmpty(previousValue))
                        {
                            string note = $"Reverting back to the previous value from before the import from {rollbackFromLastimportSource}";
                            FieldValueCollection newFieldValues = new FieldValueCollection(proj);
                            // The note is stored with the restored value so the record's history
                            // shows which import was rolled back.
                            newFieldValues.Add(field, previousValue, note);

                            MqEventLog.LogInformation("Will rollback the field " + field.GID + " for record " + recordID + " to " + previousValue);
                            rec.Update(newFieldValues);
                            counter++;
                        }
                    }
                }
            }
        }

    }
}
