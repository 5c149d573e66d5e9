// Stand-in for the product framework's Google importers and connectors (RecordImporter, GSuiteAPI), its Google setups, and Google's ChromeOsDevice.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Admin.Directory.directory_v1.Data;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>Carries out the assets' pending actions (ToDoActions) on the directory's devices.</summary>
    public class GoogleActionExecuter
    {
        /// <summary>More pending risky actions than this draw a warning.</summary>
        internal const int RiskyLimit = 10;

        readonly GoogleConnector _connector;
        internal GoogleActionExecuter(GoogleConnector connector) { _connector = connector; }

        /// <summary>The device status an action leaves: Suspend disables, Reset re-enables, UnEnroll deprovisions; null for no action.</summary>
        internal static string StatusAfter(int action) =>
            action == (int)GmailAssetActionTypes.Suspend ? "DISABLED" : action == (int)GmailAssetActionTypes.Reset ? "ACTIVE"
            : action == (int)GmailAssetActionTypes.UnEnroll ? "DEPROVISIONED" : null;

        /// <summary>There is no web here to trigger the execution: the switch is only logged.</summary>
        public static void DisableExecutePendingActionsFromWeb() =>
            MqEventLog.LogInformation("Executing pending Google actions from the web is switched off.");

        /// <summary>Logs how many assets wait for a risky action (Reset or UnEnroll), as a warning above RiskyLimit.</summary>
        public static void WarnIfTooManyRisky(VNProject project)
        {
            int count = new[] { GmailAssetActionTypes.Reset, GmailAssetActionTypes.UnEnroll }
                .Sum(a => project.Records.GetIDs(Asset.DtsFields.ToDoActions, ((int)a).ToString()).Length);
            string message = count + " assets wait for a risky Google action (reset or unenroll).";
            if (count > RiskyLimit)
                MqEventLog.LogWarning("Too many risky actions: " + message);
            else
                MqEventLog.LogInformation(message);
        }

        public void ExecutePendingActions()
        {
            foreach (var asset in _connector.Assets().Where(a => a.DtsRecAsset.GetFieldValueL(Asset.DtsFields.ToDoActions) != 0))
                ExecutePendingActionsForAsset(asset);
        }

        /// <summary>Sets the status of the asset's device to what its pending action leaves, then clears the action and records the status.</summary>
        public void ExecutePendingActionsForAsset(Asset asset)
        {
            int action = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.ToDoActions);
            string status = StatusAfter(action);
            if (status == null || _connector.Device(asset.SerialNumber) == null)
            {
                _connector.Log("Asset " + asset.ID + ": no pending action or no Google device " + asset.SerialNumber + ".", MqEventLog.EventLogLevel.Warning);
                return;
            }
            _connector.GSession.Write(GoogleDirectory.Devices, asset.SerialNumber, "Status", status);
            string comment = "Google action " + (GmailAssetActionTypes)action + " executed";
            var values = asset.DtsRecAsset.FieldValuesToSave();
            values.Add(Asset.DtsFields.ToDoActions, "", comment);
            values.Add(Asset.DtsFields.Google_Status, status, comment);
            asset.DtsRecAsset.Update(values);
            _connector.Log(comment + " on device " + asset.SerialNumber + " (asset " + asset.ID + "): " + status + ".");
        }
    }

    public class GoogleAssetImporter
    {
        public class ReconciliationParams
        {
            public bool LinkAssetWithGoogle { get; set; }
            public bool ReconcileExistingAssets { get; set; }
            public bool ReportDetails { get; set; }
        }

        readonly GoogleConnector _connector;

        public GoogleAssetImporter(GSuiteSession gSession, MqCensusSessionCore session, ImportRule rule) { _connector = new GoogleConnector(rule, gSession); }

        public void Import(ImportProcessParameters parameters) => _connector.SyncDevices(parameters);

        /// <summary>
        /// Adds the devices that have no asset, and with ReconcileExistingAssets updates the others; with LinkAssetWithGoogle
        /// the existing assets join the integration, with ReportDetails each existing asset is logged.
        /// </summary>
        public void ReconcileAndAddIfMissing(ReconciliationParams parameters)
        {
            _connector.SyncDevices(new ImportProcessParameters { QueryNewEntitiesOnly = !parameters.ReconcileExistingAssets });
            if (!parameters.LinkAssetWithGoogle && !parameters.ReportDetails)
                return;
            foreach (var asset in _connector.AssetsOfDevices())
            {
                if (parameters.LinkAssetWithGoogle)
                    _connector.Link(asset.DtsRecAsset.FieldValuesToSave(), asset.DtsRecAsset);
                if (parameters.ReportDetails)
                    _connector.Log("Google device " + asset.SerialNumber + " has asset " + asset.ID + ".");
            }
        }
    }

    /// <summary>Checks the assets project against the directory of one integration.</summary>
    public class GoogleAssetMaintenance
    {
        readonly VNProject _project;
        readonly GoogleConnector _connector;

        public GoogleAssetMaintenance(VNProject project, GoogleConnector connector)
        {
            _project = project;
            _connector = connector;
        }

        /// <summary>For each action of the integration's assets cleared since the date, logs whether the device has the status the action leaves.</summary>
        public void VerifExternalActionsExecuted(DateTime since)
        {
            var executed = DtsRecHistoryChange.Select(_project, "nModifiedDtsFieldID = @p0 AND dDate >= @p1 AND tCurrentValue = ''", Asset.DtsFields.ToDoActions.ID, since);
            foreach (var change in executed)
            {
                var asset = new Asset(_project, change.DtsRecordID);
                if (asset.IntegrationSource != _connector.Rule.ID)
                    continue;
                string expected = GoogleActionExecuter.StatusAfter(MqCenUtils.IfNullL(change.PreviousValue));
                var device = _connector.Device(asset.SerialNumber);
                string status = device == null ? "missing" : MqCenUtils.IfNull(device["Status"]);
                if (status == expected)
                    _connector.Log("Verified the action on asset " + asset.ID + ": device " + asset.SerialNumber + " is " + status + ".");
                else
                    _connector.Log("The action on asset " + asset.ID + " was not carried out: device " + asset.SerialNumber + " is " + status + ", not " + expected + ".", MqEventLog.EventLogLevel.Warning);
            }
        }
    }

    /// <summary>Syncs the assets project with the devices and org units of one integration's directory.</summary>
    public class GoogleConnector
    {
        static readonly Tuple<DeclaredDtsField, string> OrgUnit = Tuple.Create(Asset.DtsFields.Organizational_Unit, "OrgUnitPath");

        /// <summary>The asset fields written from the device's annotated values, and back.</summary>
        static readonly Tuple<DeclaredDtsField, string>[] Annotated =
        {
            Tuple.Create(Asset.DtsFields.Allocated_To_Person, "AnnotatedUser"), Tuple.Create(Asset.DtsFields.AssetTag, "AnnotatedAssetId"),
            Tuple.Create(Asset.DtsFields.Location, "AnnotatedLocation"), Tuple.Create(Asset.DtsFields.Notes, "Notes")
        };

        /// <summary>Each asset field a device's column is imported to.</summary>
        static readonly Tuple<DeclaredDtsField, string>[] Mapping = new[]
        {
            Tuple.Create(Asset.DtsFields.SerialNumber, "SerialNumber"), Tuple.Create(Asset.DtsFields.Google_Status, "Status"), OrgUnit
        }.Concat(Annotated).ToArray();

        public GoogleConnector(ImportRule rule, GSuiteSession session)
        {
            Rule = rule;
            GSession = session;
        }

        internal ImportRule Rule { get; }
        internal GSuiteSession GSession { get; }
        VNProject AssetsProject => GSession.Session.Projects.Get(VNProject.ProjTemplate.Asset);
        string Comment => "Imported from Google (integration " + Rule.ID + ")";

        public GoogleActionExecuter ActionExecuter => new GoogleActionExecuter(this);

        internal void Log(string message, MqEventLog.EventLogLevel level = MqEventLog.EventLogLevel.Information) => Rule.Logger.LogInformation(message, level);

        internal DataRow Device(string serialNumber) => GSession.Rows(GoogleDirectory.Devices, serialNumber).FirstOrDefault();

        /// <summary>The assets of this integration.</summary>
        internal IEnumerable<Asset> Assets() =>
            AssetsProject.Records.GetIDs(Asset.DtsFields.IntegrationSource, Rule.ID.ToString()).Select(id => new Asset(AssetsProject, id));

        /// <summary>The first asset of each device's serial number, where there is one.</summary>
        internal IEnumerable<Asset> AssetsOfDevices() =>
            GSession.Rows(GoogleDirectory.Devices).Select(d => AssetsProject.Records.GetIDs(Asset.DtsFields.SerialNumber, MqCenUtils.IfNull(d["SerialNumber"])).FirstOrDefault())
                .Where(id => id != 0).Select(id => new Asset(AssetsProject, id));

        /// <summary>Adds the values that make the record an asset of this integration, and writes them.</summary>
        internal void Link(FieldValueCollection values, DtsRecord record)
        {
            values.Add(Asset.DtsFields.IntegrationSource, Rule.ID, Comment);
            values.Add(Asset.DtsFields.Source_Type, AssetBase.SourceType.GoogleChromeOsDevice, Comment);
            record.Update(values);
        }

        /// <summary>A text with, for each Google integration, its devices, its assets, those not found in Google and those with a pending action.</summary>
        public static string CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            var project = session.Projects.Get(VNProject.ProjTemplate.Asset);
            string text = "";
            foreach (int id in session.ConfigurationItems.GetGoogleIntegrationIDs())
            {
                var assets = project.Records.GetIDs(Asset.DtsFields.IntegrationSource, id.ToString()).Select(a => new DtsRecord(project, a)).ToList();
                text += "Integration " + id + ": " + GoogleDirectory.Rows(session, id, GoogleDirectory.Devices).Length + " devices in Google, "
                    + assets.Count + " assets, " + assets.Count(a => a.GetFieldValueL(Asset.DtsFields.To_Be_Deleted) == 1) + " not found in Google, "
                    + assets.Count(a => a.GetFieldValueL(Asset.DtsFields.ToDoActions) != 0) + " with a pending action. ";
            }
            MqEventLog.LogInformation("Google asset sync health: " + text);
            return text;
        }

        /// <summary>Logs the number of devices in each org unit.</summary>
        public void CountDevices()
        {
            var devices = GSession.Rows(GoogleDirectory.Devices);
            foreach (var ou in devices.GroupBy(d => MqCenUtils.IfNull(d["OrgUnitPath"])).OrderBy(g => g.Key))
                Log("OU " + ou.Key + ": " + ou.Count() + " devices");
            Log(devices.Length + " devices in all");
        }

        /// <summary>The device with that serial number, or null; error is set when the directory could not be asked.</summary>
        public ChromeOsDevice GetDeviceDetailsFromGoogle(string serialNumber, out bool error)
        {
            error = false;
            var device = Device(serialNumber);
            return device == null ? null : new ChromeOsDevice(device);
        }

        public void Import_CustomFields_RegardlessOfSyncCustomFieldsSetting(VNProject project, bool onlySaveFieldsIfEmptyInTheDB, params int[] onlyImportTheseFields)
        {
            var parameters = new ImportProcessParameters
            {
                OnlyImportTheseFields = onlyImportTheseFields, OnlySaveFieldsIfEmptyInTheDB = onlySaveFieldsIfEmptyInTheDB,
                ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.OnlyUpdateExistingItems
            };
            Log("Custom fields: " + GSession.Rows(GoogleDirectory.Devices).Count(d => ImportDevice(project, d, parameters, 0)) + " assets updated.");
        }

        /// <summary>Logs, for each org unit, how many of the directory's users are in it or in its children.</summary>
        public void ReconcileUsersFromOUsAndChildren()
        {
            var users = GSession.Rows(GoogleDirectory.Users).Select(u => MqCenUtils.IfNull(u["OrgUnitPath"]) + "/").ToList();
            foreach (var ou in GSession.Rows(GoogleDirectory.OrgUnits))
            {
                string path = MqCenUtils.IfNull(ou["OrgUnitPath"]);
                Log("OU " + path + " and its children: " + users.Count(u => u.StartsWith(path.TrimEnd('/') + "/")) + " users");
            }
        }

        /// <summary>Imports the asset's device into it with every field; a missing device is logged.</summary>
        public void SyncDevice(Asset asset)
        {
            var device = Device(asset.SerialNumber);
            if (device == null)
                Log("No Google device " + asset.SerialNumber + " for asset " + asset.ID + ".", MqEventLog.EventLogLevel.Warning);
            else
                ImportDevice(asset.DtsRecAsset.Project, device, new ImportProcessParameters(), asset.ID);
        }

        /// <summary>Imports the devices the parameters select; the latest LastSync imported becomes the rule's continuation point (LastNewTS).</summary>
        public void SyncDevices(ImportProcessParameters parameters)
        {
            var item = string.IsNullOrEmpty(parameters.ImportItemOnly) ? null : parameters.ImportItemOnly;
            var imported = Selected(GSession.Rows(GoogleDirectory.Devices, item), parameters).Where(d => ImportDevice(AssetsProject, d, parameters, 0)).ToList();
            Log("SyncDevices: " + imported.Count + " devices imported.");
            string reached = imported.Select(d => MqCenUtils.IfNull(d["LastSync"])).DefaultIfEmpty("").Max();
            if (string.CompareOrdinal(reached, Rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastNewTS)) > 0)
                Rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastNewTS, reached, "Import continuation point");
        }

        /// <summary>Imports into each asset its device, where the parameters select it.</summary>
        public void SyncDevices(List<Asset> assets, ImportProcessParameters parameters)
        {
            int count = assets.Count(a => Selected(GSession.Rows(GoogleDirectory.Devices, a.SerialNumber), parameters)
                .Any(d => ImportDevice(a.DtsRecAsset.Project, d, parameters, a.ID)));
            Log("SyncDevices: " + count + " of " + assets.Count + " assets updated.");
        }

        /// <summary>Adds the directory's org units as choices of Organizational_Unit; with logOnly logs each one instead.</summary>
        public void SyncOUs(bool logOnly)
        {
            var project = AssetsProject;
            var ous = GSession.Rows(GoogleDirectory.OrgUnits).Select(o => MqCenUtils.IfNull(o["OrgUnitPath"])).ToList();
            if (logOnly)
            {
                ous.ForEach(o => Log("Google OU " + o));
                return;
            }
            var missing = ous.Where(o => project.Fields.GetField(OrgUnit.Item1).ChoiceID(o) == 0).ToList();
            missing.ForEach(o => project.DataStore().NonQuery("INSERT INTO tblPossibleValue (nFieldID, tName) VALUES (@p0, @p1)", OrgUnit.Item1.ID, o));
            Log("SyncOUs: " + missing.Count + " of " + ous.Count + " Google OUs added.");
        }

        /// <summary>Writes the record's annotated values (with moveToOrgUnit also its org unit) to its device.</summary>
        public void UpdateDeviceInGoogle(DtsRecord record, bool moveToOrgUnit, bool updateAnnotatedFields)
        {
            string serial = record.GetFieldValueS(Asset.DtsFields.SerialNumber);
            if (Device(serial) == null)
            {
                Log("No Google device " + serial + " to update.", MqEventLog.EventLogLevel.Warning);
                return;
            }
            var fields = (updateAnnotatedFields ? Annotated : new Tuple<DeclaredDtsField, string>[0]).Concat(moveToOrgUnit ? new[] { OrgUnit } : new Tuple<DeclaredDtsField, string>[0]);
            foreach (var field in fields)
            {
                string value = record.GetFieldValueS(field.Item1);
                if (field.Item1.UserField)
                {
                    var user = GSession.Session.UserAccounts.Get(MqCenUtils.IfNullL(value));
                    value = user == null ? "" : user.Name == "" ? user.FullName : user.Name;
                }
                GSession.Write(GoogleDirectory.Devices, serial, field.Item2, value);
            }
            Log("Updated Google device " + serial + " from asset " + record.ID + ".");
        }

        /// <summary>Marks To_Be_Deleted the integration's assets whose device is not in the directory.</summary>
        public void VerifyIfNotSyncedAssetsExistInGoogle()
        {
            foreach (var asset in Assets().Where(a => Device(a.SerialNumber) == null).ToList())
            {
                asset.DtsRecAsset.UpdateField(Asset.DtsFields.To_Be_Deleted, true, "Not found in Google");
                Log("Asset " + asset.ID + " (" + asset.SerialNumber + ") is not in Google.", MqEventLog.EventLogLevel.Warning);
            }
        }

        /// <summary>The devices synced from ImportFromTS on and, with UseImportContinuation, after the rule's continuation point.</summary>
        IEnumerable<DataRow> Selected(IEnumerable<DataRow> devices, ImportProcessParameters parameters)
        {
            string from = parameters.ImportFromTS.ToString(VNDataStore.DateFormat);
            string after = parameters.UseImportContinuation ? Rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastNewTS) : "";
            return devices.Where(d => (parameters.ImportFromTS == DateTime.MinValue || string.CompareOrdinal(MqCenUtils.IfNull(d["LastSync"]), from) >= 0)
                && (after == "" || string.CompareOrdinal(MqCenUtils.IfNull(d["LastSync"]), after) > 0));
        }

        /// <summary>
        /// Writes the device to the asset (0: the first with its serial number, or a new one), as the parameters allow:
        /// only the chosen fields, only empty ones, no new asset, no existing asset. False when nothing was written.
        /// </summary>
        bool ImportDevice(VNProject project, DataRow device, ImportProcessParameters parameters, int assetID)
        {
            string serial = MqCenUtils.IfNull(device["SerialNumber"]);
            if (assetID == 0)
                assetID = project.Records.GetIDs(Asset.DtsFields.SerialNumber, serial).FirstOrDefault();
            bool isNew = assetID == 0;
            if (isNew ? parameters.ImportNewItemsAndSync == ImportRule.ImportNewItemsAndSyncEnum.OnlyUpdateExistingItems : parameters.QueryNewEntitiesOnly)
                return false;
            var record = new DtsRecord(project, isNew ? project.Records.NextID() : assetID);
            var values = record.FieldValuesToSave();
            var only = parameters.OnlyImportTheseFields;
            foreach (var field in Mapping)
            {
                string current = record.GetFieldValueS(field.Item1);
                bool notChosen = !isNew && only != null && only.Length > 0 && !only.Contains(field.Item1.ID);
                bool notEmpty = current != "" && !(field.Item1.UserField && current == "0");
                if (notChosen || parameters.OnlySaveFieldsIfEmptyInTheDB && notEmpty)
                    continue;
                object value = MqCenUtils.IfNull(device[field.Item2]);
                if (field.Item1.UserField && (string)value != "")
                {
                    var user = GSession.Session.UserAccounts.FirstWithAnyKey((string)value);
                    if (user == null)
                    {
                        Log("No user " + value + " for Google device " + serial + ".", MqEventLog.EventLogLevel.Warning);
                        continue;
                    }
                    value = user.ID;
                }
                values.Add(field.Item1, value, Comment);
            }
            if (isNew)
                Link(values, record);
            else
                record.Update(values);
            Log((isNew ? "Created" : "Updated") + " asset " + record.ID + " from Google device " + serial + ".");
            return true;
        }
    }

    public class ImportProcessParameters
    {
        public DateTime ImportFromTS { get; set; }
        public string ImportItemOnly { get; set; }
        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; }
        public int[] OnlyImportTheseFields { get; set; }
        public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }
        public bool QueryNewEntitiesOnly { get; set; }
        public bool UseImportContinuation { get; set; }
    }

    public class UserImportRule
    {
        readonly MqCensusSessionCore _session;
        public UserImportRule(MqCensusSessionCore session, ImportRule rule) { _session = session; }

        /// <summary>Logs the e-mail addresses of the rule's Google groups.</summary>
        public void UpdateGroups(ImportRule rule) =>
            rule.Logger.LogInformation("Google groups: " + string.Join(", ", GoogleDirectory.Rows(_session, rule.ID, GoogleDirectory.Groups).Select(g => g["Email"])),
                MqEventLog.EventLogLevel.Information);
    }
}

