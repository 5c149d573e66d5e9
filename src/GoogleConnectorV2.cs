/*
 * Runs Google Workspace integration jobs without a web request: syncing users and devices,
 * importing only new devices, refreshing asset notes, counting devices and logging groups. Most
 * public methods follow the same path. They read every Google integration ID from the session
 * configuration and load its import rule, skipping IDs with no rule. They then open a
 * non-interactive session through a fresh GSuiteClient and wait for it before doing the job.
 * Exceptions are caught per method and written to the event log, so callers never see them.
 */
using System;
using System.Threading.Tasks;

using MqCenCore;
using MqUtilsNET;

using RecordImporter;
using GSuiteAPI;
using MqMailIntegration;

namespace VNConfigUtils
{
    class GoogleConnectorV2
    {
        /// <summary>
        /// Relative page appended to session.PublicURL() to form the authorization URI passed when
        /// opening each non-interactive session.
        /// </summary>
        const string URL_PAGE_TO_AUTHORIZE = "gsuite/SyncWhatever";        

        public void ExecutePendingActions(MqCensusSessionCore session)
        {
            try
            {
                Uri uriToAuthenticate = new Uri(session.PublicURL() + "gsuite/UpdateDevice");

                // Null when the session has no Asset import rule sourced from Google Spreadsheets.
                ImportRule aRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.GoogleSpreadsheets, session);
                if (aRule == null)
                    return;

                return;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }                                            
        }
        /// <summary>
        /// Convenience overload that takes entities as params and forwards with no import
        /// parameters; onlyForIntegrationID 0 means every integration.
        /// </summary>
        public void Sync_NoWeb(MqCensusSessionCore session, int onlyForIntegrationID, params ImportRule.ImportEntityType[] syncEntities)
        {

            Sync_NoWeb(session,syncEntities, null, onlyForIntegrationID);
            
        }
        /// <summary>
        /// Prepares log fields and users, then syncs each requested entity type for each matching
        /// Google integration. For example, onlyForIntegrationID 5 with {Person, Asset} opens two
        /// sessions against integration 5 and skips every other ID.
        /// </summary>
        public void Sync_NoWeb(MqCensusSessionCore session, ImportRule.ImportEntityType[] syncEntities, ImportProcessParameters parameters = null, int onlyForIntegrationID = 0)
        {
            try
            {
                // Configuration and user setup run before any integration is contacted, and they
                // run again on every call.
                var csetup = new ConfigurationSetup(session.Projects.Get(VNProject.ProjTemplate.VNConfig));
                csetup.Setup_LogFields();


                var usersSetupData = new UsersSetupData(session.Projects.GetUsersProject());
                usersSetupData.CreateUsers();

                Uri uriToAuthenticate = new Uri(session.PublicURL() + URL_PAGE_TO_AUTHORIZE);

                foreach (int integrationID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    // A non-positive filter lets every integration through; a positive one keeps
                    // only the matching ID.
                    if(onlyForIntegrationID > 0 && onlyForIntegrationID != integrationID)
                        continue;

                    foreach (ImportRule.ImportEntityType syncEntity in syncEntities)
                    {
                        // A new client and rule are built, and a new session is opened, for each
                        // entity type, not once per integration.
                        GSuiteClient client = new GSuiteClient(session);
                        ImportRule irule = ImportRuleCollection.Get(integrationID, session);

                        if (irule == null)
                            continue;

                        Task<bool> setupDone = client.SessionDispatcher.OpenSessionNonInteractive(irule, client, uriToAuthenticate);

                        // 180 * 60 * 1000 ms is three hours. If the wait times out, && stops
                        // before Result is read, and the entity is skipped without logging.
                        if (setupDone.Wait(180 * 60 * 1000) && setupDone.Result)
                        {
                            if (syncEntity == ImportRule.ImportEntityType.Person)
                            {
                                // The flag is set on the rule object before it is handed to
                                // SyncUsers.
                                irule.SyncUsers = true;

                                client.SyncUsers(irule);
                            }

                            if (syncEntity == ImportRule.ImportEntityType.Asset)
                            {
                                client.SyncDevices(irule,parameters);
                            }

                            // Logged once per entity whose session opened, even when the entity
                            // type matched neither branch.
                            MqEventLog.LogInformation("Sync finished:", MqEventLog.EventLogLevel.ImportProcess, "Sync_NoWeb");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }
        }

        /// <summary>
        /// For each Google integration with a rule and an opened session, runs an asset import that
        /// queries only new entities. The import keeps the existing log and does not continue an
        /// earlier import.
        /// </summary>
        public void SyncNewDevices_NoWeb(MqCensusSessionCore session)
        {
            try
            {
                
                Uri uriToAuthenticate = new Uri(session.PublicURL() + URL_PAGE_TO_AUTHORIZE);
                               
                VNProject project = session.Projects.Get(VNProject.ProjTemplate.TadirSQL);

                foreach (int integrationID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(session);
                    ImportRule irule = ImportRuleCollection.Get(integrationID, session);

                    if (irule == null)
                        continue;

                    Task<bool> setupDone = client.SessionDispatcher.OpenSessionNonInteractive(irule, client, uriToAuthenticate);

                    if (setupDone.Wait(180 * 60 * 1000) && setupDone.Result)
                    {   
                        // The importer gets the dispatcher's session for the rule's own ID.
                        GoogleAssetImporter importer = new GoogleAssetImporter(client.SessionDispatcher.Get(irule.ID),session,irule);

                        ImportProcessParameters parameters = new ImportProcessParameters();

                        parameters.QueryNewEntitiesOnly = true;
                        parameters.EraseLogOnStart = false;
                        parameters.UseImportContinuation = false;
                                                                                                                                                                                    
                        importer.Import(parameters);                        

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }
        }



        /// <summary>
        /// Re-imports only the Notes field for the given serial numbers, syncing existing items and
        /// creating no new ones. ImportFromTS is set to MinValue so the time filter starts from the
        /// earliest date. An empty array does nothing.
        /// </summary>
        public void ImportNotesOnly(MqCensusSessionCore session, string[] serialNumbersToUpdate)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();

            parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Notes.ID };
            parameters.ImportFromTS = DateTime.MinValue;
            parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.SyncTadirNoNewItems;

            
            // One parameters object is shared and only ImportItemOnly changes, so each pass
            // imports exactly one serial.
            foreach (string aSerial in serialNumbersToUpdate)
            {
                parameters.ImportItemOnly = aSerial;

                // Every serial triggers a full Sync_NoWeb call, including setup and a session
                // opened per integration. Errors are logged inside that call, so later serials
                // still run.
                Sync_NoWeb(session, new ImportRule.ImportEntityType[] {ImportRule.ImportEntityType.Asset}, parameters);
            }
        }

        public void Sync_SuspendUser(MqCensusSessionCore session, int userID)
        {
            try
            {
                UserAccountCore account = session.UserAccounts.Get(userID);

                // An unknown userID ends the call before any integration is looked up.
                if (account == null)
                    return;


                Uri uriToAuthenticate = new Uri(session.PublicURL() + URL_PAGE_TO_AUTHORIZE);

                VNProject project = session.Projects.Get(VNProject.ProjTemplate.TadirSQL);

                foreach (int integrationID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    ImportRule irule = ImportRuleCollection.Get(integrationID, session);

                    if (irule == null)
                        continue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }
        }

        /// <summary>
        /// For each Google integration with a rule and an opened session, builds a GoogleConnector
        /// and asks it to count devices. The result is not returned to the caller.
        /// </summary>
        public void CountDevicesInOUsToImport(MqCensusSessionCore session)
        {
            try
            {

                Uri uriToAuthenticate = new Uri(session.PublicURL() + URL_PAGE_TO_AUTHORIZE);                   

                foreach (int integrationID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(session);
                    ImportRule irule = ImportRuleCollection.Get(integrationID, session);

                    if (irule == null)
                        continue;

                    Task<bool> setupDone = client.SessionDispatcher.OpenSessionNonInteractive(irule, client, uriToAuthenticate);

                    if (setupDone.Wait(180 * 60 * 1000) && setupDone.Result)
                    {
                        
                        GoogleConnector connector = new GoogleConnector(irule, client.SessionDispatcher.Get(integrationID));

                        connector.CountDevices();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }
        }

        /// <summary>
        /// For each Google integration with a rule and an opened session, has GoogleGroup log all
        /// of its groups. Nothing is returned.
        /// </summary>
        public void LogAllGroups(MqCensusSessionCore session)
        {
            try
            {

                Uri uriToAuthenticate = new Uri(session.PublicURL() + URL_PAGE_TO_AUTHORIZE);

                foreach (int integrationID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(session);
                    ImportRule irule = ImportRuleCollection.Get(integrationID, session);

                    if (irule == null)
                        continue;

                    Task<bool> setupDone = client.SessionDispatcher.OpenSessionNonInteractive(irule, client, uriToAuthenticate);

                    if (setupDone.Wait(180 * 60 * 1000) && setupDone.Result)
                    {

                        GoogleGroup.LogAllGroups(client.SessionDispatcher.Get(integrationID), irule);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return;
            }

        }
    }
}
