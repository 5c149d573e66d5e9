/*
 * Runs work against every Google integration configured in the session, one integration at a time.
 * Each method reads the integration IDs from the session. For each ID it builds a new
 * GSuiteClient, loads the import rule with that ID, and opens a non-interactive session with a
 * callback URL made from the session's public URL; only then does any sync, import, count or
 * lookup run. GetGoogleConnector_OpenSession wraps this with a one-minute wait and returns a
 * connector or null, while the sync and import methods open sessions themselves and wait up to
 * three hours. Most methods catch and log exceptions around their whole loop, so a failure ends
 * the run for integrations not yet reached.
 */
using GSuiteAPI;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using static MqCenCore.Asset;

namespace VNConfigUtils
{
    partial class GoogleConnectorManager
    {
        /// <summary>
        /// Keeps the session that every method uses for integration IDs, import rules, projects and
        /// the public URL.
        /// </summary>
        public GoogleConnectorManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Runs one GoogleConnector method on every configured integration, calling it by
        /// reflection. Only the MethodInfo is taken from the expression: any arguments written
        /// inside the lambda are ignored, and the parameters array is passed instead, so it must
        /// match the method's signature in count and type. For example, c =&gt; c.CountDevices()
        /// with no parameters invokes CountDevices on each connector. If the body is not a method
        /// call or the ID list is null, it returns without doing anything.
        /// </summary>
        public void ExecuteOnIntegrations(Expression<Action<GoogleConnector>> expression, params object[] parameters) 
        {
            int counter = 0;
            var ids = _session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (ids != null)
            {
                if (expression.Body is MethodCallExpression methodCallExpression)
                {
                    MethodInfo method = methodCallExpression.Method;

                    if (method != null)
                    {
                        MqEventLog.LogInformation("Preparing to execute the method " + method.Name + " on " + ids.Count() + " Google integrations. ", MqEventLog.EventLogLevel.Information, nameof(ExecuteOnIntegrations));

                        foreach (var id in ids)
                        {
                            // Each integration gets a fresh connector with its own session. A null
                            // connector, from a session that did not open within a minute, is
                            // skipped but still counted.
                            var connector = GetGoogleConnector_OpenSession(id);
                            if (connector != null)
                                method.Invoke(connector, parameters);

                            ++counter;
                            // Progress is logged after the first integration and after every
                            // 400th. With 1000 IDs that is at counts 1, 400 and 800; the final
                            // count is logged only when it is a multiple of 400.
                            if (counter == 1 || counter % 400 == 0)
                            {
                                MqEventLog.LogInformation("The method " + method.Name + " has been executed on " + counter + " Google integrations out of a total of " + ids.Count(), MqEventLog.EventLogLevel.Information, nameof(ExecuteOnIntegrations));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restricts a sync to one integration and passes null parameters, so the main overload
        /// creates default import parameters.
        /// </summary>
        public void Sync_NoWeb(int onlyForIntegrationID, params ImportRule.ImportEntityType[] syncEntities)
        {
            Sync_NoWeb(syncEntities, null, onlyForIntegrationID);
        }

        /// <summary>
        /// Syncs the given entity types for every integration, or only for onlyForIntegrationID
        /// when it is positive. Log fields and users are set up once, before any integration is
        /// touched. For AD, organisational units are synced before users. For Asset, devices are
        /// synced with the given parameters and the asset sync health is then checked. Any other
        /// entity type opens a session and logs completion without syncing.
        /// </summary>
        public void Sync_NoWeb(ImportRule.ImportEntityType[] syncEntities, 
            ImportProcessParameters parameters = null,
            int onlyForIntegrationID = 0)
        {
            try
            {
                VNProject configProject = _session.Projects.Get(VNProject.ProjTemplate.ZSysConfiguration);
                ConfigurationSetup conf = new ConfigurationSetup(configProject);
                conf.Setup_LogFields();

                UsersSetupData usersSetup = new UsersSetupData(_session.Projects.GetUsersProject());
                usersSetup.CreateUsers();

                Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");

                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    // When the caller passes null, one default parameters object is made on the
                    // first integration and reused for the rest.
                    if (parameters == null)
                        parameters = new ImportProcessParameters();

                    // Example: with onlyForIntegrationID 5 and IDs 3, 5 and 7, only 5 is synced;
                    // with 0, all three are.
                    if (onlyForIntegrationID <= 0 || onlyForIntegrationID == id)
                    {
                        foreach (ImportRule.ImportEntityType type in syncEntities)
                        {
                            // A new client, import rule and session are created for every entity
                            // type, so syncing both AD and Asset opens two sessions per
                            // integration.
                            GSuiteClient client = new GSuiteClient(_session);
                            var importRule = ImportRuleCollection.Get(id, _session);
                            if (importRule != null)
                            {
                                Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, callbackUrl);
                                // Waits up to 10,800,000 ms, which is three hours. On a timeout or
                                // a false result, this entity type is skipped without logging.
                                if (openSessionTask.Wait(10800000))
                                {
                                    if (openSessionTask.Result)
                                    {
                                        // The connector comes from the client whose session was
                                        // just opened, not from GetGoogleConnector_OpenSession, so
                                        // it is not bound by that method's one-minute wait.
                                        GoogleConnector connector = client.GetGoogleConnector_OpenSession(id);

                                        if (type == ImportRule.ImportEntityType.AD)
                                        {
                                            connector.SyncOUs();
                                            client.SyncUsers(importRule);
                                        }

                                        if (type == ImportRule.ImportEntityType.Asset)
                                        {
                                            connector.SyncDevices(parameters);
                                            GoogleConnector.CheckAssetSyncIsHealthy(_session);
                                        }

                                        MqEventLog.LogInformation("Sync finished:", MqEventLog.EventLogLevel.Verbose, nameof(Sync_NoWeb));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the whole run, so integrations and entity types not yet
                // reached are not synced.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// For each integration whose session opens, imports only devices that are new, with import
        /// continuation turned off.
        /// </summary>
        public void SyncNewDevices_NoWeb_v1()
        {
            try
            {
                Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(id, _session);
                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, callbackUrl);
                        if (openSessionTask.Wait(10800000))
                        {
                            if (openSessionTask.Result)
                            {
                                // The importer is built from the dispatcher session registered
                                // under the import rule's ID, which pairs it with the session just
                                // opened.
                                GoogleAssetImporter importer = new GoogleAssetImporter(
                                                    client.SessionDispatcher.Get(importRule.ID),
                                                    _session,
                                                    importRule);

                                ImportProcessParameters parameters = new ImportProcessParameters
                                {
                                    QueryNewEntitiesOnly = true,
                                    UseImportContinuation = false
                                };

                                importer.Import(parameters);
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
        /// Follows the same session steps as SyncNewDevices_NoWeb_v1, but calls AddIfMissing on the
        /// importer instead of running an import with parameters.
        /// </summary>
        public void SyncNewDevices_NoWeb_v2()
        {
            try
            {
                Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(id, _session);

                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, callbackUrl);
                        if (openSessionTask.Wait(10800000))
                        {
                            if (openSessionTask.Result)
                            {
                                GoogleAssetImporter adder = new GoogleAssetImporter(
                                                        client.SessionDispatcher.Get(importRule.ID),
                                                        _session,
                                                        importRule);
                                adder.AddIfMissing(false);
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
        /// Re-imports four asset fields for the given serial numbers: allocated person, location,
        /// asset tag and notes. A field is written only where the database value is empty. Each
        /// non-blank serial, trimmed, drives a full asset Sync_NoWeb over all integrations, so
        /// log-field setup, user setup and session opening repeat for every serial.
        /// </summary>
        public void ImportCustomFieldsOnly(string[] serialNumbersToUpdate)
        {
            try
            {
                ImportProcessParameters parameters = new ImportProcessParameters();
                parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Allocated_To_Person.ID,
                                Asset.DtsFields.Location.ID,
                                Asset.DtsFields.AssetTag.ID,
                                Asset.DtsFields.Notes.ID };
                // Uses the earliest possible import timestamp together with incremental
                // single-item import.
                parameters.ImportFromTS = DateTime.MinValue;
                parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.ImportItemIncrementally;
                parameters.OnlySaveFieldsIfEmptyInTheDB = true;

                int counter = 0;
                foreach (string sn in serialNumbersToUpdate)
                {
                    if (!string.IsNullOrEmpty(sn.Trim()))
                    {
                        // The same parameters object is updated in place for each serial, so each
                        // Sync_NoWeb call sees only the current serial.
                        parameters.ImportItemOnly = sn.Trim();
                        Sync_NoWeb(new ImportRule.ImportEntityType[1] { ImportRule.ImportEntityType.Asset }, parameters);
                        counter++;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Works like ImportCustomFieldsOnly, but for the notes field only and without the
        /// empty-field restriction. Each serial is passed exactly as given, with no trimming or
        /// blank check.
        /// </summary>
        public void ImportNotesOnly(string[] serialNumbersToUpdate)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();
            parameters.OnlyImportTheseFields = new int[] { Asset.DtsFields.Notes.ID };
            parameters.ImportFromTS = DateTime.MinValue;
            parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.ImportItemIncrementally;

            foreach (string sn in serialNumbersToUpdate)
            {
                parameters.ImportItemOnly = sn;
                Sync_NoWeb(new ImportRule.ImportEntityType[1] { ImportRule.ImportEntityType.Asset }, parameters);
            }
        }

        public void Sync_SuspendUser(int userID)
        {
            try
            {
                UserAccount user = _session.UserAccounts.Get(userID);
                if (user != null)
                {
                    Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");

                    VNProject proj = _session.Projects.Get(VNProject.ProjTemplate.Integration_AssetSchema);

                    foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                    {
                        var importRule = ImportRuleCollection.Get(id, _session);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Calls CountDevices on each integration's connector, skipping integrations whose session
        /// did not open within a minute.
        /// </summary>
        public void CountDevicesInOUsToImport()
        {
            try
            {
                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GoogleConnector connector = GetGoogleConnector_OpenSession(id);
                    if (connector != null)
                    {
                        connector.CountDevices();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        
        /// <summary>
        /// Opens a session per integration with the three-hour wait, then passes that integration's
        /// dispatcher session and import rule to GoogleGroup.LogAllGroups.
        /// </summary>
        public void LogAllGroups()
        {
            try
            {
                Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GSuiteClient client = new GSuiteClient(_session);
                    var importRule = ImportRuleCollection.Get(id, _session);
                    if (importRule != null)
                    {
                        Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, callbackUrl);
                        if (openSessionTask.Wait(10800000))
                        {
                            if (openSessionTask.Result)
                            {
                                GoogleGroup.LogAllGroups(client.SessionDispatcher.Get(id), importRule);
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
        /// Looks up a device by serial number across the integrations in order and stops at the
        /// first one that returns it. On success it returns true with device set. If no integration
        /// finds the device, or an exception is logged, it returns false and device stays null.
        /// Example: with IDs 3 and 7 and the device only in 7, integration 3 returns null,
        /// integration 7 returns the device, and the result is true.
        /// </summary>
        public bool GetAssetDetailsFromGoogle(string sn, out ChromeOsDevice device)
        {
            var result = false;
            device = null;
            try
            {
                foreach (var id in _session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    GoogleConnector connector = GetGoogleConnector_OpenSession(id);
                    if (connector != null)
                    {
                        device = connector.GetDeviceDetailsFromGoogle(sn);
                        if (device != null)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Opens a non-interactive session for one integration and wraps it in a GoogleConnector.
        /// The wait here is 60,000 ms, one minute, far shorter than in the sync methods. Returns
        /// null when the session does not open in time, reports false, or any step throws; the
        /// exception is logged, and callers check for null.
        /// </summary>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector connector = null;
            try
            {
                Uri callbackUrl = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                GSuiteClient client = new GSuiteClient(_session);
                var importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<bool> openSessionTask = client.SessionDispatcher.OpenSessionNonInteractive(importRule, client, callbackUrl);
                if (openSessionTask.Wait(60000))
                {
                    if (openSessionTask.Result)
                    {
                        connector = new GoogleConnector(importRule, client.SessionDispatcher.Get(integrationID));
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return connector;
        }

        /// <summary>
        /// Runs each connector's pending actions across all integrations, with the same progress
        /// logging at the first and every 400th integration as ExecuteOnIntegrations. A session
        /// that fails to open gives a null connector and is skipped. An exception from the actions
        /// themselves ends the loop.
        /// </summary>
        public void ExecutePendingActions()
        {
            try
            {
                int counter = 0;
                var ids = _session.ConfigurationItems.GetGoogleIntegrationIDs();
                if (ids != null)
                {
                    foreach (var id in ids)
                    {
                        var connector = GetGoogleConnector_OpenSession(id);
                        if (connector != null)
                            connector.ActionExecuter.ExecutePendingActions();

                        ++counter;
                        if (counter == 1 || counter % 400 == 0)
                        {
                            MqEventLog.LogInformation("ExecutePendingActions has been executed on " + counter 
                                    + " Google integrations out of a total of " + ids.Count(), 
                                MqEventLog.EventLogLevel.Information, nameof(ExecutePendingActions));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