namespace MqCenCore
{
    public static class BusinessRuleGroup
    {
        /// <summary>Disables the assets project's rules whose action (tblRule.tAction) is GoogleDeprovision; tblRule gains tAction and nEnabled when missing.</summary>
        public static void DisableRules_Action_GoogleDeprovision(MqCensusSessionCore session)
        {
            var store = session.Projects.Get(VNProject.ProjTemplate.Asset).DataStore();
            var columns = store.Columns("tblRule");
            foreach (var column in new[] { "tAction TEXT", "nEnabled INTEGER" }.Where(c => !columns.Contains(c.Split(' ')[0])))
                store.NonQuery("ALTER TABLE tblRule ADD COLUMN " + column);
            int count = store.NonQuery("UPDATE tblRule SET nEnabled = 0 WHERE tAction = @p0 AND IFNULL(nEnabled, 1) <> 0", "GoogleDeprovision");
            MqEventLog.LogInformation("Disabled " + count + " rules whose action is a Google deprovision.");
        }
    }

    public class ConfigurationSetup
    {
        readonly VNProject _project;
        public ConfigurationSetup(VNProject project) { _project = project; }

        /// <summary>Adds the definitions of the fields the Google sync keeps its points in (LastNewTS, LastDeprovisionedTS) when missing.</summary>
        public void Setup_LogFields()
        {
            foreach (var field in new[] { ConfigurationItem.DtsFields.LastNewTS, ConfigurationItem.DtsFields.LastDeprovisionedTS }.Where(f => !_project.Fields.Exists(f)))
            {
                new DtsFieldsMgr(_project.Session, _project).Add(field);
                MqEventLog.LogInformation("Added the field " + field.Name + " to " + _project.Name + ".");
            }
        }
    }

