/*
 * Runs Google (G Suite) integration work for one session: each public method asks the session's
 * configuration items for the Google integration IDs, opens a non-interactive Google session per
 * integration, and then syncs users, OUs or devices, imports fields, executes pending actions or
 * runs health checks. Most paths go through GetGoogleConnector_OpenSession, which builds a fresh
 * client and connector on every call and returns null when authentication fails or times out, so
 * callers skip that integration. Several sync methods open sessions inline instead, with a much
 * longer wait. Most public methods catch and log every exception, so an error in one integration
 * ends the loop for the rest without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MqCenCore;
using VNDBUtils;
using MqUtilsNET;
using GSuiteAPI;
using System.IO;
using RecordImporter;

namespace VNConfigUtils
{
    partial class GoogleConnectionManager
    {
        /// <summary>
        /// Session that every method reads integrations, projects and the public URL from; set once
        /// in the constructor.
        /// </summary>
        MqCensusSessionCore _session;
        /// <summary>
        /// Besides storing the session, makes sure the Configuration project has the timestamp
        /// fields. Only LastNewTS is checked: if it is missing, both LastNewTS and
        /// LastDeprovisionedTS are added, so a project that has LastNewTS but lacks
        /// LastDeprovisionedTS is left as it is.
        /// </summary>
        public GoogleConnectionManager(MqCensusSessionCore session)
        {
            _session = session;

            var configProject = _session.Projects.Get(VNProject.ProjTemplate.Configuration);
            if (!configProject.Fields.Exists(ConfigurationItem.DtsFields.LastNewTS))
            {                
                var fieldsMgr = new DtsFieldsMgr(session, configProject);
                fieldsMgr.Add(ConfigurationItem.DtsFields.LastNewTS);
                fieldsMgr.Add(ConfigurationItem.DtsFields.LastDeprovisionedTS);
                // Reloads the project so that its field list includes the fields just added;
                // without this, configProject.Fields would still not show them.
                configProject.Reload();
            }
        }

        /// <summary>
        /// Runs one GoogleConnector method on every Google integration through reflection. Only the
        /// MethodInfo is taken from the expression; the argument values written inside the lambda
        /// are never evaluated. The method is invoked with the parameters array instead, so callers
        /// must pass the arguments again, in the method's order. If the body is not a method call,
        /// nothing runs. Integrations whose session can't be opened are skipped but still counted.
        /// </summary>
        public void ExecuteOnIntegrations(Expression<Action<GoogleConnector>> expression, params object[] parameters)
        {            
            int executedCounter = 0;
            var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationIDs != null)
            {
                var methodCall = expression.Body as MethodCallExpression;
                if (methodCall != null) {
                    System.Reflection.MethodInfo method = methodCall.Method;
                    if (method != null)
                    {
                        MqEventLog.LogInformation("Preparing to execute the method " + method.Name + " on " + integrationIDs.Count() + " Google integrations. ");
                        foreach (var integrationID in integrationIDs)
                        {
                            var googleConn = GetGoogleConnector_OpenSession(integrationID);
                            if (googleConn != null)
                            {
                                // MethodInfo.Invoke wraps an exception thrown by the connector
                                // method in a TargetInvocationException, and with no try here it
                                // propagates to the caller.
                                method.Invoke(googleConn, parameters);
                            }

                            executedCounter++;
                            // Progress is logged after the first integration and then after every
                            // 400th, so with 1000 integrations the counts logged are 1, 400 and
                            // 800. The final count is logged only when it is a multiple of 400.
                            if (executedCounter == 1 || executedCounter % 400 == 0)
                            {
                                MqEventLog.LogInformation("The method " + method.Name + " has been executed on " + executedCounter + " Google integrations out of a total of " + integrationIDs.Count());
                            }
                        }
                            
                    }
                }
            }

        }

        /// <summary>
        /// Same loop as ExecuteOnIntegrations, but it calls a delegate directly, so the callback
        /// captures its own arguments instead of having them passed separately. The logged name is
        /// the delegate's method name, which for a lambda is not the name of the connector method
        /// it calls.
        /// </summary>
        public void ExecuteOnIntegrationsFunction(Action<GoogleConnector> callBack)
        {
            int executedCounter = 0;
            var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationIDs != null)
            {
                MqEventLog.LogInformation("Preparing to execute the method " + callBack.Method.Name + " on " + integrationIDs.Count() + " Google integrations. ");
                    
                foreach(var integrationID in integrationIDs) { 
                    var googleConn = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConn != null)
                    {
                        callBack(googleConn);
                    }
                        
                    executedCounter++;
                    if (executedCounter == 1 || executedCounter % 400 == 0)
                    {
                        MqEventLog.LogInformation("The method " + callBack.Method.Name + " has been executed on " + executedCounter + " Google integrations out of a total of " + integrationIDs.Count());
                    }
                }

            }
        }
        
        /// <summary>
        /// Syncs the given entity types for one integration ID, or for all integrations when the ID
        /// is zero or negative, using default import parameters.
        /// </summary>
        public void Sync_NoWeb(int onlyForIntegrationID, params ImportRule.ImportEntityType[] syncEntities)
        {
            Sync_NoWeb(syncEntities, null, onlyForIntegrationID);
        }
        
        #region Sync

        /// <summary>
        /// Full sync for each integration and each requested entity type. Each pair gets a new
        /// GSuiteClient, loads its import rule, opens a non-interactive session and waits up to
        /// 180000*60 = 10,800,000 ms, three hours. On a timeout or a false result the pair is
        /// skipped without logging. Users sync only when the rule has SyncUsers set, in this order:
        /// OUs, users, reconciliation from OUs, then groups. Assets sync devices, check unsynced
        /// assets in Google, then check sync health. Any exception is logged and ends the remaining
        /// integrations.
        /// </summary>
        public void Sync_NoWeb(ImportRule.ImportEntityType[] syncEntityTypes, ImportProcessParameters parameters = null, int onlyForIntegrationID = 0)
        {
            try
            {                
                // Sets up the log fields and creates users once per call, before the loop, even
                // when no integration is selected.
                new ConfigurationSetup(_session.Projects.Get(VNProject.ProjTemplate.Configuration)).Setup_LogFields();

                new UsersSetupData(_session.Projects.GetUsersProject()).CreateUsers();

                // Callback URL is the session's public URL followed by "gsuite/SyncWhatever"; the
                // other methods build it the same way.
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    // Created only once, so the same parameters object is passed to every
                    // integration and entity type.
                    if (parameters == null)
                    {
                        parameters = new ImportProcessParameters();
                    }

                    // A zero or negative ID selects all integrations; a positive ID matches only
                    // itself, so 7 syncs integration 7 alone.
                    if (onlyForIntegrationID <= 0 || onlyForIntegrationID == integration)
                    {
                        foreach (var entityType in syncEntityTypes)
                        {
                            var gClient = new GSuiteClient(_session);
                            var importRule = ImportRuleCollection.Get(integration, _session);
                            if (importRule != null)
                            {
                                var authTask = gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, syncWhateverCallbackUrl);
                                if (authTask.Wait(180000 * 60) && authTask.Result)
                                {
                                    GoogleConnector googleConn = gClient.GetGoogleConnector_OpenSession(integration);
                                    if (entityType == ImportRule.ImportEntityType.User && importRule != null && importRule.SyncUsers)
                                    {
                                        googleConn.SyncOUs(false);
                                        gClient.SyncUsers(importRule);
                                        googleConn.ReconcileUsersFromOUsAndChildren();
                                        var userImporter = new UserImportRule(_session, importRule);
                                        userImporter.UpdateGroups(importRule);
                                    }

                                    if (entityType == ImportRule.ImportEntityType.Asset)
                                    {
                                        googleConn.SyncDevices(parameters);
                                        googleConn.VerifyIfNotSyncedAssetsExistInGoogle();
                                        RecordImporter.GoogleConnector.CheckAssetSyncIsHealthy(_session);
                                    }

                                    MqEventLog.LogInformation("Sync finished:", MqEventLog.EventLogLevel.ImDebugLvl6);
                                }
                            }

                        }

                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Imports only new devices (QueryNewEntitiesOnly) for each integration, without import
        /// continuation, through a GoogleAssetImporter rather than a GoogleConnector. It uses the
        /// same three-hour session wait as Sync_NoWeb.
        /// </summary>
        public void SyncNewDevices_NoWeb_v1()
        {
            try
            {  
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var gClient = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(integration, _session);
                    if (importRule != null)
                    {
                        var authTask = gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, syncWhateverCallbackUrl);
                        if (authTask.Wait(180000*60) && authTask.Result)
                        {
                            var importer = new GoogleAssetImporter(gClient.SessionDispatcher.Get(importRule.ID), _session, importRule);
                            var parameters = new ImportProcessParameters();
                            parameters.QueryNewEntitiesOnly = true;
                            parameters.UseImportContinuation = false;
                            importer.Import(parameters);
                        }
                    }
                }                
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Another path for new devices: it reconciles each integration's assets with Google and
        /// adds missing ones, with reconciliation of existing assets, linking with Google and
        /// detailed reporting all turned off.
        /// </summary>
        public void SyncNewDevices_NoWeb_v2()
        {
            try
            {
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var gClient = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(integration, _session);
                    if (importRule != null)
                    {
                        var authTask = gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, syncWhateverCallbackUrl);
                        if (authTask.Wait(180000 * 60) && authTask.Result)
                        {
                            var importer = new GoogleAssetImporter(gClient.SessionDispatcher.Get(importRule.ID), _session, importRule);
                            var parameters = new GoogleAssetImporter.ReconciliationParams();
                            parameters.ReconcileExistingAssets = false;
                            parameters.LinkAssetWithGoogle = false;
                            parameters.ReportDetails = false;
                            importer.ReconcileAndAddIfMissing(parameters); 
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Re-imports only the listed field IDs for the given assets. Existing items are updated
        /// and new ones are never created. The import starts from DateTime.MinValue so that no item
        /// is left out by date. Because it runs through ExecuteOnIntegrations, assetsToUpdate and
        /// parameters must be passed a second time as the reflection arguments.
        /// </summary>
        public void ImportCustomFieldsOnly_CheckIfSyncCustomFields(List<Asset> assetsToUpdate, bool onlySaveFieldsIfEmptyInTheDB, params int[] onlyImportTheseFields)
        {            
            try
            {
                var parameters = new ImportProcessParameters();
                parameters.OnlyImportTheseFields = onlyImportTheseFields;
                parameters.ImportFromTS = DateTime.MinValue;
                parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.OnlyUpdateExistingItems;
                parameters.OnlySaveFieldsIfEmptyInTheDB = onlySaveFieldsIfEmptyInTheDB;

                // The lambda only picks the SyncDevices overload; the two trailing values, in that
                // order, are what it is actually called with.
                ExecuteOnIntegrations(x => x.SyncDevices(assetsToUpdate, parameters), assetsToUpdate, parameters);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        public void ImportCustomFieldsOnly_RegardlessOfSyncCustomFieldsSetting(VNProject assetsProject, bool onlySaveFieldsIfEmptyInTheDB, params int[] onlyImportTheseFields)
        {
            try
            {    
                // Inside the params object[] list, onlyImportTheseFields becomes a single element,
                // which matches the method's int[] parameter.
                ExecuteOnIntegrations(x => x.Import_CustomFields_RegardlessOfSyncCustomFieldsSetting(assetsProject, onlySaveFieldsIfEmptyInTheDB, onlyImportTheseFields), assetsProject, onlySaveFieldsIfEmptyInTheDB, onlyImportTheseFields);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }
        
        /// <summary>
        /// For each serial number, runs a full asset Sync_NoWeb over every integration, limited to
        /// the Notes field and to existing items. One parameters object is reused and only
        /// ImportItemOnly changes per serial, so three serials mean three complete passes over all
        /// integrations. Sync_NoWeb logs its own errors, but a null array throws out of here.
        /// </summary>
        public void ImportNotesOnly(string[] serialNumbersToUpdate)
        {
            var parameters = new ImportProcessParameters();
            parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Notes.ID };
            parameters.ImportFromTS = DateTime.MinValue;
            parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.OnlyUpdateExistingItems;

            foreach (var sn in serialNumbersToUpdate)
            {
                parameters.ImportItemOnly = sn;
                Sync_NoWeb(new ImportRule.ImportEntityType[] { ImportRule.ImportEntityType.Asset }, parameters);
            }
        }

        /// <summary>
        /// Nothing past the account lookup runs when the user ID does not resolve to an account;
        /// exceptions are logged.
        /// </summary>
        public void Sync_SuspendUser(int userID)
        {
            try
            {
                var userToSuspend = _session.UserAccounts.Get(userID);
                if (userToSuspend != null)
                {
                    var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");

                    var proj = _session.Projects.Get(VNProject.ProjTemplate.GoogleIntegrations);

                    foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                    {
                        var importRule = ImportRuleCollection.Get(integration, _session);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }
        
        /// <summary>
        /// Asks each integration's connector to count its devices; integrations whose session
        /// doesn't open are skipped.
        /// </summary>
        public void CountDevicesInOUsToImport()
        {
            try
            {
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {                    
                    var googleConn = GetGoogleConnector_OpenSession(integration);
                    if (googleConn != null)
                    {
                        googleConn.CountDevices();
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Logs each integration's groups, opening sessions inline with the three-hour wait. The
        /// dispatcher session is fetched by integration ID, which is the same value used to load
        /// the import rule.
        /// </summary>
        public void LogAllGroups()
        {
            try
            {                
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var gClient = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(integration, _session);
                    if (importRule != null)
                    {
                        var authTask = gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, syncWhateverCallbackUrl);
                        if (authTask.Wait(180000 * 60) && authTask.Result)
                        {
                            GoogleGroup.LogAllGroups(gClient.SessionDispatcher.Get(integration), importRule);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        #endregion Sync

        #region Get
        /// <summary>
        /// Looks up a Chrome OS device by serial number across the integrations in order and stops
        /// at the first one that returns a device. Returns true with that device. Returns false
        /// with device null when no integration finds it or when an error is logged.
        /// </summary>
        public bool GetAssetDetailsFromGoogle(string sn, out Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevice device)
        {
            bool res = false;
            device = null;

            try
            {

              
                foreach (var integration in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var googleConn = GetGoogleConnector_OpenSession(integration);
                    if (googleConn != null)
                    {
                        bool blnError;
                        device = googleConn.GetDeviceDetailsFromGoogle(sn, out blnError);
                        if (device != null)
                        {
                            res = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return res;
        }

        /// <summary>
        /// Selects Hardware records whose source type is Google Chrome OS device and whose updated
        /// date is on or after updatedSince, then syncs each through the integration in its
        /// IntegrationSource field. A new session is opened per asset, so 50 assets on one
        /// integration mean 50 session opens. The counter also advances for assets whose session
        /// fails, so the logged "n of total" stays the position in the list.
        /// </summary>
        public void SyncAssetsUpdatedSince(DateTime updatedSince)
        {
            try
            {
                var asstProj = _session.OpenProject((int)VNProject.ProjTemplate.Hardware, true);
                var conditionCollection = new ConditionExpressionCollection();
                conditionCollection.AndEquals(asstProj.Fields.GetField(MqCenCore.Asset.DtsFields.Source_Type), (int)MqCenCore.AssetBase.SourceType.GoogleChromeOsDevice);
                conditionCollection.AndGTE(asstProj.Fields.GetField(MqCenCore.Asset.DtsFields.UpdatedDate), updatedSince);
                var ids = asstProj.Records.GetIDs(conditionCollection);
                int count = 0;
                foreach (var id in ids)
                {
                    var asset = new Asset(asstProj, id);
                    var integration = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    var googleConn = GetGoogleConnector_OpenSession(integration);
                    count++;
                    if (googleConn != null)
                    {
                        googleConn.SyncDevice(asset);    
                        MqEventLog.LogInformation("Sync'ing asset " + id + ". " + count + " of a total of " + ids.Count());
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Builds a connector for one integration: a new client, the import rule loaded by ID, and
        /// a non-interactive session waited on for at most 60000 ms (one minute). Returns null when
        /// the wait times out, authentication returns false or anything throws (logged), and
        /// callers treat null as "skip this integration". Each call opens its own session; nothing
        /// is cached.
        /// </summary>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector googleConn = null;

            try
            {
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");

                var proj = _session.OpenProject((int)VNProject.ProjTemplate.Configuration, true);

                var gClient = new GSuiteClient(_session);
                var importRule = ImportRuleCollection.Get(integrationID, _session);
                var authTask = gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, syncWhateverCallbackUrl);
                if (authTask.Wait(60000))
                {                    
                    if (authTask.Result)
                    {
                        googleConn = new GoogleConnector(importRule, gClient.SessionDispatcher.Get(integrationID));
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return googleConn;
        }

        #endregion Get

        #region Execute other functions

        /// <summary>
        /// First turns off web-side execution of pending actions, then runs pending actions on each
        /// integration, logging progress at the first and at every 400th.
        /// </summary>
        public void ExecutePendingActions()
        {
            try
            {
                RecordImporter.GoogleActionExecuter.DisableExecutePendingActionsFromWeb();
                int executedCounter = 0;
                var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
                if (integrationIDs != null)
                {
                    foreach (var integrationID in integrationIDs)
                    {
                        var googleConn = GetGoogleConnector_OpenSession(integrationID);
                        if (googleConn != null)
                        {
                            googleConn.ActionExecuter.ExecutePendingActions();
                        }

                        executedCounter++;
                        if (executedCounter == 1 || executedCounter % 400 == 0)
                        {
                            MqEventLog.LogInformation("ExecutePendingActions has been executed on " + executedCounter + " Google integrations out of a total of " + integrationIDs.Count());
                        }
                    }


                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Calls SyncOUs(true) on every integration whose session opens; the user path of
        /// Sync_NoWeb calls it with false.
        /// </summary>
        public void LogAllOUs()
        {
            try
            {
                var syncWhateverCallbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");

                foreach (var integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var googleConn = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConn != null) {
                        if (googleConn != null)
                        {
                            googleConn.SyncOUs(true);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Runs pending actions for a single asset through the integration in its IntegrationSource
        /// field. A zero or negative value means nothing is run.
        /// </summary>
        public void ExecutePendingActionsForAsset(int assetID)
        {
            try
            {
                var asset = _session.AssetCollection.GetAsset(assetID);
                int integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                if (integrationID > 0)
                {
                    var googleConn = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConn != null)
                    {
                        googleConn.ActionExecuter.ExecutePendingActionsForAsset(asset);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }        

        /// <summary>
        /// Finds the first asset with this serial number and pushes its record to Google through
        /// its integration. A missing asset and an asset with no integration source both leave
        /// integrationID at 0, and both are logged as an invalid serial number.
        /// </summary>
        public void UpdateDeviceInGoogle(string serialNumber)
        {
            try
            {
                var asst = _session.AssetCollection.FindFirstWithSerialNumber(serialNumber, 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields);
                int integrationID = 0;
                if (asst != null)
                {
                    integrationID = asst.IntegrationSource; 
                }

                if (integrationID > 0)
                {
                    var googleConn = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConn != null)
                    {
                        googleConn.UpdateDeviceInGoogle(asst.DtsRecAsset, false, true);
                    }
                }
                else
                {
                    MqEventLog.LogError("Invalid serial number specified: " + serialNumber);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Syncs every Hardware record that has this serial number, each through its own
        /// integration, so duplicates under different integrations are all synced.
        /// </summary>
        public void SyncAsset(string sn)
        {
            try
            {
                var asstProj = _session.OpenProject((int)VNProject.ProjTemplate.Hardware, true);
                var ids = asstProj.Records.GetIDs(MqCenCore.Asset.DtsFields.SerialNumber, sn);                
                int count = 0;
                foreach (var id in ids)
                {
                    var asset = new Asset(asstProj, id);
                    var integration = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    var googleConn = GetGoogleConnector_OpenSession(integration);
                    count++;
                    if (googleConn != null)
                    {
                        googleConn.SyncDevice(asset);
                        MqEventLog.LogInformation("Sync'ing asset " + id + ". " + count + " of a total of " + ids.Count());
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Always disables the Google deprovision business rules first and ends with the
        /// risky-action warning. With doFullChecks it also sets up the auto-retired query, verifies
        /// external actions from the last hour, checks unsynced assets against Google and appends
        /// the sync health result to the returned text. On an exception the error is logged and the
        /// text built so far is returned.
        /// </summary>
        public string ExecuteHealthChecks(bool doFullChecks)
        {
            string logMessage = "Executing Google Integration Health Checks. ";
            try
            {
                MqCenCore.BusinessRuleGroup.DisableRules_Action_GoogleDeprovision(_session);

                var assetsProj = this._session.OpenProject((int)VNProject.ProjTemplate.Hardware, true);
                if (doFullChecks) {
                    new ResourcesSetup(assetsProj).Setup_Query_AutoStatus_Retired();
                    this.ExternalActions_VerifyExecuted(assetsProj);

                    // No extra arguments are given, so reflection invokes the method with an empty
                    // parameter array.
                    this.ExecuteOnIntegrations(x => x.VerifyIfNotSyncedAssetsExistInGoogle());

                    logMessage += RecordImporter.GoogleConnector.CheckAssetSyncIsHealthy(_session);
                }


                RecordImporter.GoogleActionExecuter.WarnIfTooManyRisky(assetsProj);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return logMessage;
        }

        /// <summary>
        /// For each integration, checks that external actions since one hour before now were
        /// executed; called at 14:30, it looks back to 13:30. Progress is logged at 1 and at every
        /// 400th.
        /// </summary>
        private void ExternalActions_VerifyExecuted(VNProject assetsProj)
        {
            try
            {
                int executedCount = 0;
                var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
                if (integrationIDs != null)
                {
                    foreach (var integrationID in integrationIDs)
                    {
                        var googleConn = GetGoogleConnector_OpenSession(integrationID);
                        if (googleConn != null)
                        {
                            var googleadmin = new GoogleAssetMaintenance(assetsProj, googleConn);                            
                            googleadmin.VerifExternalActionsExecuted(DateTime.Now.AddHours(-1));
                        }

                        executedCount++;
                        if (executedCount == 1 || executedCount % 400 == 0)
                        {
                            MqEventLog.LogInformation("GoogleAssetMaintenance has been executed on " + executedCount + " Google integrations out of a total of " + integrationIDs.Count());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        #endregion Execute
    }
}
