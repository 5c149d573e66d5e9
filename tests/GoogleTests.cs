/*
 * Exercises the Google connection manager's sync, import, action and health-check jobs on a test
 * session. xUnit makes a new class instance for each test, so every test gets its own session, an
 * enabled rule 5 and a manager. GoogleDirectory writes and reads rule 5's device, user, OU and
 * group rows, which the manager's jobs read and update. Tests seed those rows and local records
 * with the helpers, run one manager method, then compare asset field values, device rows and
 * event-log text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GSuiteAPI;
using MqCenCore;
using Xunit;

namespace VNConfigUtils.Tests
{
    /// <summary>The Google jobs, run through GoogleConnectionManager on a directory (rule 5's tables) and assets the tests make.</summary>
    public class GoogleTests
    {
        /// <summary>
        /// The integration rule ID used by the directory rows, as the default asset integration,
        /// and in the '[rule 5]' log prefix.
        /// </summary>
        const int Rule = 5;
        MqCensusSessionCore _session;
        string _folder;
        GoogleConnectionManager _manager;

        public GoogleTests()
        {
            // The rule is written before the manager is built, so the manager is made over a
            // session that already holds it.
            _session = TestSession.Open(out _folder);
            AddRule(Rule, true);
            _manager = new GoogleConnectionManager(_session);
        }

        void AddRule(int id, bool enabled, ImportRule.SourceSystemType source = ImportRule.SourceSystemType.Google)
        {
            var project = _session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations);
            var values = project.FieldValuesToSave();
            // Source defaults to Google; the SyncAsset test adds a disabled rule and an MsGraph
            // one through this same path.
            values.Add(ImportRule.DtsFields.SourceSystem, source);
            values.Add(ConfigurationItem.DtsFields.Enabled, enabled);
            values.Add(ImportRule.DtsFields.SyncUsers, true);
            project.Records.Update(id, values);
        }

        /// <summary>
        /// columnsAndValues alternates column names and values, for example "Status", "ACTIVE".
        /// </summary>
        void Device(string serial, params string[] columnsAndValues) => GoogleDirectory.Write(_session, Rule, GoogleDirectory.Devices, serial, columnsAndValues);
        /// <summary>
        /// Reads the first directory row for the serial and throws if there is none, so it is used
        /// only for serials written with Device.
        /// </summary>
        string DeviceValue(string serial, string column) => GoogleDirectory.Rows(_session, Rule, GoogleDirectory.Devices, serial)[0][column].ToString();

        /// <summary>Writes the asset with that ID: its serial number, its integration and the other fields and values given.</summary>
        Asset AddAsset(int id, string serial, int integration = Rule, params object[] fieldsAndValues)
        {
            var project = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            var values = project.FieldValuesToSave();
            values.Add(Asset.DtsFields.SerialNumber, serial);
            values.Add(Asset.DtsFields.IntegrationSource, integration);
            // Walks the pairs two at a time; an odd count throws on the missing value, and a
            // non-field in an even slot fails the cast.
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                values.Add((DeclaredDtsField)fieldsAndValues[i], fieldsAndValues[i + 1]);
            project.Records.Update(id, values);
            // Returns the asset read back from the collection, which ImportCustomFields receives
            // in its list.
            return _session.AssetCollection.GetAsset(id);
        }

        void PendingAction(int id, string serial, GmailAssetActionTypes action, string deviceStatus)
        {
            AddAsset(id, serial, Rule, Asset.DtsFields.ToDoActions, action);
            // The asset carries the pending action while the device starts in the given status, so
            // the test can see the action change it.
            Device(serial, "Status", deviceStatus);
        }

        string Value(int assetID, DeclaredDtsField field) => _session.AssetCollection.GetAsset(assetID).DtsRecAsset.GetFieldValueS(field);
        string Log => File.Exists(Path.Combine(_folder, "EventLog.txt")) ? File.ReadAllText(Path.Combine(_folder, "EventLog.txt")) : "";

        int AddUser(string fullName)
        {
            var users = _session.Projects.GetUsersProject();
            var values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.Full_Name, fullName);
            // Always writes user record 20, so a second call in one test would overwrite the same
            // user.
            users.Records.Update(20, values);
            return 20;
        }

        [Fact]
        public void SyncOUsAndUsers_CreatesBuiltinAndDirectoryUsersAndOUChoices()
        {
            // One OU, '/Students', and one directory user placed in its child '/Students/Y7'.
            GoogleDirectory.Write(_session, Rule, GoogleDirectory.OrgUnits, "/Students", "Name", "Students");
            GoogleDirectory.Write(_session, Rule, GoogleDirectory.Users, "ann@school.example", "FullName", "Ann Lee", "OrgUnitPath", "/Students/Y7");

            _manager.Sync_NoWeb(0, ImportRule.ImportEntityType.User);

            Assert.Equal("administrator", _session.UserAccounts.Get(UserAccount.BuiltinUsers.Administrator.ID).Name);
            // The directory user is found by full name and named by its email address.
            Assert.Equal("ann@school.example", _session.UserAccounts.FirstWithName("Ann Lee", UserAccount.SecurityType.VIZOR).Name);
            Assert.Equal("1", _session.Projects.Get(VNProject.ProjTemplate.Asset).ExecuteQuery(
                "SELECT COUNT(*) FROM tblPossibleValue WHERE tName = '/Students'").Tables[0].Rows[0][0].ToString());
            // The user in the child OU is counted under '/Students and its children'.
            Assert.Contains("OU /Students and its children: 1 users", Log);
        }

        [Fact]
        public void SyncDevices_CreatesAssetsFromDevicesAndMarksThoseNotInGoogle()
        {
            int ann = AddUser("Ann Lee");
            // Device S1 annotates a user by full name, plus an asset tag, location and notes;
            // asset 3 under rule 5 has no device.
            Device("S1", "Status", "ACTIVE", "OrgUnitPath", "/Students", "AnnotatedUser", "Ann Lee", "AnnotatedAssetId", "T-1",
                "AnnotatedLocation", "Room 4", "Notes", "Cracked lid");
            AddAsset(3, "GONE");

            _manager.Sync_NoWeb(0, ImportRule.ImportEntityType.Asset);

            int id = _session.AssetCollection.FindFirstWithSerialNumber("S1", 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields).ID;
            // The annotated full name resolves to user 20's ID, and the new asset is tied to rule
            // 5.
            Assert.Equal(new[] { "ACTIVE", "/Students", ann.ToString(), "T-1", "Room 4", "Cracked lid", "5", "3" },
                new[] { Asset.DtsFields.Google_Status, Asset.DtsFields.Organizational_Unit, Asset.DtsFields.Allocated_To_Person, Asset.DtsFields.AssetTag,
                    Asset.DtsFields.Location, Asset.DtsFields.Notes, Asset.DtsFields.IntegrationSource, Asset.DtsFields.Source_Type }.Select(f => Value(id, f)));
            // Asset 3 is in rule 5 but absent from the directory; it is flagged To_Be_Deleted and
            // can still be read.
            Assert.Equal("1", Value(3, Asset.DtsFields.To_Be_Deleted));
            // The two assets are asset 3 and the one created for S1.
            Assert.Contains("Integration 5: 1 devices in Google, 2 assets, 1 not found in Google", Log);
        }

        [Fact]
        public void SyncNewDevices_v1_ImportsOnlyDevicesWithoutAsset()
        {
            AddAsset(3, "S1", Rule, Asset.DtsFields.Notes, "old");
            Device("S1", "Notes", "new");
            Device("S2", "Notes", "fresh");

            // Only S2 lacks an asset: S1's asset 3 keeps 'old', and S2's new record takes ID 4.
            _manager.SyncNewDevices_NoWeb_v1();

            Assert.Equal("old", Value(3, Asset.DtsFields.Notes));
            Assert.Equal("fresh", Value(4, Asset.DtsFields.Notes));
        }

        [Fact]
        public void SyncNewDevices_v2_AddsMissingDevicesAndLeavesOthersUnlinked()
        {
            // Asset 3 holds S1 but belongs to integration 0.
            AddAsset(3, "S1", 0, Asset.DtsFields.Notes, "old");
            Device("S1", "Notes", "new");
            Device("S2", "Notes", "fresh");

            _manager.SyncNewDevices_NoWeb_v2();

            // Asset 3 stays unlinked (integration 0, notes unchanged), while the missing device S2
            // becomes asset 4 under rule 5.
            Assert.Equal(new[] { "old", "0" }, new[] { Value(3, Asset.DtsFields.Notes), Value(3, Asset.DtsFields.IntegrationSource) });
            Assert.Equal(new[] { "fresh", "5" }, new[] { Value(4, Asset.DtsFields.Notes), Value(4, Asset.DtsFields.IntegrationSource) });
        }

        /// <summary>
        /// The field IDs the custom-field imports may fill; Google_Status is not among them.
        /// </summary>
        static readonly int[] CustomFields = { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Location.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Notes.ID };

        [Fact]
        public void ImportCustomFields_OfSerials_FillsOnlyEmptyChosenFieldsOfThoseAssets()
        {
            var asset = AddAsset(3, "S1", Rule, Asset.DtsFields.Location, "Old room");
            AddAsset(4, "S2");
            Device("S1", "Status", "DISABLED", "AnnotatedLocation", "Room 4", "Notes", "n1");
            Device("S2", "Notes", "n2");
            Device("S3", "Notes", "n3");

            // Only asset 3 is passed, with true as the flag.
            _manager.ImportCustomFieldsOnly_CheckIfSyncCustomFields(new List<Asset> { asset }, true, CustomFields);

            // Location already had a value and keeps it, the empty Notes takes 'n1', and
            // Google_Status stays empty because it is not a chosen field.
            Assert.Equal(new[] { "Old room", "n1", "" }, new[] { Value(3, Asset.DtsFields.Location), Value(3, Asset.DtsFields.Notes), Value(3, Asset.DtsFields.Google_Status) });
            Assert.Equal("", Value(4, Asset.DtsFields.Notes));
            // A device without an asset creates no asset in this import.
            Assert.Null(_session.AssetCollection.FindFirstWithSerialNumber("S3", 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields));
        }

        [Fact]
        public void ImportCustomFields_OfProject_OverwritesChosenFieldsOfExistingAssets()
        {
            AddAsset(3, "S1", Rule, Asset.DtsFields.Location, "Old room", Asset.DtsFields.Google_Status, "ACTIVE");
            Device("S1", "Status", "DISABLED", "AnnotatedLocation", "Room 4");
            Device("S2", "Notes", "n2");

            // Runs over the whole Asset project, with false as the flag.
            _manager.ImportCustomFieldsOnly_RegardlessOfSyncCustomFieldsSetting(_session.Projects.Get(VNProject.ProjTemplate.Asset), false, CustomFields);

            // Here the existing Location is overwritten with 'Room 4', while Google_Status, not a
            // chosen field, keeps 'ACTIVE'.
            Assert.Equal(new[] { "Room 4", "ACTIVE" }, new[] { Value(3, Asset.DtsFields.Location), Value(3, Asset.DtsFields.Google_Status) });
            Assert.Null(_session.AssetCollection.FindFirstWithSerialNumber("S2", 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields));
        }

        [Fact]
        public void ImportNotesOnly_UpdatesNotesOfTheGivenSerialsOnly()
        {
            AddAsset(3, "S1", Rule, Asset.DtsFields.Location, "Old room");
            AddAsset(4, "S2");
            Device("S1", "Notes", "n1", "AnnotatedLocation", "Room 4");
            Device("S2", "Notes", "n2");
            Device("S3", "Notes", "n3");

            // S2 is left out of the list, and S3 has no asset.
            _manager.ImportNotesOnly(new[] { "S1", "S3" });

            // Only Notes changes on asset 3; asset 4, not listed, keeps empty Notes.
            Assert.Equal(new[] { "n1", "Old room", "" }, new[] { Value(3, Asset.DtsFields.Notes), Value(3, Asset.DtsFields.Location), Value(4, Asset.DtsFields.Notes) });
            Assert.Null(_session.AssetCollection.FindFirstWithSerialNumber("S3", 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields));
        }

        [Fact]
        public void SuspendUser_OnlyLooksUpTheUserAndRules()
        {
            int ann = AddUser("Ann Lee");

            // The only check is that no Error line is logged.
            _manager.Sync_SuspendUser(ann);

            Assert.DoesNotContain("\tError\t", Log);
        }

        [Fact]
        public void CountDevicesInOUs_LogsTheCountOfEachOU()
        {
            Device("S1", "OrgUnitPath", "/A");
            Device("S2", "OrgUnitPath", "/A");
            Device("S3", "OrgUnitPath", "/B");

            // Three devices in two OUs give counts of 2 and 1.
            _manager.CountDevicesInOUsToImport();

            Assert.Contains("[rule 5] OU /A: 2 devices", Log);
            Assert.Contains("[rule 5] OU /B: 1 devices", Log);
        }

        [Fact]
        public void LogAllGroups_LogsEachGroup()
        {
            GoogleDirectory.Write(_session, Rule, GoogleDirectory.Groups, "staff@school.example", "Name", "Staff");

            _manager.LogAllGroups();

            Assert.Contains("[rule 5] Google group staff@school.example (Staff)", Log);
        }

        [Fact]
        public void GetAssetDetails_ReturnsTheDeviceOrNothing()
        {
            // The device carries a status and an asset tag for the out parameter to return.
            Device("S1", "Status", "ACTIVE", "AnnotatedAssetId", "T-1");

            Assert.True(_manager.GetAssetDetailsFromGoogle("S1", out var device));
            Assert.Equal(new[] { "S1", "ACTIVE", "T-1" }, new[] { device.SerialNumber, device.Status, device.AnnotatedAssetId });
            // A serial with no device gives false and sets the out value to null.
            Assert.False(_manager.GetAssetDetailsFromGoogle("S9", out device));
            Assert.Null(device);
        }

        [Fact]
        public void SyncAssetsUpdatedSince_SyncsGoogleAssetsUpdatedFromTheDate()
        {
            var source = (int)AssetBase.SourceType.GoogleChromeOsDevice;
            // Asset 3's UpdatedDate falls after the cutoff passed below and asset 4's before it,
            // so only asset 3 is synced and takes 'n1'.
            AddAsset(3, "S1", Rule, Asset.DtsFields.Source_Type, source, Asset.DtsFields.UpdatedDate, new DateTime(2026, 5, 2));
            AddAsset(4, "S2", Rule, Asset.DtsFields.Source_Type, source, Asset.DtsFields.UpdatedDate, new DateTime(2026, 4, 30));
            Device("S1", "Notes", "n1");
            Device("S2", "Notes", "n2");

            _manager.SyncAssetsUpdatedSince(new DateTime(2026, 5, 1));

            Assert.Equal(new[] { "n1", "" }, new[] { Value(3, Asset.DtsFields.Notes), Value(4, Asset.DtsFields.Notes) });
        }

        [Fact]
        public void ExecutePendingActions_ChangesDevicesAndClearsActions()
        {
            // Two assets, each with an action pending on an ACTIVE device.
            PendingAction(3, "S1", GmailAssetActionTypes.Suspend, "ACTIVE");
            PendingAction(4, "S2", GmailAssetActionTypes.UnEnroll, "ACTIVE");

            _manager.ExecutePendingActions();

            // Suspend leaves device S1 DISABLED, and UnEnroll leaves S2 DEPROVISIONED.
            Assert.Equal(new[] { "DISABLED", "DEPROVISIONED" }, new[] { DeviceValue("S1", "Status"), DeviceValue("S2", "Status") });
            // Asset 3's action is cleared, and its Google_Status picks up the device's new status.
            Assert.Equal(new[] { "", "DISABLED" }, new[] { Value(3, Asset.DtsFields.ToDoActions), Value(3, Asset.DtsFields.Google_Status) });
        }

        [Fact]
        public void LogAllOUs_LogsEachOUAndAddsNoChoice()
        {
            // An OU row with no further columns.
            GoogleDirectory.Write(_session, Rule, GoogleDirectory.OrgUnits, "/Staff");

            _manager.LogAllOUs();

            Assert.Contains("[rule 5] Google OU /Staff", Log);
            // Counting every tblPossibleValue row shows that logging OUs adds no choice, unlike
            // the OU sync.
            Assert.Equal("0", _session.Projects.Get(VNProject.ProjTemplate.Asset).ExecuteQuery("SELECT COUNT(*) FROM tblPossibleValue").Tables[0].Rows[0][0].ToString());
        }

        [Fact]
        public void ExecutePendingActionsForAsset_ActsOnThatAssetOnly()
        {
            // Asset 3 asks to reset a DISABLED device, and asset 4 to suspend an ACTIVE one.
            PendingAction(3, "S1", GmailAssetActionTypes.Reset, "DISABLED");
            PendingAction(4, "S2", GmailAssetActionTypes.Suspend, "ACTIVE");

            _manager.ExecutePendingActionsForAsset(3);

            // Only S1 changes, from DISABLED to ACTIVE; S2 stays ACTIVE.
            Assert.Equal(new[] { "ACTIVE", "ACTIVE" }, new[] { DeviceValue("S1", "Status"), DeviceValue("S2", "Status") });
            // Asset 3's action is cleared, while asset 4 keeps its pending one.
            Assert.Equal(new[] { "", "1" }, new[] { Value(3, Asset.DtsFields.ToDoActions), Value(4, Asset.DtsFields.ToDoActions) });
        }

        [Fact]
        public void UpdateDeviceInGoogle_WritesTheAnnotatedValuesBack()
        {
            int ann = AddUser("Ann Lee");
            // The asset names user 20, a tag, notes and a new OU.
            AddAsset(3, "S1", Rule, Asset.DtsFields.Allocated_To_Person, ann, Asset.DtsFields.AssetTag, "T-9",
                Asset.DtsFields.Notes, "n9", Asset.DtsFields.Organizational_Unit, "/New");
            Device("S1", "OrgUnitPath", "/Old", "AnnotatedUser", "someone");

            _manager.UpdateDeviceInGoogle("S1");
            // S9 has neither an asset nor a device; the call logs an invalid serial and the test
            // goes on.
            _manager.UpdateDeviceInGoogle("S9");

            // The user's full name, the tag and the notes are written to the device, but its
            // OrgUnitPath stays '/Old'.
            Assert.Equal(new[] { "Ann Lee", "T-9", "n9", "/Old" }, new[] { "AnnotatedUser", "AnnotatedAssetId", "Notes", "OrgUnitPath" }.Select(c => DeviceValue("S1", c)));
            Assert.Contains("Invalid serial number specified: S9", Log);
        }

        [Fact]
        public void SyncAsset_SyncsEachRecordOfTheSerial_SkippingIntegrationsWhoseSessionDoesNotOpen()
        {
            // Rule 6 is disabled and rule 7 has another source system, so their records are
            // expected to be skipped.
            AddRule(6, false);
            AddRule(7, true, ImportRule.SourceSystemType.MsGraph);
            AddAsset(3, "S1", Rule);
            AddAsset(4, "S1", 6);
            // Three records share serial S1, one for each rule.
            AddAsset(8, "S1", 7);
            Device("S1", "Notes", "n1");

            _manager.SyncAsset("S1");

            Assert.Equal(new[] { "n1", "", "" }, new[] { 3, 4, 8 }.Select(id => Value(id, Asset.DtsFields.Notes)));
            // The log counts all three records, but only asset 3, under rule 5, is synced.
            Assert.Contains("Sync'ing asset 3. 1 of a total of 3", Log);
            Assert.DoesNotContain("Sync'ing asset 4", Log);
        }

        [Fact]
        public void HealthChecks_QuickDisablesDeprovisionRulesAndWarns_FullAlsoChecksAndReports()
        {
            // Eleven assets, 10 to 20, with UnEnroll pending and no device in the directory.
            for (int id = 10; id < 21; id++)
                AddAsset(id, "U" + id, Rule, Asset.DtsFields.ToDoActions, GmailAssetActionTypes.UnEnroll);
            PendingAction(3, "S1", GmailAssetActionTypes.Suspend, "ACTIVE");
            // Asset 3's Suspend runs now and is cleared; rewriting S1 as ACTIVE afterwards makes
            // the device disagree with the action.
            _manager.ExecutePendingActionsForAsset(3);
            Device("S1", "Status", "ACTIVE");

            // The full check runs before the Deprovision rule exists.
            string full = _manager.ExecuteHealthChecks(true);
            var assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            // Inserted after the full check, so only the quick check can have disabled it.
            assets.DataStore().ExecuteScalar("INSERT INTO tblRule (nID, tName, tAction, nEnabled) VALUES (1, 'Deprovision', 'GoogleDeprovision', 1)");
            string quick = _manager.ExecuteHealthChecks(false);

            // Assets 3 and 10-20 make 12; the eleven without devices are not found and still carry
            // a pending action, while asset 3's was cleared.
            Assert.Equal("Executing Google Integration Health Checks. Integration 5: 1 devices in Google, 12 assets, 11 not found in Google, 11 with a pending action. ", full);
            Assert.Equal("Executing Google Integration Health Checks. ", quick);
            Assert.NotNull(assets.Queries.Get("AutoStatus_Retired"));
            Assert.Contains("The action on asset 3 was not carried out: device S1 is ACTIVE, not DISABLED", Log);
            // The eleven pending UnEnroll actions are reported as too many risky actions.
            Assert.Contains("Too many risky actions: 11 assets", Log);
            // The enabled Deprovision rule ends up disabled.
            Assert.Equal("0", assets.ExecuteQuery("SELECT nEnabled FROM tblRule").Tables[0].Rows[0][0].ToString());
        }
    }
}