    public class ResourcesSetup
    {
        /// <summary>The query of the assets whose status is to become Retired: those Google deprovisioned.</summary>
        internal const string AutoStatusRetired = "AutoStatus_Retired";

        readonly VNProject _project;
        public ResourcesSetup(VNProject project) { _project = project; }

        public void Setup_Query_AutoStatus_Retired()
        {
            var store = _project.DataStore();
            store.NonQuery("DELETE FROM tblQuery WHERE tName = @p0", AutoStatusRetired);
            store.NonQuery("INSERT INTO tblQuery (tName, tCondition) VALUES (@p0, @p1)", AutoStatusRetired, "[" + Asset.DtsFields.Google_Status.Name + "] = 'DEPROVISIONED'");
            MqEventLog.LogInformation("Query " + AutoStatusRetired + " set up in " + _project.Name + ".");
        }
    }

    public class UsersSetupData
    {
        readonly VNProject _project;
        public UsersSetupData(VNProject project) { _project = project; }

        /// <summary>Creates the built-in users that the Users project lacks, as the users setup does.</summary>
        public void CreateUsers() => new UsersSetup(_project).Setup(new SetupParams());
    }
}

namespace GSuiteAPI
{
    /// <summary>
    /// Google's directory as tables of the session's configuration project, which a user or a test fills: each row belongs to
    /// one integration (nIntegrationID) and the column after it is its key.
    /// </summary>
    public static class GoogleDirectory
    {
        public const string Devices = "tblGoogleDevice", OrgUnits = "tblGoogleOrgUnit", Groups = "tblGoogleGroup", Users = "tblGoogleUser";

