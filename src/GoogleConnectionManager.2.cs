/*
 * Runs Google directory sync and maintenance jobs across every Google integration that the
 * session's configuration items list, without a web request. Nearly every job has the same shape:
 * read the integration IDs, open a non-interactive Google session for each, then call one
 * GoogleConnector or importer operation on it. GetGoogleConnector_OpenSession is the shared helper
 * that opens a session and returns null on failure, so callers skip integrations that cannot
 * connect. Most public methods catch and log their own exceptions. ExecuteOnIntegrations,
 * ExecuteOnIntegrationsFunction and ExecuteHealthChecks do not, so their failures reach the
 * caller. The constructor must run first, because it sets _session and adds two timestamp fields
 * to the device project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Google.Apis.Admin.Directory.directory_v1.Data;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using MqWPFCloudCenv1;
using RecordImporter;

namespace VNConfigUtils
{
    partial class GoogleConnectionManager
    {
        public GoogleConnectionManager(MqCensusSessionCore session)
        {
            // Every method below reads _session, so it has to be set before the device project is
            // looked up.
            _session = session;
            VNProject deviceProject = _session.Projects.Get(VNProject.ProjTemplate.VZConnGoogleDevice);
            // The two timestamp fields are added through the manager first, and the device project
            // is reloaded after the adds, so this order has to stay.
            DtsFieldsMgr integDevFields = new DtsFieldsMgr(session, deviceProject);

            integDevFields.Add(ConfigurationItem.DtsFields.LastNewTS);
            integDevFields.Add(ConfigurationItem.DtsFields.LastDeprovisionedTS);
            deviceProject.Reload();
        }

        /// <summary>
        /// Executes a callback function on all Google Integrations in VZ Connector.
        /// Useful to call custom functions that are not in the default RecordImporter library. 
        /// </summary>
        /// <param name="expression">The method call to be executed on each integration.</param>
        /// <param name="parameters">The arguments passed to the method.</param>
        public void ExecuteOnIntegrations(System.Linq.Expressions.Expression<Action<GoogleConnector>> expression, params object[] parameters)
        {
            // Counts the integrations visited, whether or not a connector opened, and drives the
            // progress log below.
            int i = 0;
            var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationIDs != null)
            {
                // Only the shape of the lambda is used. Its body must be a direct method call such
                // as x => x.Foo(a). Any other body leaves this cast null, and the method returns
                // without logging or doing anything.
                var methodCallExpression = expression.Body as System.Linq.Expressions.MethodCallExpression;
                if (methodCallExpression != null)
                {
                    // The arguments written inside the lambda are discarded. Only this MethodInfo
                    // is kept and invoked with the separate parameters array, so that array must
                    // match the method's parameter list in count and type.
                    System.Reflection.MethodInfo actionMethod = methodCallExpression.Method;

                    if (actionMethod != null)
                    {
                        MqEventLog.LogInformation($"Preparing to execute the method {actionMethod.Name} on {integrationIDs.Count()} Google integrations. ");
                        foreach (int integrationID in integrationIDs)
                        {
                            // Each integration gets a freshly opened session, and the wait is up
                            // to one minute. A null result means that integration is skipped, but
                            // it still counts toward i.
                            GoogleConnector googleConnector = GetGoogleConnector_OpenSession(integrationID);

                            if (googleConnector != null)
                            {
                                // Nothing here catches errors, so an exception from the invoked
                                // method ends the loop for the remaining integrations and reaches
                                // the caller.
                                actionMethod.Invoke(googleConnector, parameters);
                            }
                            i++;
                            // Logs after the first integration and then after every 400th, for
                            // example at 1, 400 and 800. Count() walks the ID sequence again each
                            // time it logs.
                            if (i == 1 || (i % 400) == 0)
                            {
                                MqEventLog.LogInformation($"The method {actionMethod.Name} has been executed on {i} Google integrations out of a total of {integrationIDs.Count()}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes a callback function on all Google Integrations in VZ Connector.
        /// Useful to call custom functions that are not in the default RecordImporter library. 
        /// </summary>
        /// <param name="callBack">The function to be executed. If your have function with input variable, 
        /// use the alternative ExecuteOnIntegrations method</param>
        public void ExecuteOnIntegrationsFunction(Action<GoogleConnector> callBack)
        {
            // Same loop and progress logging as ExecuteOnIntegrations. The delegate is called
            // directly with the opened connector, so no argument array has to match.
            int i = 0;
            var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationIDs != null)
            {
                MqEventLog.LogInformation($"Preparing to execute the method {callBack.Method.Name} on {integrationIDs.Count()} Google integrations. ");
                foreach (int integrationID in integrationIDs)
                {
                    GoogleConnector googleConnector = GetGoogleConnector_OpenSession(integrationID);

                    if (googleConnector != null)
                    {
                        callBack(googleConnector);
                    }
                    i++;
                    if (i == 1 || (i % 400) == 0 )
                    {
                        MqEventLog.LogInformation($"The method {callBack.Method.Name} has been executed on {i} Google integrations out of a total of {integrationIDs.Count()}");
                    }
                }
            }
        }


        /// <summary>
        /// Convenience overload that targets one integration with default import parameters.
        /// Passing 0 or a negative ID syncs all integrations.
        /// </summary>
        public void Sync_NoWeb(int onlyForIntegrationID, params ImportRule.ImportEntityType[] syncEntities)
        {
            Sync_NoWeb(syncEntities, null, onlyForIntegrationID);
        }
        /// <summary>
        /// Runs a full non-web sync. It first prepares the log fields and users, then, for each
        /// selected integration and each requested entity type, opens a session and runs the user
        /// or asset sync steps. One try block covers everything, so an exception stops the sync for
        /// every integration that has not been processed yet.
        /// </summary>
        public void Sync_NoWeb(ImportRule.ImportEntityType[] syncEntityTypes, ImportProcessParameters parameters = null, int onlyForIntegrationID = 0)
        {
            try
            {
                // These two setup steps run once before any integration is touched, on every call,
                // including each call that ImportNotesOnly makes.
                new ConfigurationSetup(_session.Projects.Get(VNProject.ProjTemplate.VZConnGoogleDevice)).Setup_LogFields();
                new UsersSetupData(_session.Projects.GetUsersProject()).CreateUsers();

                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");


                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    // A null parameters object is replaced on the first pass, and that same
                    // instance is then reused for every later integration.
                    if (parameters == null)
                    {
                        parameters = new ImportProcessParameters();
                    }

                    if (onlyForIntegrationID <= 0 || onlyForIntegrationID == integrationID)
                    {
                        foreach (ImportRule.ImportEntityType syncEntity in syncEntityTypes)
                        {
                            // A new client is created and the session is reopened for every entity
                            // type, so asking for Users and Assets opens two sessions per
                            // integration.
                            GSuiteClient client = new GSuiteClient(_session);
                            ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                            if (importRule != null)
                            {
                                Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, redirectURI);

                                // The wait is 10,800,000 ms, which is three hours. A timeout or a
                                // false result silently skips this entity type for this
                                // integration.
                                if (openSessionTask.Wait(10800000) && openSessionTask.Result)
                                {
                                    GoogleConnector googleConnector = client.GetGoogleConnector_OpenSession(integrationID);
                                    // The user sync order is: sync OUs, import users, reconcile
                                    // users against the OUs and their children, then update groups
                                    // from the rule.
                                    if (syncEntity == ImportRule.ImportEntityType.Users)
                                    {
                                        googleConnector.SyncOUs(false);
                                        client.SyncUsers(importRule);
                                        googleConnector.ReconcileUsersFromOUsAndChildren();
                                        new UserImportRule(_session, importRule).UpdateGroups(importRule);
                                    }
                                    // Syncs devices with the given parameters, then runs the
                                    // not-synced check and the asset health check. The health
                                    // check's returned message is not kept here.
                                    if (syncEntity == ImportRule.ImportEntityType.Assets)
                                    {
                                        googleConnector.SyncDevices(parameters);
                                        googleConnector.VerifyIfNotSyncedAssetsExistInGoogle();
                                        GoogleConnector.CheckAssetSyncIsHealthy(_session);
                                    }
                                    MqEventLog.LogInformation("Sync finished:", MqEventLog.EventLogLevel.Always);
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
        /// For each integration, imports only newly seen devices through GoogleAssetImporter, with
        /// import continuation turned off. It waits up to three hours for each session.
        /// </summary>
        public void SyncNewDevices_NoWeb_v1()
        {
            try
            {
                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");


                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, redirectURI);

                        if (openSessionTask.Wait(10800000) && openSessionTask.Result)
                        {
                            GoogleAssetImporter assetImporter = new GoogleAssetImporter(client.SessionDispatcher.Get(importRule.ID), _session, importRule);
                            ImportProcessParameters parameters = new ImportProcessParameters() { QueryNewEntitiesOnly = true, UseImportContinuation = false};
                            assetImporter.Import(parameters);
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
        /// Adds devices that are missing for each integration through ReconcileAndAddIfMissing.
        /// Reconciling existing assets, linking to Google and detail reporting are all turned off.
        /// </summary>
        public void SyncNewDevices_NoWeb_v2()
        {
            try
            {
                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");


                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, redirectURI);

                        if (openSessionTask.Wait(10800000) && openSessionTask.Result)
                        {
                            GoogleAssetImporter assetImporter = new GoogleAssetImporter(client.SessionDispatcher.Get(importRule.ID), _session, importRule);
                            GoogleAssetImporter.ReconciliationParams parameters = new GoogleAssetImporter.ReconciliationParams();
                            parameters.ReconcileExistingAssets = false;
                            parameters.LinkAssetWithGoogle = false;
                            parameters.ReportDetails = false;
                            assetImporter.ReconcileAndAddIfMissing(parameters);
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
        /// Re-imports four fields (allocated person, location, asset tag and notes) for the given
        /// assets from every integration. It only updates existing items, with no lower time bound.
        /// </summary>
        public void ImportCustomFieldsOnly(List<Asset> assetsToUpdate, bool onlySaveFieldsIfEmptyInTheDB)
        {
            try
            {
                // Copies the assets into a List<AssetBase>. That list object is passed through the
                // reflection-invoked argument array, so its runtime type must fit SyncDevices'
                // parameter.
                List<AssetBase> assetsBaseToUpdate = new List<AssetBase>();
                foreach (var asset in assetsToUpdate)
                {
                    assetsBaseToUpdate.Add(asset);
                }

                ImportProcessParameters parameters = new ImportProcessParameters();
                parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Location.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Notes.ID };
                parameters.ImportFromTS = DateTime.MinValue;
                parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.UpdateExistingItems;
                parameters.OnlySaveFieldsIfEmptyInTheDB = onlySaveFieldsIfEmptyInTheDB;

                // The lambda only names SyncDevices. The real arguments are the two trailing
                // values, in the same order as the method's parameters.
                ExecuteOnIntegrations(x => x.SyncDevices(assetsBaseToUpdate, parameters), assetsBaseToUpdate, parameters);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Re-imports only the Notes field for each serial number, one full asset sync per serial.
        /// </summary>
        public void ImportNotesOnly(string[] serialNumbersToUpdate)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();
            parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Notes.ID };
            parameters.ImportFromTS = DateTime.MinValue;
            parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.UpdateExistingItems;
            
            // A null array throws here, outside any catch. Each serial triggers Sync_NoWeb over
            // all integrations, including its user and log-field setup, so N serials cost N
            // complete passes.
            foreach(var sn in serialNumbersToUpdate)
            {
                // The shared parameters object is overwritten on each pass, so only the current
                // serial is imported.
                parameters.ImportItemOnly = sn;
                Sync_NoWeb(new ImportRule.ImportEntityType[] { ImportRule.ImportEntityType.Assets },parameters);
            }
        }

        public void Sync_SuspendUser(int userID)
        {
            try
            {
                var userRec = _session.UserAccounts.Get(userID);
                if (userRec != null)
                {
                    Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");
                    var prj = _session.Projects.Get(VNProject.ProjTemplate.VZConnGoogleUser);

                    foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                    {
                        var importRule = ImportRuleCollection.Get(integrationID, _session);                        
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Calls CountDevices on each integration that opens a connector. Integrations that fail to
        /// connect are skipped, because the helper returns null rather than throwing.
        /// </summary>
        public void CountDevicesInOUsToImport()
        {
            try
            {
                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var googleConnector = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConnector != null)
                    {
                        googleConnector.CountDevices();
                    }

                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Opens each integration's session with the three-hour wait and logs all of its Google
        /// groups. Integrations without an import rule, or whose session does not open, are
        /// skipped.
        /// </summary>
        public void LogAllGroups()
        {
            try
            {
                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");


                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(integrationID, _session);

                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, redirectURI);
                        if (openSessionTask.Wait(10800000) && openSessionTask.Result)
                        {
                            GoogleGroup.LogAllGroups(client.SessionDispatcher.Get(integrationID), importRule);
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
        /// Looks the serial number up in each integration in turn and stops at the first one that
        /// returns a device. It returns false with device null when no integration has it, or when
        /// an error occurs before a match.
        /// </summary>
        public bool GetAssetDetailsFromGoogle(string sn, out ChromeOsDevice device)
        {
            bool deviceFoundInGoogle = false;
            device = null;
            try
            {
                        foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                        {
                            var googleConnector = GetGoogleConnector_OpenSession(integrationID);
                            if (googleConnector != null)
                            {
                                bool skip;
                                device = googleConnector.GetDeviceDetailsFromGoogle(sn, out skip);
                                // Because the loop breaks on the first non-null device, a serial
                                // present in several integrations resolves to the first one in ID
                                // order.
                                if (device != null)
                                {
                                    deviceFoundInGoogle = true;
                                    break;
                                }
                            }
                        }
                
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return deviceFoundInGoogle;
        }

        /// <summary>
        /// Syncs every asset record whose Source_Type equals the literal 42 and whose UpdatedDate
        /// is on or after updatedSince. Each record is synced through the integration stored in
        /// that asset.
        /// </summary>
        public void SyncAssetsUpdatedSince(DateTime updatedSince)
        {
            try
            {
                var prj = _session.OpenProject((int)VNProject.ProjTemplate.Assets, true);
                ConditionExpressionCollection filters = new ConditionExpressionCollection();
                filters.AndEquals(prj.Fields.GetField(Asset.DtsFields.Source_Type), 42);
                filters.AndGTE(prj.Fields.GetField(Asset.DtsFields.UpdatedDate), updatedSince);
                // The matching IDs are fetched once. Count() on this sequence is re-evaluated for
                // every log line below.
                var docIDs = prj.Records.GetIDs(filters, 0);
                int count = 0;
                foreach (int docID in docIDs)
                {
                    var asset = new Asset(prj, docID);
                    var intID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    // A session is opened for each asset rather than each integration, so 100
                    // assets from one integration open 100 sessions.
                    var googleConnector = GetGoogleConnector_OpenSession(intID);
                    // count rises even when no connector opens, so the "n of total" log reflects
                    // position in the list, not successful syncs.
                    count++;
                    if (googleConnector != null)
                    {
                        googleConnector.SyncDevice(asset);
                        MqEventLog.LogInformation($"Sync'ing asset {docID}. {count} of a total of {docIDs.Count()}");
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Shared helper that almost every method here uses. It opens the device project, builds a
        /// new GSuiteClient, loads the integration's import rule, and waits up to 60,000 ms (one
        /// minute) for the non-interactive session. It returns a connector bound to that session,
        /// or null on timeout, a false result or any exception, which is logged.
        /// </summary>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector googleConnector = null;
            try
            {                
                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");
                // The returned project is not kept. The call is made only for its effect of
                // opening the device project in the session before the client is created.
                _session.OpenProject((int)VNProject.ProjTemplate.VZConnGoogleDevice, true);
                GSuiteClient client = new GSuiteClient(_session);
                ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, redirectURI);

                if (openSessionTask.Wait(60000) && openSessionTask.Result)
                {
                    googleConnector = new GoogleConnector(importRule, client.SessionDispatcher.Get(integrationID));
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return googleConnector;
        }

        /// <summary>
        /// Runs the pending action queue of each integration's connector, with the same
        /// first-then-every-400th progress logging as ExecuteOnIntegrations.
        /// </summary>
        public void ExecutePendingActions()
        {
            try
            {
                int i = 0;
                var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
                if (integrationIDs != null)
                {
                    foreach (int integrationID in integrationIDs)
                    {
                        var googleConnector = GetGoogleConnector_OpenSession(integrationID);
                        if (googleConnector != null)
                        {
                            googleConnector.ActionExecuter.ExecutePendingActions();
                        }
                        i++;
                        if (i == 1 || (i % 400) == 0)
                        {
                            MqEventLog.LogInformation($"ExecutePendingActions has been executed on {i} Google integrations out of a total of {integrationIDs.Count()}");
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
        /// Calls SyncOUs(true) on each reachable integration. Sync_NoWeb passes false to the same
        /// method.
        /// </summary>
        public void LogAllOUs()
        {
            try
            {
                Uri redirectURI = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");


                foreach (int integrationID in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var googleConnector = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConnector != null)
                    {
                        if (googleConnector != null)
                        {
                            googleConnector.SyncOUs(true);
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
        /// Runs the pending actions for one asset through the integration recorded on that asset.
        /// An unknown asset ID or an integration source of 0 or below does nothing beyond a logged
        /// exception, if one is thrown.
        /// </summary>
        public void ExecutePendingActionsForAsset(int assetID)
        {
            try
            {
                var asset = _session.AssetCollection.GetAsset(assetID);
                var integID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                if (integID > 0)
                {
                    var googleConnector = GetGoogleConnector_OpenSession(integID);
                    if (googleConnector != null)
                    {
                        googleConnector.ActionExecuter.ExecutePendingActionsForAsset(asset);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Pushes one asset's record to Google through the integration recorded on it, found by
        /// serial number using the literal 314 as the lookup argument.
        /// </summary>
        public void UpdateDeviceInGoogle(string serialNumber)
        {
            try
            {
                var asset = _session.AssetCollection.FindFirstWithSerialNumber(serialNumber, 314);
                int integID = 0;
                if (asset != null)
                {
                    integID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                }
                
                // integID stays 0 when no asset matches. The same "Invalid serial number" error is
                // logged both for an unknown serial and for an asset whose integration source is
                // not positive.
                if (integID > 0)
                {
                    var googleConnector = GetGoogleConnector_OpenSession(integID);
                    if (googleConnector != null)
                    {
                        googleConnector.UpdateDeviceInGoogle(asset.DtsRecAsset, false, true);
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
        /// Syncs every asset record carrying this serial number, each through its own recorded
        /// integration, so duplicates across integrations are all synced.
        /// </summary>
        public void SyncAsset(string sn)
        {
            try
            {
                var prj = _session.OpenProject((int)VNProject.ProjTemplate.Assets, true);
                var assetDocIDs = prj.Records.GetIDs(Asset.DtsFields.SerialNumber, sn);
                int count = 0;
                foreach (int docID in assetDocIDs)
                {
                    var asset = new Asset(prj, docID);
                    var intID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    var googleConnector = GetGoogleConnector_OpenSession(intID);
                    count++;
                    if (googleConnector != null)
                    {
                        googleConnector.SyncDevice(asset);
                        MqEventLog.LogInformation($"Sync'ing asset {docID}. {count} of a total of {assetDocIDs.Count()}");
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Runs three checks in order and returns the message from the last one. First it verifies
        /// external actions for each integration over the last hour. Then it runs the not-synced
        /// check on each integration through ExecuteOnIntegrations. Finally it runs the asset sync
        /// health check. There is no catch, so exceptions reach the caller.
        /// </summary>
        public string ExecuteHealthChecks()
        {

            var prj = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            int i = 0;
            var integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationIDs != null)
            {
                foreach (int integrationID in integrationIDs)
                {
                    var googleConnector = GetGoogleConnector_OpenSession(integrationID);
                    if (googleConnector != null)
                    {
                        var maintenance = new GoogleAssetMaintenance(prj, googleConnector);
                        // The window starts one hour before the current local time, for example at
                        // 13:00 when run at 14:00.
                        maintenance.VerifExternalActionsExecuted(DateTime.Now.AddHours(-1));
                    }
                    i++;
                    if (i == 1 || (i % 400) == 0)
                    {
                        MqEventLog.LogInformation($"GoogleAssetMaintenance has been executed on {i} Google integrations out of a total of {integrationIDs.Count()}");
                    }
                }
            }

            // VerifyIfNotSyncedAssetsExistInGoogle is called with no arguments, so the empty
            // params array matches. This reopens a session for every integration a second time.
            this.ExecuteOnIntegrations(x => x.VerifyIfNotSyncedAssetsExistInGoogle());

            var msg = GoogleConnector.CheckAssetSyncIsHealthy(this._session);
            return msg;
        }
    }
}
