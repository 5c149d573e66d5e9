/*
 * Runs Azure import rules against a session. Each entry point loads the enabled Azure_365 asset
 * rules, then goes through them one by one. For each rule it swaps a new AzureConnector and
 * AzureAssetImporter into one shared AzureImporter and calls RunSelected with a list of run-state
 * IDs. ImportDevices and ImportUsers each run one fixed state, while SyncVerbose runs the states
 * chosen on each rule's record. ImportDevices, ImportUsers and Sync first call UpdateNextTimeRun,
 * which writes a fixed NextRun value onto the rule record of each Azure integration ID found. The
 * private reset path flags Azure-sourced assets for deletion and then reimports devices.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;

namespace VNConfigUtils
{
    public class AzureTest
    {
        public AzureTest() { }

        public static void ImportDevices(MqCensusSessionCore session)
        { 
            // One try block wraps the whole loop, so an exception on any rule stops the remaining
            // rules and is only logged at Medium level.
            try
            {
                List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets,
                    ImportRule.SourceSystemType.Azure_365, session);
                // A single importer serves all rules. Its Connector and AssetImporter are replaced
                // per rule below, so RunSelected works with the current rule's objects.
                AzureImporter Importer = new AzureImporter(session);
                // NextRun is rewritten before any rule is processed, even when no enabled rule is
                // found.
                UpdateNextTimeRun(session);
                if (rules != null)
                {
                    foreach (ImportRule rule in rules)
                    {
                        DtsRecord rec = rule.DtsRecord;
                        // Adds the Exclude field name to the record's visible-field list and
                        // writes the list back, so the field becomes visible on each rule handled
                        // here.
                        MultiChoiceValues fieldValue = rec.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.VisibleFields);
                        fieldValue.Add(MqCenCore.ConfigurationItem.DtsFields.Exclude.Name);
                        rec.UpdateField(MqCenCore.ConfigurationItem.DtsFields.VisibleFields, fieldValue.GetValue());
                        Importer.Connector = new AzureConnector(rule);
                        // A rule whose connector reports it should not continue is skipped without
                        // running anything.
                        if (Importer.Connector.ShouldContinue)
                        {
                            Importer.AssetImporter = new AzureAssetImporter(rule);
                            List<int> ids = new List<int>();
                            // Only the asset import state runs: ids holds just
                            // (int)RunState.ImportAssets, and the same list is echoed in the log
                            // line below.
                            ids.Add((int)ImportRule.RunState.ImportAssets);
                            Importer.RunSelected(ids);

                            rule.Logger.LogInformation("Ran:" + string.Join(",", ids), MqEventLog.EventLogLevel.DebugDetail);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Medium);
            }
        }

        public static void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                // Loads the same Assets-type Azure rules as ImportDevices; only the run state
                // added below differs.
                List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets,
                    ImportRule.SourceSystemType.Azure_365, session);
                AzureImporter Importer = new AzureImporter(session);
                UpdateNextTimeRun(session);
                if (rules != null)
                {
                    foreach (ImportRule rule in rules)
                    {

                        // The rule's logger is cleared before this run writes its entries.
                        rule.Logger.Clear();

                        Importer.Connector = new AzureConnector(rule);
                        if (Importer.Connector.ShouldContinue)
                        {
                            Importer.AssetImporter = new AzureAssetImporter(rule);
                            List<int> ids = new List<int>();
                            ids.Add((int)ImportRule.RunState.ImportUsers);
                            Importer.RunSelected(ids);

                            rule.Logger.LogInformation("Ran:" + string.Join(",", ids), MqEventLog.EventLogLevel.DebugDetail);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Medium);
            }
        }

        private static void UpdateNextTimeRun(MqCensusSessionCore session)
        {
            try
            {
                // Null-conditional access sends a missing session or configuration list to the
                // warning below instead of throwing.
                int[] integrationIDs = session?.ConfigurationItems?.GetAzureIntegrationIDs();
                if (integrationIDs == null || integrationIDs.Length == 0)
                {
                    MqEventLog.LogWarning("No Azure integrations found.");
                    return;
                }
                foreach (int integrationID in integrationIDs)
                {
                    ImportRule rule = ImportRuleCollection.Get(integrationID, session);
                    // IDs with no rule or no record are skipped silently.
                    if (rule?.DtsRecord != null)
                    {
                        rule.DtsRecord.UpdateField(MqCenCore.ConfigurationItem.DtsFields.NextRun, new DateTime(2025, 12, 10));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers go on to the import.
                MqEventLog.LogError(ex);
            }
        }

        public static void Sync(MqCensusSessionCore session)
        {
            // NextRun is written first, then the full sync runs.
            UpdateNextTimeRun(session);
            SyncVerbose(session);
        }
        public static void SyncVerbose(MqCensusSessionCore session)
        {
            // Unlike the other entry points, this method has no try/catch, so exceptions reach the
            // caller.
            AzureImporter Importer = new AzureImporter(session);

          
            List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets,ImportRule.SourceSystemType.Azure_365, session);

            MqEventLog.LogInformation("MSGraphImporter.SyncAll." + rules.Count);
            if (rules.Count > 0)
            {
                MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + rules.Count + " rules from Azure", MqEventLog.EventLogLevel.DebugDetail);


                // The field definition is read once from the import-rule project. It is needed to
                // map each rule's chosen EntitiesToSynchronize values to numeric IDs.
                VNDBUtils.Field entitiesToSyncField = session.Projects.Get(VNProject.ProjTemplate.ImportRuleProject).Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.EntitiesToSynchronize);

                foreach (ImportRule rule in rules)
                {

                    // These IDs go straight to RunSelected as run states, so a rule with nothing
                    // chosen runs with an empty list.
                    List<int> ids = rule.DtsRecord.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(entitiesToSyncField);
                    rule.Logger.Clear();
                    rule.Logger.LogInformation("Entities:" + ids.Count + " found", MqEventLog.EventLogLevel.DebugDetail);

                    // There is no ShouldContinue check here: connector and asset importer are set
                    // and RunSelected is called for every loaded rule.
                    Importer.Connector = new AzureConnector(rule);
                    Importer.AssetImporter = new AzureAssetImporter(rule);
                    Importer.RunSelected(ids);
                    rule.Logger.LogInformation("Ran:" + string.Join(",", ids), MqEventLog.EventLogLevel.DebugDetail);
                }
            }
        }

        

        public static void LogAllGroups(MqCensusSessionCore session)
        {
            try
            {
                List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.Azure_365, session);
                MqEventLog.LogInformation("Found:" + rules.Count);
                if (rules.Count > 0)
                {
                    MqEventLog.LogInformation("Will work " + rules.Count + " rules from Azure", MqEventLog.EventLogLevel.Servere);
                    foreach (ImportRule rule in rules)
                    {
                        rule.Logger.Clear();
                        AzureConnector con = new AzureConnector(rule);
                        con.LogAllGroups(rule);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are recorded through LogInformation rather than LogError.
                MqEventLog.LogInformation(ex);
            }
        }

       
        private void DeleteAssetsFromAzureandStartImportAgain(MqCensusSessionCore session)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            VNProject  project = session.Projects.Get(VNProject.ProjTemplate.Assets);
            sql.Select(Asset.FLD_ID, "tblDts");
            // Counts tblDts rows whose Source_Type is Azure_365 before changing anything.
            sql.AddEqualCondition(Asset.DtsFields.Source_Type.Name, (int)ConfigurationItem.SourceSystemType.Azure_365);
            int cnt = project.DataStore(VNDataStore.DataStoreType.VNConfigDB).GetRowCount(sql);

            string message;
            message = "Found:" + cnt;
            // The update runs only for a positive count; cnt = 0 skips straight to the reimport.
            if (cnt > 0)
            {
                sql = new SQLStatementBuilder();
                sql.Start_Update("tblDts");
                // Rows are flagged To_Be_Deleted rather than removed here.
                sql.AddUpdateSet(MqCenCore.Asset.DtsFields.To_Be_Deleted.Name, true);
                message = message + " ";
                sql.AddEqualCondition(Asset.DtsFields.Source_Type.Name, (int)ConfigurationItem.SourceSystemType.Azure_365);
                message = message + " ";
                message = message + " and set  to bedeleted:" + project.DataStore(VNDataStore.DataStoreType.VNConfigDB).ExecuteNonQuery(sql);
                message = message + " Running Setup";
            }
            message = message + " Starting the ImportAgain";
           // Devices are reimported whether or not any rows were flagged.
           ImportDevices(session);
        }
    }
}