        const string Schema = @"
CREATE TABLE IF NOT EXISTS tblGoogleDevice (nIntegrationID INTEGER, SerialNumber TEXT, Status TEXT, OrgUnitPath TEXT, AnnotatedUser TEXT,
  AnnotatedAssetId TEXT, AnnotatedLocation TEXT, Notes TEXT, LastSync TEXT);
CREATE TABLE IF NOT EXISTS tblGoogleOrgUnit (nIntegrationID INTEGER, OrgUnitPath TEXT, Name TEXT);
CREATE TABLE IF NOT EXISTS tblGoogleGroup (nIntegrationID INTEGER, Email TEXT, Name TEXT);
CREATE TABLE IF NOT EXISTS tblGoogleUser (nIntegrationID INTEGER, PrimaryEmail TEXT, FullName TEXT, OrgUnitPath TEXT);";

        static VNDataStore Store(MqCensusSessionCore session, string table, out string key)
        {
            var store = session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore();
            store.NonQuery(Schema);
            key = store.Columns(table)[1];
            return store;
        }

        /// <summary>The integration's rows of the table: all, or those with that key.</summary>
        public static DataRow[] Rows(MqCensusSessionCore session, int integrationID, string table, string key = null)
        {
            var store = Store(session, table, out string keyColumn);
            return store.Table("SELECT * FROM " + table + " WHERE nIntegrationID = @p0 AND (@p1 IS NULL OR [" + keyColumn + "] = @p1) ORDER BY rowid",
                integrationID, key).Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>Sets columns (pairs of column name and value) of the integration's row with that key, adding the row when missing.</summary>
        public static void Write(MqCensusSessionCore session, int integrationID, string table, string key, params string[] columnsAndValues)
        {
            var store = Store(session, table, out string keyColumn);
            if (Rows(session, integrationID, table, key).Length == 0)
                store.NonQuery("INSERT INTO " + table + " (nIntegrationID, [" + keyColumn + "]) VALUES (@p0, @p1)", integrationID, key);
            for (int i = 0; i + 1 < columnsAndValues.Length; i += 2)
                store.NonQuery("UPDATE " + table + " SET [" + columnsAndValues[i] + "] = @p0 WHERE nIntegrationID = @p1 AND [" + keyColumn + "] = @p2",
                    columnsAndValues[i + 1], integrationID, key);
        }
    }

