/*
 * Rolls asset and user records back to earlier field values by reading the revision history,
 * mostly undoing changes made by the builtin Issue_Agent account or by a named user. Most routines
 * build a query over tblRevisionHistory or the record table with SQLStatementBuilder, sometimes
 * appending raw SQL subqueries on tbldts. They then load each matching record and write the
 * restored values through FieldValueCollection and Update. Several routines revert a record only
 * when the history change they found is still the latest one for that field, so later edits are
 * left alone, and a runSimulation flag lets some of them log without writing. RollBackParams and
 * CreateParamsFromCmdLine carry command-line options into
 * RollbackChanges_AfterGoogleStatusDeprovisioned.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace VNConfigUtils
{
    /// <summary>
    /// Holds no fields, so every method works only from its arguments and the project or session it
    /// is given; calls do not depend on each other's order.
    /// </summary>
    class DtsRecordRollback
    {
        /// <summary>
        /// Gives an asset back to the person it was assigned to when Issue_Agent moved it out of
        /// Assigned. An asset qualifies only if it is now In_Storage, was updated on or after
        /// onlyIfUpdatedAfterTS, had its last Status change made by Issue_Agent from Assigned, and
        /// had a non-empty previous assignee in that same revision. The person must resolve to a
        /// user, and the asset must have a later Assigned status change by someone other than
        /// Issue_Agent. With runSimulation set, nothing is saved but the log output is the same.
        /// </summary>
        public void AssignAutoUnallocatedAssets(VNProject assetsProj, DateTime onlyIfUpdatedAfterTS,
                                                DateTime onlyIfAssignedAfterTS, bool runSimulation, int doForMaxAssets)

        {
            string tmpMessage = "Starting to reassign assets that were checked-in by business rules...";
            List<string> assetNoToLog = new List<string>();
            // Candidate filter is Status equal to In_Storage and UpdatedDate at or after
            // onlyIfUpdatedAfterTS; doForMaxAssets is passed to GetIDs as the row cap.
            SQLStatementBuilder sqlb=new SQLStatementBuilder();
            sqlb.AddEqualCondition(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.In_Storage);
            sqlb.AddGTECondition(Asset.DtsFields.UpdatedDate, onlyIfUpdatedAfterTS);
            int[] assetsIDs=assetsProj.Records.GetIDs(sqlb, doForMaxAssets);
            // A null result means no candidates; that branch only extends the message, which is
            // written by the final log call below.
            if (assetsIDs != null)
            {
                tmpMessage += "\nProcessing a total of " + assetsIDs.Count() + " assets.";
                MqEventLog.LogInformation(tmpMessage);
                // Counts assets started before the current one, so the first asset is logged with
                // "processed already:0".
                int processingNo = 0;
                foreach (int assetID in assetsIDs)
                {
                    tmpMessage = "Starting to process asset with id: " + assetID + ", processed already:" + processingNo;
                    MqEventLog.LogInformation(tmpMessage);
                    processingNo += 1;
                    // tmpMessage is reset here, so each asset builds its own decision trail, which
                    // is logged once at the end of the loop body.
                    tmpMessage = "Process asset with id: " + assetID;
                    var asset = assetsProj.Records.GetRecord(assetID, false);
                    // Only the newest Status change matters; if someone changed Status after
                    // Issue_Agent did, the asset is skipped by the next check.
                    var assetStatusLastChange = asset.History.GetMostRecentChange(Asset.DtsFields.Status, "");
                    if (assetStatusLastChange != null)
                    {
                        tmpMessage += "\nThe last change to the Status field was found in the history. Checking if it was made by issueagent...";
                        // The history user name is trimmed and lower-cased before it is compared
                        // with the builtin Issue_Agent user name.
                        if (assetStatusLastChange.UserName.Trim().ToLower() == UserAccount.BuiltinUsers.Issue_Agent.UserName)
                        {
                            // PreviousValue is history text, so it is compared with the enum
                            // member's name ("Assigned") rather than its integer value.
                            if (assetStatusLastChange.PreviousValue == Asset.StatusLifeCycle.Assigned.ToString())
                            {
                                tmpMessage += "\nYes, it was changed by issueagent. \nThe previous Status was 'Assigned' (in revision " +
                                    assetStatusLastChange.Revision +
                                    "). Now checking if the assignee was valid (not none, etc).";
                                // The revision in which Issue_Agent changed Status is reused to
                                // find the assignee change made in that same revision.
                                int revNoForQuery = assetStatusLastChange.Revision;
                                var query = new DtsRecHistoryQuery(assetsProj);
                                // Both assignee fields are searched, so a change recorded under
                                // either the main field or the main-tab field is found.
                                int[] fields2Check = new int[2] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Allocated_To_Person_MainTab.ID };
                                // The filter string limits results to the one revision;
                                // DateTime.MinValue is passed as the date argument, where the
                                // later status query passes onlyIfAssignedAfterTS instead.
                                query.Load(DateTime.MinValue, assetID,fields2Check,"nRevisionNumber="+revNoForQuery,0);
                                if (query.Changes != null)
                                {
                                    // If both assignee fields changed in that revision, only the
                                    // first entry is used, and its PreviousValue is the person
                                    // held before Issue_Agent's change.
                                    DtsRecHistoryChange assigneeChange = query.Changes.FirstOrDefault();
                                    if (assigneeChange != null)
                                    {
                                        string previousAssetAssignee = assigneeChange.PreviousValue;
                                        // Empty or None previous values mean the asset had no real
                                        // owner to restore, so nothing is done.
                                        if (!UserAccount.ValueIsEmptyOrNone(previousAssetAssignee))
                                        {
                                            tmpMessage += "\nYes, the previous assignee seems valid: " + previousAssetAssignee +
                                                ". Now checking if it's a valid user in VIZOR.";
                                            // Looks the person up by exact name among accounts of
                                            // the VIZOR security type; on a miss, FindOldUserName
                                            // retries with a pattern match on the full name.
                                            UserAccount assetAssignee=assetsProj.Session.UserAccounts.FirstWithName(previousAssetAssignee, UserAccount.SecurityType.VIZOR);
                                                               if (assetAssignee == null)
                                            {
                                                //user could be missing middle name.
                                                assetAssignee = FindOldUserName(previousAssetAssignee, assetsProj);
                                            }
                                            if (assetAssignee != null)
                                            {
                                                tmpMessage += "\nYes, the previous assignee IS a valid user in VZ: " + previousAssetAssignee +
                                                    ". Now checking if the last assignment was after: " + onlyIfAssignedAfterTS;
                                                //as per client, the re-assign will only happen if the assigment from before
                                                //was made after a certain date
                                                //as if the assignment is done eally by mistake or so, then by the time it will be updated,
                                                //the assignment date will be already after the 13rd December
                                                bool doReassign = false;
                                                // Second history query: Status changes whose new
                                                // value is Assigned, loaded with
                                                // onlyIfAssignedAfterTS as the date argument, to
                                                // decide whether the assignment is recent enough to
                                                // restore.
                                                var assignedStatusQuery=new DtsRecHistoryQuery(assetsProj);
                                                int[] fields2Check2 = new int[1] { Asset.DtsFields.Status.ID };
                                                string qryStr = "tCurrentValue='"+Asset.StatusLifeCycle.Assigned.ToString()+"' ";
                                                assignedStatusQuery.Load(onlyIfAssignedAfterTS, assetID, fields2Check2, qryStr, 0);
                                                if(assignedStatusQuery != null && assignedStatusQuery.Changes.Count>0)
                                                {
                                                    // The last loaded entry is treated as the latest
                                                    // assignment; if Issue_Agent made it, doReassign
                                                    // stays false and the asset is left alone.
                                                    var latestAssetStatusChange=assignedStatusQuery.Changes.Last();
                                                    if(latestAssetStatusChange!=null && 
                                                        latestAssetStatusChange.UserName.Trim().ToLower() != UserAccount.BuiltinUsers.Issue_Agent.UserName)
                                                    {
                                                        doReassign = true;
                                                    }                                                       

                                                }
                                                if (doReassign)
                                                {
                                                    // Builds the save set from the record, sets the
                                                    // assignee to the resolved user's ID, and stores the
                                                    // full decision trail so far in the ActivityLog
                                                    // field.
                                                    FieldValueCollection fv = asset.FieldValuesToSave();
                                                    fv.Add(Asset.DtsFields.Allocated_To_Person, assetAssignee.ID);
                                                    tmpMessage += "\nReverting back to the previous assignee.\n\n" +
                                                        "==>Reassigning " + assetID +" to :" + assigneeChange.PreviousValue + " - " + assetAssignee.ID;

                                                    fv.Add(Asset.DtsFields.ActivityLog, tmpMessage);
                                                    // In simulation the Update call is skipped, but the
                                                    // serial number is still added to assetNoToLog, so
                                                    // the final total counts simulated reassignments
                                                    // too.
                                                    if (!runSimulation)
                                                    {
                                                        asset.Update(fv);
                                                    }
                                                    string serialNo = asset.GetFieldValueS(Asset.DtsFields.SerialNumber);
                                                    // Replaces the trail with a pipe-delimited summary
                                                    // ("Reassigning||serial|name"), so the per-asset log
                                                    // line carries only this summary.
                                                    tmpMessage = "Reassigning||" + serialNo + "|" + assetAssignee.Name;
                                                    assetNoToLog.Add(serialNo);
                                                }
                                                else
                                                {
                                                    tmpMessage += "\nNo, the previous assignment was NOT after: " + onlyIfAssignedAfterTS +
                                                        " or it was made by issueagent. => Nothing to do.";
                                                }
                                            }
                                            else
                                            {
                                                tmpMessage += "\nCould not re-assign the asset because no user was found for:" + assigneeChange.PreviousValue;
                                                // Overwrites the sentence appended just before, so
                                                // the per-asset log line reads
                                                // "UserNotFound||serial|name" for easy filtering.
                                                tmpMessage = "UserNotFound||" + asset.GetFieldValueS(Asset.DtsFields.SerialNumber) + "|" + previousAssetAssignee;
                                            }
                                        }
                                        else
                                        {
                                            tmpMessage += "\nNo, the previous assignee was invalid => Nothing to do.";
                                        }
                                    } //end assigneeChange!=null
                                } //else no DB (config) change was made for Assigning to Person => the asset was reassigned by properties
                            }
                            else
                            {
                                tmpMessage += "\nThe previous Status was not 'Assigned' => Nothing to do.";
                            }
                        }
                        else
                        {
                            tmpMessage += "\nNo, the last change to the Status field was not made by issueagent => Nothing to do.";
                        }

                    } //end asset check if exsit
                    else
                    {
                        tmpMessage += "\nNo history change was found for the Status field => Nothing to do.";
                    }
                    // One log entry per asset: either the full decision trail or, for the reassign
                    // and user-not-found cases, the short pipe-delimited form.
                    MqEventLog.LogInformation(tmpMessage);

                } //all assets processed.
            }
            else
            {
                // Records the WHERE clause that found nothing; it is logged together with the
                // total below.
                tmpMessage += "\nNo assets to process with sql:" + sqlb.Where;
            }
          
            // The total is appended to whatever tmpMessage last held (the last asset's message, or
            // the start and no-assets text), with no separator before it.
            tmpMessage +=  string.Format("Total Updated Assets: {0}:{1} " , assetNoToLog.Count,  string.Join(",", assetNoToLog));
            MqEventLog.LogInformation(tmpMessage);


        }

        //a temp fix for undoing the rollback for the wrongly reassigned assets
        private void UndoFix(VNProject assetsProj, DateTime onlyIfAssignedAfterTS)
        {
            // Works on a fixed list of asset IDs. For each one it takes the latest assignee change
            // made by someone other than Issue_Agent within the bounds in the filter, and sets
            // that person back as assignee with Status Assigned. It has no simulation flag, so
            // each match is saved straight away.
            string tmpMessage = "Starting to FIX reassigned assets that were checked-in by buisness rules...";
            SQLStatementBuilder sqlb = new SQLStatementBuilder();
            // Only records whose ID appears in this comma-separated list are considered; it is
            // passed as-is into an IN condition on the ID field.
            string assetIds = "16385,16216,16608,16800,16233,16611,16239,16488,16382,16276,16425,16319,16219,16405,16302,16797,16734,16591,16465,16236,16379,16245,16577,16222,16345,16560,16594,16308,16351,16288,16431,16474,16743,16348,16491,16640,16428,16460,16483,16291,16606,16566,16374,16211,16629,16274,16231,16248,16271,16440,16254,16397,16420,16540,16563,16228,16526,16320,16366,16406,16443,16735,16721,16363,16532,16509,16346,16300,16403,16257,16781,16675,16767,16412,16266,16289,16312,16395,16604,16349,16498,16472,16478,16329,16415,16495,16681,16369,16475,16481,16295,16487,16318,16341,16504,16398,16421,16335,16776,16670,16361,16338,16215,16793,16212,16544,16773,16275,16381,13321,16630,16667,16410,16224,16556,16533,16510,16347,16450,16404,16613,16490,16762,16384,16576,16427,16367,16244,16785,16307,16536,16473,16573,16788,16439,16794,16207,16456,16356,16502,16648,16376,16476,16791,16436,16482,16290,16313,16559,16396,16353,16210,16336,16330,16230";
            sqlb.AddINCondition(Asset.DtsFields.ID.Name, assetIds);
            // No row cap is passed here, unlike the doForMaxAssets cap in
            // AssignAutoUnallocatedAssets.
            int[] assetsIDs = assetsProj.Records.GetIDs(sqlb);
            if (assetsIDs != null)
            {
                tmpMessage += "\nProcessing a total of " + assetsIDs.Count() + " assets.";
                MqEventLog.LogInformation(tmpMessage);
                foreach (int assetID in assetsIDs)
                {
                    tmpMessage = "Starting to process asset with id: " +assetID;
                    var asset = assetsProj.Records.GetRecord(assetID, false);

                    //find last assigned user BEFORE rollback date
                    var assigneeHistoryQuery = new DtsRecHistoryQuery(assetsProj);
                    int[] fields2Check = new int[2] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Allocated_To_Person_MainTab.ID }; 
                    // Loads assignee changes using onlyIfAssignedAfterTS as the date argument,
                    // with raw SQL excluding Issue_Agent's own changes and adding a fixed upper
                    // date bound.
                    assigneeHistoryQuery.Load(onlyIfAssignedAfterTS, assetID, fields2Check, "dDate< '2022-12-19' AND tName<> '"+UserAccount.BuiltinUsers.Issue_Agent.UserName+"' ", 0);
                    // LastOrDefault picks the final loaded change, and its NewValue (the person
                    // that change set), not its PreviousValue, is the one reinstated.
                    var latestValueToReinstate = assigneeHistoryQuery.Changes.LastOrDefault();
                    if (latestValueToReinstate != null)
                       {
                        // A last good change that set the field to empty or None leaves the asset
                        // unchanged.
                        if (!UserAccount.ValueIsEmptyOrNone(latestValueToReinstate.NewValue))
                        {
                            string previousAssetAssignee = latestValueToReinstate.NewValue;
                            tmpMessage += "\nYes, the previous good assignee to use will be : " + previousAssetAssignee +
                            ". Now checking if it's a valid user in VIZOR.";
                            UserAccount assetAssignee = assetsProj.Session.UserAccounts.FirstWithName(previousAssetAssignee, UserAccount.SecurityType.VIZOR);
                            if (assetAssignee == null)
                            {
                                //user could be missing middle name.
                                string searchName = " '" + (previousAssetAssignee ?? "").Replace("'", "''") + " (%' ";
                                SQLStatementBuilder sbUser = new SQLStatementBuilder();
                                sbUser.Select("nID", "tblUser", 1);
                                sbUser.AndToWhere_Simple(UserAccount.DtsFields.Full_Name.Name + " Like " + searchName);
                                assetAssignee = assetsProj.Session.UserAccounts.FindFirst(sbUser.GetSQL());
                            }
                            if (assetAssignee != null)
                            {
                                    tmpMessage += "\nYes, the good assignee IS a valid user in VZ: " + previousAssetAssignee;
                                    FieldValueCollection fv = asset.FieldValuesToSave();
                                    fv.Add(Asset.DtsFields.Allocated_To_Person, assetAssignee.ID);
                                    // Unlike AssignAutoUnallocatedAssets, Status is also set to
                                    // Assigned here, because these assets are being moved back out
                                    // of storage.
                                    fv.Add(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.Assigned);
                                    asset.Update(fv);
                                    tmpMessage += "\nReverting back to the previous assignee.\n\n" +
                                        "==>Reassigning||" + assetID + "||" + assetAssignee.ID;
                                    // Overwrites the trail with the "Reassigning||serial|name"
                                    // summary, so only that line is logged for this asset.
                                    tmpMessage = "Reassigning||" + asset.GetFieldValueS(Asset.DtsFields.SerialNumber) + "|" + assetAssignee.Name;
                                }
                            else
                            {
                                tmpMessage += "\nCould not re-assign the asset because no user was found for:" + previousAssetAssignee;
                                tmpMessage = "UserNotFound||" + asset.GetFieldValueS(Asset.DtsFields.SerialNumber) + "|" + previousAssetAssignee;
                            }
                        }
                        else
                        {
                            tmpMessage += "\nNo, the previous assignee was invalid => Nothing to do.";
                        }
                    } //else no DB (config) change was made for Assigning to Person => the asset was reassigned by properties
                    else
                    {
                        tmpMessage += "\nNo history change was found for Alocated to Person before 2022-12-19 => Nothing to do.";
                    }


                    MqEventLog.LogInformation(tmpMessage);

                } //all assets processed.
            }
            else
            {
                // Logging sits inside this branch because this method has no closing summary log.
                tmpMessage += "\nNo assets to process with sql:" + sqlb.Where;
                MqEventLog.LogInformation(tmpMessage);
            }
        }

        /// <summary>
        /// Finds a user whose stored full name begins with fullName followed by " (". The SQL reads
        /// Full_Name Like 'X Y (%', so "X Y" matches "X Y (anything)" but not "X Y" alone. Single
        /// quotes are doubled to keep the literal intact, a null name becomes an empty string, and
        /// the query selects one nID from tblUser, with FindFirst returning the resulting account.
        /// </summary>
        private UserAccount FindOldUserName(string fullName, VNProject proj)
        {
            string searchName = " '" + (fullName ?? "").Replace("'", "''") + " (%' ";
            SQLStatementBuilder sbUser = new SQLStatementBuilder();
            sbUser.Select("nID", "tblUser", 1);
            sbUser.AndToWhere_Simple(UserAccount.DtsFields.Full_Name.Name + " Like " + searchName);
            return proj.Session.UserAccounts.FindFirst(sbUser.GetSQL());
        }


        /// <summary>
        /// Clears assignments that Issue_Agent made from None to a person. It reads every such
        /// Allocated_To_Person history row, and for each record whose latest change to that field
        /// is still that revision, sets the field back to None. A later manual change moves the
        /// last revision forward, so those records are skipped.
        /// </summary>
        public void UnassignAutoAllocatedAssets(VNProject assetsProj)
        {
            // One FieldValueCollection is built once and reused for every record, since each gets
            // the same None value.
            FieldValueCollection fv = new FieldValueCollection(assetsProj);
            fv.Add(Asset.DtsFields.Allocated_To_Person, UserMacros.None.ID);

            SQLStatementBuilder sqlb = new SQLStatementBuilder();

            sqlb.Select(new string[] { "nRecordID", "nRevisionNumber" }, "tblRevisionHistory");
            sqlb.AddEqualCondition("nModifiedDtsFieldID", Asset.DtsFields.Allocated_To_Person.ID);
            sqlb.AddEqualCondition("tName", UserAccount.BuiltinUsers.Issue_Agent.UserName);
            sqlb.AddEqualCondition("tPreviousValue", UserMacros.None.Name);
            // Keeps only rows where a non-empty value was set, so changes that produced an empty
            // value are ignored.
            sqlb.AddNotEqualCondition("tCurrentValue", "");

            MqEventLog.LogInformation("sql=" + sqlb.ToString(), MqEventLog.EventLogLevel.Informational);

            DataSet results = assetsProj.ExecuteQuery(sqlb);

            // Only the first result table is read; an empty table simply does nothing.
            if (results.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in results.Tables[0].Rows)
                {
                    int recID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Informational);

                    DtsRecord rec = assetsProj.Records.GetRecord(recID, false);

                    // If several history rows point at the same record, only the one matching its
                    // current last revision can pass this check.
                    if (rec.History.LastRevisionNumber(Asset.DtsFields.Allocated_To_Person.ID) == revNum)
                    {
                        MqEventLog.LogInformation("Update the Allocated to Person for " + recID + " to <None>");

                        rec.Update(fv);
                    }
                }
            }
        }


        /// <summary>
        /// Restores four user fields (Location, Country, City, Category) that Issue_Agent cleared;
        /// each call runs its own query and updates independently of the others.
        /// </summary>
        public void UpdateClearedUserFields(VNProject usersProj)
        {
           
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Location, UserAccount.BuiltinUsers.Issue_Agent.UserName);
            
            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Country, UserAccount.BuiltinUsers.Issue_Agent.UserName);

            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.City, UserAccount.BuiltinUsers.Issue_Agent.UserName);

            UpdateClearedFieldToPreviousHistoryValue(usersProj, UserAccount.DtsFields.Category, UserAccount.BuiltinUsers.Issue_Agent.UserName);
        }

        /// <summary>
        /// Finds history rows where user changed field from a non-empty value to an empty one, and
        /// puts the previous value back. It does this only when that revision is still the record's
        /// latest change to the field, so values edited since are kept. Each restore is its own
        /// Update, so a record cleared in several fields is updated once per field call.
        /// </summary>
        public void UpdateClearedFieldToPreviousHistoryValue(VNProject proj, DeclaredDtsField field, string user)
        {
            SQLStatementBuilder sqlb = new SQLStatementBuilder();

            sqlb.Select(new string[] { "nRecordID", "nRevisionNumber", "tPreviousValue" }, "tblRevisionHistory");
            sqlb.AddEqualCondition("nModifiedDtsFieldID", field.ID);
            sqlb.AddEqualCondition("tName", user);
            sqlb.AddEqualCondition("tCurrentValue", "");
            sqlb.AddNotEqualCondition("tPreviousValue", "");

            MqEventLog.LogInformation("sql=" + sqlb.ToString(), MqEventLog.EventLogLevel.Informational);

            DataSet results = proj.ExecuteQuery(sqlb);

            int numRecsUpdated = 0;

            if (results.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in results.Tables[0].Rows)
                {
                    int recID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Informational);

                    DtsRecord rec = proj.Records.GetRecord(recID, false);

                    if (rec.History.LastRevisionNumber(field.ID) == revNum)
                    {
                        // The value to restore comes straight from the history row's
                        // tPreviousValue, so no further history query is needed.
                        string origValue = VNDataRow.Get(row, "tPreviousValue");

                        if (!string.IsNullOrEmpty(origValue))
                        {
                            FieldValueCollection fv = new FieldValueCollection(proj);
                            fv.Add(field, origValue);

                            MqEventLog.LogInformation("Update the " + field.GID + " for record " + recID + " to " + origValue);

                            rec.Update(fv);
                        }
                    }

                    numRecsUpdated += 1;
                }
            }
        }
        /// <summary>
        /// This function is meant to be used when some assets had the InventoryType=Software on instead of Laptop
        /// The use case was that after the import, the Software InventoryType incorrectly inherited from "UpadateIT" field from import
        /// the Laptop InventoryType.
        /// After the fix introducing new import parameter "DefaultValuesInCaseAssetIsNew", in the import in addition to the
        /// "updateit" source field, there will be new fallback fields like "updateitnew" to be used when an asset is new.
        /// With the rollback function we will shet back the InventoryType to the previous value for the specified assets - where the 
        /// value was changed from another value to Software by myrecordimport system user.
        /// </summary>
        public void RollbackToLastValueImportedFrom(VNProject proj, DeclaredDtsField field, string user, string rollbackFromLastimportSource )
        {
            // The query does not look at field itself. It finds revisions where user set
            // Asset.DtsFields.IntegrationSource to rollbackFromLastimportSource. Then, per record,
            // field is reverted only when its own latest change happened in that same revision,
            // meaning the import changed both together and nothing has touched field since.
            SQLStatementBuilder sqlb = new SQLStatementBuilder();

            sqlb.Select(new string[] { "nRecordID", "nRevisionNumber", "tPreviousValue" }, "tblRevisionHistory");
            sqlb.AddEqualCondition("tName", user);
            sqlb.AddEqualCondition("tCurrentValue", rollbackFromLastimportSource);
            // The ID is passed as text here, while the other methods pass the numeric field ID to
            // AddEqualCondition.
            sqlb.AddEqualCondition("nModifiedDtsFieldID", Asset.DtsFields.IntegrationSource.ID.ToString());

            MqEventLog.LogInformation("sql=" + sqlb.ToString(), MqEventLog.EventLogLevel.Informational);

            DataSet results = proj.ExecuteQuery(sqlb);

            int numRecsUpdated = 0;

            if (results.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in results.Tables[0].Rows)
                {
                    int recID = VNDataRow.GetL(row, "nRecordID");
                    int revNum = VNDataRow.GetL(row, "nRevisionNumber");

                    MqEventLog.LogInformation("recordID=" + recID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Informational);

                    DtsRecord rec = proj.Records.GetRecord(recID, false);

                    if (rec.History.LastRevisionNumber(field.ID) == revNum)
                    {
                        // The value to restore is the PreviousValue of the first change to field
                        // in that revision; an empty previous value means no update.
                        string revertBackToValue = rec.History.QueryChanges(revNum, field)[0].PreviousValue;


                        if (!string.IsNullOrEmpty(revertBackToValue))
                        {
                            string logMessage = "Reverting back to the previous value from before the import from " + rollbackFromLastimportSource;
                            FieldValueCollection fv = new FieldValueCollection(proj);
                            // The third argument carries an explanation of the rollback along with
                            // the restored value.
                            fv.Add(field, revertBackToValue, logMessage);

                            MqEventLog.LogInformation("Will rollback the field " + field.GID + " for record " + recID + " to " + revertBackToValue);

                            rec.Update(fv);
                            // numRecsUpdated counts only records actually updated here.
                            numRecsUpdated += 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverts asset Status changes to "In Stock / Storage" made by onlyIfChangedByUser in the
        /// half-open range from onlyFromDate up to onlyToDate. It skips revision 1 and assets whose
        /// current sub status is Surplus. Each history row goes to
        /// DtsRecHistoryChange.RevertStatusToASpecificChange_IfNotChangedByUser, which decides per
        /// row and appends to msg. An exception logs and ends the whole run; onlyForRecordID of 0
        /// means all records.
        /// </summary>
        public void RollbackAssetStatus_WronglyAutoSetToInStock(
                       string onlyIfChangedByUser, DateTime onlyFromDate, DateTime onlyToDate, int onlyForRecordID,
                       bool runSimulation, VNProject project, ref string msg)
        {
            try
            {
                SQLStatementBuilder sqlb = new SQLStatementBuilder();

                string[] fieldsToSelect = new string[4] { "nRecordID", "nRevisionNumber", "tPreviousValue", "tCurrentValue" };

                DeclaredDtsField declaredFieldToRevert = Asset.DtsFields.Status;
                project.Fields.GetField(declaredFieldToRevert);

                // Reads at most 2000 history rows per run; a larger backlog needs repeated runs.
                sqlb.Select("tblRevisionHistory", 2000, fieldsToSelect);
                sqlb.AddEqualCondition("nModifiedDtsFieldID", declaredFieldToRevert.ID);
                sqlb.AddEqualCondition("tName", onlyIfChangedByUser);
                // Matches the stored history text, so this literal must equal the displayed status
                // name exactly.
                sqlb.AddEqualCondition("tCurrentValue", "In Stock / Storage");
                // Revision 1 is excluded because a record's first revision has no earlier value to
                // return to.
                sqlb.AddNotEqualCondition("nRevisionNumber", 1);
                if (onlyForRecordID != 0)
                {
                    sqlb.AddEqualCondition("nRecordID", onlyForRecordID);
                }
                sqlb.AddGTECondition("dDate", onlyFromDate);
                sqlb.AddLTCondition("dDate", onlyToDate);

                // The raw subquery is appended after ToString, so it extends the WHERE clause the
                // builder produced; it filters on the asset's current sub status in tbldts, not on
                // its state at the time of the change.
                string sqlFinal = sqlb.ToString();

                //put some more filters 
                sqlFinal += " and ((select Asset_Sub_status from tbldts where nid=[tblRevisionHistory].nRecordID) <> " + (int)Asset.States.Surplus + ") ";


                MqEventLog.LogInformation("SQL to check:" + sqlFinal);
                DataSet results = project.ExecuteQuery(sqlFinal);
                if (results.Tables[0].Rows.Count > 0)
                {
                    MqEventLog.LogInformation("Dts Records to check for possible revert back 2:" + results.Tables[0].Rows.Count);

                    int totalWereUpdated = 0;

                    foreach (DataRow row in results.Tables[0].Rows)
                    {
                        DtsRecHistoryChange searchedChange = new DtsRecHistoryChange(project);

                        searchedChange.Load(row);

                        bool wereUpdated = DtsRecHistoryChange.RevertStatusToASpecificChange_IfNotChangedByUser(
                            declaredFieldToRevert, searchedChange, runSimulation, onlyIfChangedByUser,
                            ref msg, project, false);
                        // Only reverts that the helper reports as done are counted; rows it
                        // declines still count as checked in the log above.
                        if (wereUpdated)
                        {
                            totalWereUpdated += 1;
                        }


                    }
                    MqEventLog.LogInformation("Finished updating the Dts Record. Reverted back 2 :" + totalWereUpdated);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same flow as RollbackAssetStatus_WronglyAutoSetToInStock, but for Status changes to
        /// "Retired". It reads at most 1000 rows, and the appended filter keeps only assets whose
        /// current sub status is still Retired rather than excluding Surplus.
        /// </summary>
        public void RollbackAssetStatus_WronglyAutoSetToRetired(
                                               string onlyIfChangedByUser, DateTime onlyFromDate, DateTime onlyToDate, 
                                               int onlyForRecordID, bool runSimulation, VNProject project, ref string msg)
        {
            try
            {
                SQLStatementBuilder sqlb = new SQLStatementBuilder();

                string[] fieldsToSelect = new string[4] { "nRecordID", "nRevisionNumber", "tPreviousValue", "tCurrentValue" };

                DeclaredDtsField declaredFieldToRevert = Asset.DtsFields.Status;
                project.Fields.GetField(declaredFieldToRevert);

                sqlb.Select("tblRevisionHistory", 1000, fieldsToSelect);
                sqlb.AddEqualCondition("nModifiedDtsFieldID", declaredFieldToRevert.ID);
                sqlb.AddEqualCondition("tName", onlyIfChangedByUser);
                sqlb.AddEqualCondition("tCurrentValue", "Retired");
                sqlb.AddNotEqualCondition("nRevisionNumber", 1);
                if (onlyForRecordID != 0)
                {
                    sqlb.AddEqualCondition("nRecordID", onlyForRecordID);
                }
                sqlb.AddGTECondition("dDate", onlyFromDate);
                sqlb.AddLTCondition("dDate", onlyToDate);

                string sqlFinal = sqlb.ToString();

                //put some more filters 
                sqlFinal += " and ((select Asset_Sub_status from tbldts where nid=[tblRevisionHistory].nRecordID) = " + (int)Asset.States.Retired + ") ";


                MqEventLog.LogInformation("SQL to check:" + sqlFinal);
                DataSet results = project.ExecuteQuery(sqlFinal);
                if (results.Tables[0].Rows.Count > 0)
                {
                    MqEventLog.LogInformation("Dts Records to check for possible revert back 2:" + results.Tables[0].Rows.Count);

                    int totalWereUpdated = 0;

                    foreach (DataRow row in results.Tables[0].Rows)
                    {
                        DtsRecHistoryChange searchedChange = new DtsRecHistoryChange(project);

                        searchedChange.Load(row);

                        bool wereUpdated = DtsRecHistoryChange.RevertStatusToASpecificChange_IfNotChangedByUser(
                            declaredFieldToRevert, searchedChange, runSimulation, onlyIfChangedByUser,
                            ref msg, project, false);
                        if (wereUpdated)
                        {
                            totalWereUpdated += 1;
                        }


                    }
                    MqEventLog.LogInformation("Finished updating the Dts Record. Reverted back 2 :" + totalWereUpdated);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The main purpose of this function is to revert back changes if any were wrongly made after asset Google Status was changed to DEPROVISIONDED
        /// </summary>
        public void RollbackChanges_AfterGoogleStatusDeprovisioned(DateTime onlyFromDate, DateTime onlyToDate, VNProject project, ref string msg,
            RollBackParams rbParams)
        {
			// Undoes Status changes that led to Asset.DtsFields.Google_Status being set to
			// DEPROVISIONED by Issue_Agent. For each such history row it finds the oldest Status
			// change at or after that revision and reverts Status to before it, through the shared
			// helper. Query errors are not caught here, but each row has its own try block, so a
			// failing record is logged and the rest still run.
			SQLStatementBuilder sqlb = new SQLStatementBuilder();

            string[] fieldsToSelect = new string[4] { "nRecordID", "nRevisionNumber", "tPreviousValue", "tCurrentValue" };

            DeclaredDtsField declaredFieldToRevert = Asset.DtsFields.Google_Status;
            project.Fields.GetField(declaredFieldToRevert);

            // rbParams.TopN caps how many history rows are read, 20000 unless set from the command
            // line.
            sqlb.Select("tblRevisionHistory", rbParams.TopN, fieldsToSelect);
            sqlb.AddEqualCondition("nModifiedDtsFieldID", declaredFieldToRevert.ID);
            sqlb.AddEqualCondition("tName", UserAccount.BuiltinUsers.Issue_Agent.UserName);
            sqlb.AddEqualCondition("tCurrentValue", "DEPROVISIONED");
            sqlb.AddNotEqualCondition("nRevisionNumber", 1);
            sqlb.AddGTECondition("dDate", onlyFromDate);
            sqlb.AddLTCondition("dDate", onlyToDate);
            string sqlFinal = sqlb.ToString();


			// Builds the IN list of allowed current sub statuses; with a Retired value of r and
			// IncludeAlsoInCurrentStatus of 5 the list reads " r ,5", and with 0 only Retired is
			// allowed.
			string statesParam = string.Format(" {0} ", (int)Asset.States.Retired);
			if (rbParams.IncludeAlsoInCurrentStatus>0)
            {
                statesParam += string.Format(",{0}", rbParams.IncludeAlsoInCurrentStatus);
			}

			//put some more filters 
			sqlFinal += " and ((select Asset_Sub_status from tbldts where nid=[tblRevisionHistory].nRecordID) IN ( "+ statesParam + ") ) ";
            // Here a positive ID restricts the run, while the other status rollbacks use a
            // non-zero test.
            if (rbParams.OnlyForRecordID > 0)
            {
                sqlFinal += string.Format(" and nrecordid= {0} ", rbParams.OnlyForRecordID);
			}


			MqEventLog.LogInformation("SQL to check:" + sqlFinal);

            DataSet results = project.ExecuteQuery(sqlFinal);
            if (results.Tables[0].Rows.Count > 0)
            {
                MqEventLog.LogInformation("Dts Records to check for possible revert back:" + results.Tables[0].Rows.Count);
                int totalWereUpdated = 0;
                foreach (DataRow row in results.Tables[0].Rows)
                {
					try
					{
                    int recID = VNDataRow.GetL(row, "nRecordID");
					int revNum = VNDataRow.GetL(row, "nRevisionNumber");
					MqEventLog.LogInformation("recordID=" + recID + ", revNum=" + revNum, MqEventLog.EventLogLevel.Informational);
                    //get the last update where the GoogleStatus to DEPROVISDION was made
                    DtsRecord assetRec = project.Records.GetRecord(recID, false);

                    //with this func we must check all changes back that led to the status DEPROVISIONED (from Retaired or whatever)
                    DtsRecHistoryChange firstChangeBasedOnGivenRevision =
                                            new DtsRecHistoryQuery(project).GetOldestChangeGTERevision(
                                            assetRec.ID, revNum, 
                                            new int[] { Asset.DtsFields.Status.ID });
                    //now revert back the full change = change the status back to a different status 
				    //like from Retired or anywhere else the changing of which caused the DEPROVISIONED to happen
				        if(firstChangeBasedOnGivenRevision != null)
				        {
                                 // Issue_Agent's name is passed as the user whose changes may be
                                 // reverted, and rbParams.RunSimulation decides whether the helper
                                 // saves.
                                 bool updated =  DtsRecHistoryChange.RevertStatusToASpecificChange_IfNotChangedByUser(
                                    Asset.DtsFields.Status, firstChangeBasedOnGivenRevision, 
                                    rbParams.RunSimulation, 
                                    UserAccount.BuiltinUsers.Issue_Agent.UserName,
                                    ref msg, project, false);
                            if(updated)
                            {
                                totalWereUpdated += 1;
                            }
                    }

					}
					catch (Exception ex)
					{
                        MqEventLog.LogError(ex);
					}


				}
                MqEventLog.LogInformation("Finished updating the Dts Record. Reverted back 2 :" + totalWereUpdated);
			}


		}

        /// <summary>
        /// Counts the remaining Retired assets with Issue_Agent DEPROVISIONED changes in a fixed
        /// date window written into the method, then logs the count and SQL and sends both through
        /// VZClientVNS.SubmitTicket. It does not change records; any error is logged.
        /// </summary>
        public void VerifyAfterRollback_AfterGoogleStatusDeprovisioned( VNProject project)
        {
			try
			{
				SQLStatementBuilder sqlb = new SQLStatementBuilder();
				string[] fieldsToSelect = new string[1] { "nRecordID"};
				DeclaredDtsField declaredFieldToRevert = Asset.DtsFields.Google_Status;
				project.Fields.GetField(declaredFieldToRevert);
				sqlb.Select("tblRevisionHistory", 0, fieldsToSelect);
				sqlb.AddEqualCondition("nModifiedDtsFieldID", declaredFieldToRevert.ID);
				sqlb.AddEqualCondition("tName", UserAccount.BuiltinUsers.Issue_Agent.UserName);
				sqlb.AddEqualCondition("tCurrentValue", "DEPROVISIONED");
				sqlb.AddNotEqualCondition("nRevisionNumber", 1);
				sqlb.AddGTECondition("dDate", new DateTime(2026, 3, 13));
				sqlb.AddLTCondition("dDate", new DateTime(2026, 3, 15));
				// The builder's SQL is turned into a count query, and the raw sub-status filter is
				// appended after it like in the rollback methods.
				string sqlFinal = sqlb.GetSQL().GetCountSQL().GetSQL();


				//put some more filters 
				sqlFinal += " and ((select Asset_Sub_status from tbldts where nid=[tblRevisionHistory].nRecordID) = " + (int)Asset.States.Retired + ") ";


				// Runs the count against the cached read-only data store; MqCenUtils.IfNullL turns
				// the scalar into the int total.
				int totalCount = MqUtilsNET.MqCenUtils.IfNullL(project
					.DataStore(VNDBUtils.VNDataStore.DataStoreType.CachedDbReadOnly)
					.ExecuteScalar(sqlFinal));

                string message = string.Format("After the roll back, Last count {0}, \nSQL used to check: {1} \n", totalCount, sqlFinal);
                MqEventLog.LogInformation(message);
				// The summary line carries only the count, while the body adds the SQL and the
				// trailing "<Local Computer Info>" text.
				new MqCenCore.VZClientVNS().SubmitTicket(
                    project.Session.PublicURL(), 
                    string.Format("After the roll back, Last count {0} ", totalCount),
					message + "<Local Computer Info>",
                    VZClientVNS.Category.VIZOR_Help, VZClientVNS.Subcategory.Setups);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}


		}

        /// <summary>
        /// Maps command-line positions 2 to 5 onto TopN, OnlyForRecordID,
        /// IncludeAlsoInCurrentStatus and RunSimulation; positions 0 and 1 are not read here. A "d"
        /// at any position keeps that default, and a position is read only if the array is long
        /// enough. With {x, y, "d", "d", "7"}, TopN stays 20000, OnlyForRecordID stays 0,
        /// IncludeAlsoInCurrentStatus comes from "7" and RunSimulation stays false.
        /// </summary>
        internal static RollBackParams CreateParamsFromCmdLine(string[] arguments)
        {
            RollBackParams result = new RollBackParams();
			if (arguments.Length > 2)
			{
				if (arguments[2] != "d")
				{
					result.TopN = MqCenUtils.IfNullL(arguments[2]);
				}
				if (arguments.Length > 3)
				{
                    if(arguments[3] != "d") 
                    { 
					result.OnlyForRecordID = MqCenUtils.IfNullL(arguments[3]);
					}
					if (arguments.Length > 4)
					{
						if (arguments[4] != "d")
						{
							result.IncludeAlsoInCurrentStatus = MqCenUtils.IfNullL (arguments[4]);
						}

							if (arguments.Length > 5)
					{
						if (arguments[5] != "d")
						{
							result.RunSimulation = MqCenUtils.IfNullBoolean(arguments[5]);
						}
					}
					}
				
				}
			}

            return result;
		}

		/// <summary>
		/// For each user matched by targetUsersQry who now has no asset assigned, finds the most
		/// recent history change before dateToRollbackToAssignment that assigned an asset to that
		/// user's full name. It assigns that asset back only if it is In_Storage. With
		/// runSimulation no assignment is made, but the outcome is still logged.
		/// </summary>
		public void ReassignAssetsToUsersThatWereAssignedOnDate(MqCenCore.MqCensusSessionCore session, MqCenCore.VNQuery targetUsersQry, DateTime dateToRollbackToAssignment, bool runSimulation)
		{
			try
			{
				int[] ids = session.OpenProject((int)VNProject.ProjTemplate.Users, true).Records.GetIDs(targetUsersQry);
				if (ids != null && ids.Length > 0)
				{
					MqEventLog.LogInformation(string.Format("ReassignAssetsToUsersThatWereAssignedOnDate: total of possible users: {0}", ids.Length), MqEventLog.EventLogLevel.Informational);

					VNProject assetProj = session.OpenProject((int)VNProject.ProjTemplate.Asset, true);
					Field assignToUserField = assetProj.Fields.GetField(Asset.DtsFields.Allocated_To_Person);
					// Collects every asset field stored in the same database column as
					// Allocated_To_Person, so the history search covers all of them.
					int[] fields = assetProj.Fields.GetFieldIDs_SameDBField(assignToUserField);

					foreach (int userID in ids)
					{
						var user = session.UserAccounts.Get(userID);
						string userFullName = user.FullName;
                        // The current check matches the user ID as text, while the history search
                        // below matches the user's full name, as history stores display values.
                        if (assetProj.Records.GetID(assignToUserField, userID.ToString()) <=0)
						{
							MqEventLog.LogInformation(string.Format("User {0} / {1} does not have any asset assigned. Checking asset previously assigned...", userID, userFullName), MqEventLog.EventLogLevel.Informational);
							//check if the user had an asset assigned before
							DtsRecHistoryChange historyAssignChange = new DtsRecHistoryQuery(assetProj).GetMostRecentBeforeDate_FieldChangedToValue(dateToRollbackToAssignment, fields, userFullName);
							if (historyAssignChange != null)
							{
								int historyAssignChangeRecID = historyAssignChange.DtsRecordID;
								Asset asset = session.AssetCollection.GetAsset(historyAssignChangeRecID);
								MqEventLog.LogInformation(string.Format("User {0} / {1} had the asset {2}/{3} assigned. Checking if it's available...", userID, userFullName, historyAssignChangeRecID, asset.SerialNumber), MqEventLog.EventLogLevel.Informational);
								string targetStatus = "";
                                // An asset in any other status is not taken from its current
                                // state; the outcome text records that status instead.
                                if (asset.Status != (int)Asset.StatusLifeCycle.In_Storage) {
									MqEventLog.LogInformation(string.Format("... but the asset {0}/{1} is not available to assign (status {2} )", historyAssignChangeRecID, asset.SerialNumber, asset.Status), MqEventLog.EventLogLevel.Informational);
									targetStatus = string.Format("cannot be reassigned because it is in status {0}", (Asset.StatusLifeCycle)asset.Status);
								}
								else
								{
									MqEventLog.LogInformation(string.Format("User {0} / {1} will be assigned the asset {2}/{3} ", userID, userFullName, historyAssignChangeRecID, asset.SerialNumber), MqEventLog.EventLogLevel.Informational);
									targetStatus = "will be reassigned";
									if (!runSimulation)
										asset.Assign(user, string.Format("From special reassign on date {0}",dateToRollbackToAssignment));
								}

								// One pipe-delimited line per user with a past asset (name,
								// serial, tag, outcome) so results can be pulled from the log.
								MqEventLog.LogInformation(string.Format("\n>>{0}|{1}|{2}|{3}",userFullName, asset.SerialNumber, asset.AssetTag, targetStatus));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}


		}

		/// <summary>
		/// Options for RollbackChanges_AfterGoogleStatusDeprovisioned, filled by
		/// CreateParamsFromCmdLine; unset values keep their defaults.
		/// </summary>
		public class RollBackParams
        {
            /// <summary>
            /// Zero or negative means no record filter; a positive value limits the run to that one
            /// record ID.
            /// </summary>
            public int OnlyForRecordID { get; set; }
            /// <summary>
            /// Row cap for the history query, 20000 unless replaced.
            /// </summary>
            public int TopN { get; set; } = 20000;
            /// <summary>
            /// An extra current sub-status code accepted next to Retired; used only when greater
            /// than zero.
            /// </summary>
            public int IncludeAlsoInCurrentStatus { get; set; }
            /// <summary>
            /// When true, the revert helper is told to simulate rather than save.
            /// </summary>
            public bool RunSimulation { get; set; }
        }
    }
}
