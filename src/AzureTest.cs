/*
 * Runs Microsoft Graph imports for testing and support. Each import entry point loads the enabled
 * asset import rules whose source is MsGraph. For each rule it puts a fresh AzureConnector and
 * AzureAssetImporter into one shared AzureImporter, then calls RunSelected with a list of numeric
 * item IDs. ImportDevices, ImportUsers and Sync first call UpdateNextTimeRun, which writes a fixed
 * NextRun value into every Azure integration record. Other helpers log all groups through a
 * connector, flag earlier MsGraph assets for deletion before importing again, and write one user's
 * Azure details to a text file.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VNDBUtils;
using static MqUtilsNET.MqEventLog;
namespace VNConfigUtils
{
    /// <summary>
    /// Settings holder for Azure sign-in values; RedirectUriToken can only be assigned from inside
    /// the same assembly.
    /// </summary>
    public class AzureAuthInfo
    {    
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string RedirectUri { get; set; }
        public string SecretId { get; set; }
        public string RedirectUriToken { get; internal set; }
    }
    
    public class AzureTest
    {
        public AzureTest() { }
       
        /// <summary>
        /// Imports devices for every enabled MsGraph asset rule. Before running, it adds the
        /// Exclude choice to the rule record's VisibleFields multi-choice value. It then runs item
        /// 1 only when the rule's connector reports ShouldContinue.
        /// </summary>
        public static void ImportDevices(MqCensusSessionCore session)
        {
            //For testing purposes
            try
            {
                var rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.MsGraph, session);
                var importer = new AzureImporter(session);
                // Runs before the rule loop, so the NextRun values are written even when no rule
                // is enabled or LoadEnabled returns null.
                UpdateNextTimeRun(session);
                if (rules != null)
                {
                    // The try block wraps the whole loop, so an exception in one rule skips every
                    // rule after it and is logged at Error level.
                    foreach (var rule in rules)
                    {
                        // 10516: Remove dependency on 'client' column in DTS by directly adding an 'Excluded' value
                        var record = rule.DtsRecord;
                        var mcValues = record.GetFieldValueMC(ConfigurationItem.DtsFields.VisibleFields);
                        mcValues.Add(ConfigurationItem.DtsFields.Exclude.Name);
                        record.UpdateField(ConfigurationItem.DtsFields.VisibleFields, mcValues.GetValue(), "");
   
                        // The importer is shared across rules. Connector must be replaced before
                        // ShouldContinue is read, and AssetImporter before RunSelected, so that
                        // each run uses only the current rule's settings.
                        importer.Connector = new AzureConnector(rule);
                        if (importer.Connector.ShouldContinue)
                        {
                            importer.AssetImporter = new AzureAssetImporter(rule);
                            // Only item 1 is selected here, while SyncVerbose takes its item IDs
                            // from each rule's record.
                            var itemsToRun = new List<int> { 1 };

                            importer.RunSelected(itemsToRun);
                            rule.Logger.LogInformation("Ran:" + string.Join(",", itemsToRun), EventLogLevel.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }

        /// <summary>
        /// Same flow and same rule set as ImportDevices. The differences are that it clears each
        /// rule's logger first, leaves VisibleFields unchanged and selects item 8.
        /// </summary>
        public static void ImportUsers(MqCensusSessionCore session)
        {
            //For testing purposes
            try
            {
                var rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.MsGraph, session);
                var importer = new AzureImporter(session);
                UpdateNextTimeRun(session);
                if (rules != null)
                {
                    foreach (var rule in rules)
                    {
                        rule.Logger.Clear();
                        importer.Connector = new AzureConnector(rule);
                        if (importer.Connector.ShouldContinue)
                        {
                            importer.AssetImporter = new AzureAssetImporter(rule);
                            var itemsToRun = new List<int> { 8 };

                            importer.RunSelected(itemsToRun);
                            rule.Logger.LogInformation("Ran:" + string.Join(",", itemsToRun), EventLogLevel.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, EventLogLevel.Error);
            }
        }
        
        /// <summary>
        /// Writes the same fixed NextRun value into the record of each Azure integration ID the
        /// session reports, looking up one rule per ID. Errors are logged and not rethrown, so
        /// callers always go on to their import.
        /// </summary>
        private static void UpdateNextTimeRun(MqCensusSessionCore session)
        {
            try
            {
                // Because of the null-conditional chain, a null session or ConfigurationItems
                // reaches the warning and early return instead of throwing.
                var ids = session?.ConfigurationItems?.GetAzureIntegrationIDs();
                if (ids == null || ids.Length == 0)
                {
                    MqEventLog.LogWarning("No Azure integrations found.");
                    return;
                }

                foreach (var id in ids)
                {
                    var rule = ImportRuleCollection.Get(id, session);
                    // IDs with no loadable rule or no record are skipped without a log entry.
                    if (rule?.DtsRecord != null)
                        rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.NextRun, new DateTime(2025, 12, 10), "");
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex); 
            }
        }
        /// <summary>
        /// Moves NextRun first and then runs the full rule-driven sync; calling SyncVerbose
        /// directly skips the NextRun update.
        /// </summary>
        public static void Sync(MqCensusSessionCore session)
        {
            UpdateNextTimeRun(session);
            SyncVerbose(session);
        }
        /// <summary>
        /// Has no try block, so errors from loading or running a rule reach the caller. Unlike
        /// ImportDevices, it does not check ShouldContinue. Each rule runs exactly the entity IDs
        /// stored on its own record.
        /// </summary>
        public static void SyncVerbose(MqCensusSessionCore session)
        {
            var importer = new AzureImporter(session);
            var rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.MsGraph, session);
            MqUtilsNET.MqEventLog.LogInformation("MSGraphImporter.SyncAll." + rules.Count());
            if (rules.Count() > 0)
            {
                MqUtilsNET.MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + rules.Count() + " rules from Azure",EventLogLevel.Information);

                // The field definition is read once from the AssetsIntegrations template and
                // reused for every rule to turn the stored multi-choice value into numeric IDs.
                var templateFields = session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations).Fields;
                var fld = templateFields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);

                
                foreach (var rule in rules)
                {
                    // For example, a rule with two choices set yields a two-item list, logged as
                    // "Entities:2 found" and passed to RunSelected. With no choices, RunSelected
                    // is still called with whatever ValueIDs returns.
                    var idsToRun = rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(fld).ToList();
                    rule.Logger.Clear();
                    rule.Logger.LogInformation("Entities:" + idsToRun.Count + " found", EventLogLevel.Information); //We got to clear now that we may want to dynamically turn off logging
                    importer.Connector = new AzureConnector(rule);
                    importer.AssetImporter = new AzureAssetImporter(rule);
                    
                    importer.RunSelected(idsToRun);
                    rule.Logger.LogInformation("Ran:" + string.Join(",", idsToRun), EventLogLevel.Information);
                }
            }
        }

        

        /// <summary>
        /// For each enabled MsGraph rule, clears the rule's logger and has a new connector log all
        /// groups for that rule.
        /// </summary>
        public static void LogAllGroups(MqCensusSessionCore session)
        {
            try
            {
                var rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.MsGraph, session);
                MqEventLog.LogInformation("Found:"+rules.Count);

                if (rules.Count > 0)
                {
                    MqUtilsNET.MqEventLog.LogInformation("Will work " + rules.Count + " rules from Azure", EventLogLevel.Warning);
                    foreach (var rule in rules)
                    {
                        rule.Logger.Clear();
                        var connector = new AzureConnector(rule);
                        connector.LogAllGroups(rule);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are written with LogInformation here, not LogError as in the import
                // methods.
                MqUtilsNET.MqEventLog.LogInformation(ex);
            }
        }

        /// <summary>
        /// Marks every MsGraph-sourced row in tblDts as To_Be_Deleted and then runs ImportDevices
        /// again. The message text it builds is only kept in a local variable.
        /// </summary>
        void DeleteAssetsFromAzureandStartImportAgain(MqCensusSessionCore session)
        {
            var sql = new SQLStatementBuilder();
            var mqProject = session.Projects.Get(VNProject.ProjTemplate.Tbl_DTS);
            sql.Select(Asset.FLD_ID, "tblDts");
            sql.AddEqualCondition(Asset.DtsFields.Source_Type.Name, (int)ImportRule.SourceSystemType.MsGraph);
            // Counts tblDts rows whose Source_Type equals the MsGraph enum value, using the
            // Tbl_DTS project's SQL Server data store.
            var assetCount = mqProject.DataStore(VNDataStore.DataStoreType.MqMsSql).GetRowCount(sql);

            var msg = "Found:" + assetCount;
            if (assetCount > 0)
            {
                // A new builder is needed because the first one holds the SELECT. This one sets
                // To_Be_Deleted on all matching rows in a single UPDATE.
                sql = new SQLStatementBuilder();
                sql.Start_Update("tblDts");
                sql.AddUpdateSet(Asset.DtsFields.To_Be_Deleted.Name, true);
                msg += " ";
                sql.AddEqualCondition(Asset.DtsFields.Source_Type.Name, (int)ImportRule.SourceSystemType.MsGraph);
                msg += " ";
                msg += " and set  to bedeleted:" + mqProject.DataStore(VNDataStore.DataStoreType.MqMsSql).ExecuteNonQuery(sql);
                msg+= " Running Setup";
            }
            msg += " Starting the ImportAgain";
            // ImportDevices runs whether or not any rows were counted or flagged.
            ImportDevices(session);
        }

        /// <summary>
        /// Uses the first enabled MsGraph rule to fetch one user's details and writes them to a
        /// text file; if no rule is enabled, nothing happens.
        /// </summary>
        internal static void GetUserDetails(string userEmail, MqCensusSessionCore session)
        {
            var rule = ImportRuleCollection.GetFirstEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.MsGraph,session);
            if (rule != null)
            {
                var connector = new AzureConnector(rule);
                var res = connector.GetUserDetailsFromAzure(userEmail);
                // A null or whitespace reply is replaced by a fixed notice, so the file is still
                // written.
                if (string.IsNullOrWhiteSpace(res))
                {
                    res = "Azure dind't return anything, Check the ErrorLog";
                }
                res = "Details of user "+userEmail+"\n"+ res;
                // The file goes to the working directory, named from the trimmed email plus an
                // underscore, a yyyy-MM-dd_HH.mm.ss stamp and .txt, and is then opened.
                MqFileUtils.CreateTextFileAndOpen(res, Path.Combine(Environment.CurrentDirectory, userEmail.Trim() + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH.mm.ss") + ".txt"));
            }
        }
    }
}