    public static class GoogleGroup
    {
        /// <summary>Logs each group of the rule's directory, and their number.</summary>
        public static void LogAllGroups(GSuiteSession session, ImportRule rule)
        {
            var groups = session.Rows(GoogleDirectory.Groups);
            foreach (var group in groups)
                rule.Logger.LogInformation("Google group " + group["Email"] + " (" + group["Name"] + ")", MqEventLog.EventLogLevel.Information);
            rule.Logger.LogInformation(groups.Length + " Google groups", MqEventLog.EventLogLevel.Information);
        }
    }

    /// <summary>An open session on one integration's directory.</summary>
    public class GSuiteSession
    {
        internal GSuiteSession(MqCensusSessionCore session, ImportRule rule)
        {
            Session = session;
            Rule = rule;
        }

        internal MqCensusSessionCore Session { get; }
        internal ImportRule Rule { get; }

        internal DataRow[] Rows(string table, string key = null) => GoogleDirectory.Rows(Session, Rule.ID, table, key);
        internal void Write(string table, string key, params string[] columnsAndValues) => GoogleDirectory.Write(Session, Rule.ID, table, key, columnsAndValues);
    }

    /// <summary>The client's open sessions, by integration ID.</summary>
    public class SessionDispatcher
    {
        readonly Dictionary<int, GSuiteSession> _sessions = new Dictionary<int, GSuiteSession>();

        /// <summary>The session opened for the integration, or null.</summary>
        public GSuiteSession Get(int integrationID) => _sessions.TryGetValue(integrationID, out var session) ? session : null;

        /// <summary>Sign-in is not rebuilt: the session opens for an existing, enabled import rule whose source is Google.</summary>
        public Task<bool> OpenSessionNonInteractive(ImportRule rule, GSuiteClient client, Uri callbackUrl)
        {
            bool open = rule != null && rule.Enabled && rule.DtsRecord.GetFieldValueL(ImportRule.DtsFields.SourceSystem) == (int)ImportRule.SourceSystemType.Google;
            if (open)
                _sessions[rule.ID] = new GSuiteSession(client.Session, rule);
            else
                MqEventLog.LogWarning("No Google session for integration " + (rule == null ? "(none)" : rule.ID.ToString()) + ".");
            return Task.FromResult(open);
        }
    }

    public class GSuiteClient
    {
        public GSuiteClient(MqCensusSessionCore session) { Session = session; }

        internal MqCensusSessionCore Session { get; }
        public SessionDispatcher SessionDispatcher { get; } = new SessionDispatcher();

        /// <summary>A connector on the integration's newly opened session, or null when it does not open.</summary>
        public RecordImporter.GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            var rule = ImportRuleCollection.Get(integrationID, Session);
            return SessionDispatcher.OpenSessionNonInteractive(rule, this, null).Result ? new RecordImporter.GoogleConnector(rule, SessionDispatcher.Get(integrationID)) : null;
        }

        /// <summary>Creates or updates a user account (by user name) for each user of the rule's directory.</summary>
        public void SyncUsers(ImportRule rule)
        {
            var users = Session.Projects.GetUsersProject();
            var rows = GoogleDirectory.Rows(Session, rule.ID, GoogleDirectory.Users);
            int created = 0;
            foreach (var row in rows)
            {
                string email = MqUtilsNET.MqCenUtils.IfNull(row["PrimaryEmail"]);
                int id = users.Records.GetIDs(UserAccount.DtsFields.UserName, email).FirstOrDefault();
                if (id == 0)
                {
                    id = users.Records.NextID();
                    created++;
                }
                var values = users.FieldValuesToSave();
                values.Add(UserAccount.DtsFields.UserName, email);
                values.Add(UserAccount.DtsFields.Full_Name, row["FullName"]);
                users.Records.Update(id, values);
            }
            rule.Logger.LogInformation("SyncUsers: " + rows.Length + " Google users, " + created + " accounts created.", MqEventLog.EventLogLevel.Information);
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>A device of the directory: a row of its devices table, a property per column.</summary>
    public class ChromeOsDevice
    {
        internal ChromeOsDevice(DataRow row)
        {
            foreach (var property in GetType().GetProperties())
                property.SetValue(this, MqCenUtils.IfNull(row[property.Name]));
        }

        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string OrgUnitPath { get; set; }
        public string AnnotatedUser { get; set; }
        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string Notes { get; set; }
    }
}
