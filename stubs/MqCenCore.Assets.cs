// Stand-in for the product framework's MqCenCore assets, declared fields, constants and the parts other jobs use.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class AssetBase
    {
        public enum SourceType { GoogleChromeOsDevice = 3 }
    }

    /// <summary>An asset record of the assets project.</summary>
    public class Asset : AssetBase
    {
        public const string FLD_ID = "nID";

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(100, "nID");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(101, "Status");
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(102, "Allocated_To_Person", true);
            public static readonly DeclaredDtsField Allocated_To_Person_MainTab = new DeclaredDtsField(103, "Allocated_To_Person", true);
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(104, "SerialNumber");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(105, "AssetTag");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(106, "AssetType");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(107, "Location");
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(108, "Notes");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(109, "Organizational_Unit");
            public static readonly DeclaredDtsField Google_Status = new DeclaredDtsField(110, "Google_Status");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(111, "IntegrationSource");
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(112, "Source_Type");
            public static readonly DeclaredDtsField RecentUsers = new DeclaredDtsField(113, "RecentUsers");
            public static readonly DeclaredDtsField ActiveTimes = new DeclaredDtsField(114, "ActiveTimes");
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(115, "ActivityLog");
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(116, "ToDoActions");
            public static readonly DeclaredDtsField To_Be_Deleted = new DeclaredDtsField(117, "To_Be_Deleted");
            public static readonly DeclaredDtsField UpdatedDate = new DeclaredDtsField(118, "UpdatedDate");
        }

        public static class AssetFields { }
        public enum AssetStatusID { Available = 1 }
        public enum StatusLifeCycle { In_Storage = 1, Assigned = 2 }
        public enum States { Retired = 5, Surplus = 6 }

        public Asset(VNProject project, int id) { DtsRecAsset = new DtsRecord(project, id); }

        public DtsRecord DtsRecAsset { get; }
        public int ID => DtsRecAsset.ID;
        public int Status => DtsRecAsset.GetFieldValueL(DtsFields.Status);
        public int AllocatedToPerson => DtsRecAsset.GetFieldValueL(DtsFields.Allocated_To_Person);
        public string SerialNumber => DtsRecAsset.GetFieldValueS(DtsFields.SerialNumber);
        public string AssetTag => DtsRecAsset.GetFieldValueS(DtsFields.AssetTag);
        public int IntegrationSource => DtsRecAsset.GetFieldValueL(DtsFields.IntegrationSource);

        /// <summary>Allocates the asset to the user; the record update sets its status to Assigned.</summary>
        public void Assign(UserAccount user, string comment) => DtsRecAsset.UpdateField(DtsFields.Allocated_To_Person, user.ID, comment);
    }

    /// <summary>The assets of the session's assets project.</summary>
    public class AssetCollection
    {
        public enum FieldsSetEnum { AllFieldsSet, Fields_for_Project, NecessaryCustomFields }

        readonly MqCensusSessionCore _session;
        internal AssetCollection(MqCensusSessionCore session) { _session = session; }

        VNProject Project => _session.Projects.Get(VNProject.ProjTemplate.Asset);

        /// <summary>The asset with that ID, or null when the assets project has no such record.</summary>
        public Asset GetAsset(int id) => Project.Records.GetRecord(id) == null ? null : new Asset(Project, id);

        /// <summary>The first asset with that serial number, or null.</summary>
        public Asset FindFirstWithSerialNumber(string serialNumber, int x, FieldsSetEnum fieldsSet)
        {
            int id = Project.Records.GetIDs(Asset.DtsFields.SerialNumber, serialNumber).FirstOrDefault();
            return id == 0 ? null : new Asset(Project, id);
        }
    }

    public class AssetAutoAllocator
    {
        public class AutoAssignParams
        {
            public int AssignAfterConsecutiveDays { get; set; }
            public int AssignAfterConsecutiveLogons { get; set; }
        }

        readonly VNProject _project;
        public AssetAutoAllocator(VNProject project) { _project = project; }

        /// <summary>
        /// Once the asset's RecentUsers value has stood AssignAfterConsecutiveDays days (0: at once), assigns the asset to
        /// the first of those addresses (split at white space) whose name part, before the @, is a user account's UserName.
        /// </summary>
        public void AssignFromRecentUser(Asset asset, AutoAssignParams parameters)
        {
            string recentUsers = asset.DtsRecAsset.GetFieldValueS(Asset.DtsFields.RecentUsers);
            if (StoodSince(asset, recentUsers) > DateTime.Now.AddDays(-parameters.AssignAfterConsecutiveDays))
                return;
            var users = _project.Session.Projects.GetUsersProject().Records;
            int userID = recentUsers.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(address => users.GetIDs(UserAccount.DtsFields.UserName, address.Split('@')[0]).FirstOrDefault())
                .FirstOrDefault(id => id != 0);
            if (userID != 0)
                asset.Assign(_project.Session.UserAccounts.Get(userID), "Assigned from recent user");
        }

        /// <summary>When the value took effect: the oldest of the latest RecentUsers changes that all set it; now when none did.</summary>
        DateTime StoodSince(Asset asset, string value)
        {
            var history = new DtsRecHistoryQuery(_project);
            history.Load(DateTime.MinValue, asset.ID, new[] { Asset.DtsFields.RecentUsers.ID });
            DateTime since = DateTime.Now;
            foreach (var change in Enumerable.Reverse(history.Changes).TakeWhile(c => c.NewValue == value))
                since = change.TimeStamp;
            return since;
        }
    }

    public enum AssetStatus { Active = 1, InUse = 2 }
    public enum AssetType { LenovoN22 = 1, VNLenovo7217 = 2 }
    public enum AssetTypes { Dominion_Software = 1 }
    public enum IntegrationSource { Windows = 1 }
    public enum GmailAssetActionTypes { Suspend = 1, Reset = 2, UnEnroll = 3 }
    public enum URLHostType { Our_Servers = 1 }
    public enum ProjectID { Assets = (int)VNProject.ProjTemplate.Asset }
    public enum DtsConfigId { ImportXLSXAssets = 1, ImportXLSXUsers = 2 }
    public enum DtsRecType { ImportScanindexesImportScanindexes = 1, ImportVerifyIndexesImportVerifyIndexes = 2 }

    public static class AssignmentStatus
    {
        public const int Available_for_Assignment = 1;
    }

    public static class DtsFields
    {
        public static readonly DeclaredDtsField URL = new DeclaredDtsField(301, "URL");
        public static readonly DeclaredDtsField VNAsset_URL_Host_Type = new DeclaredDtsField(302, "VNAsset_URL_Host_Type");
    }

    public class ConfigurationItem
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(201, "Enabled");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(202, "EntitiesToSynchronize");
            public static readonly DeclaredDtsField Exclude = new DeclaredDtsField(203, "Exclude");
            public static readonly DeclaredDtsField Interval = new DeclaredDtsField(204, "Interval");
            public static readonly DeclaredDtsField IntervalUnits = new DeclaredDtsField(205, "IntervalUnits");
            public static readonly DeclaredDtsField LastDeprovisionedTS = new DeclaredDtsField(206, "LastDeprovisionedTS");
            public static readonly DeclaredDtsField LastNewTS = new DeclaredDtsField(207, "LastNewTS");
            public static readonly DeclaredDtsField NextRun = new DeclaredDtsField(208, "NextRun");
            public static readonly DeclaredDtsField VisibleFields = new DeclaredDtsField(209, "VisibleFields");
        }
    }

    public class HDTicket
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Submitted_Date = new DeclaredDtsField(401, "Submitted_Date");
            /// <summary>A choice named by a percentage of the cost, e.g. 150%.</summary>
            public static readonly DeclaredDtsField ChargeFormula = new DeclaredDtsField(402, "ChargeFormula");
            public static readonly DeclaredDtsField ChargeableCost = new DeclaredDtsField(403, "ChargeableCost");
        }

        readonly DtsRecord _record;
        public HDTicket(DtsRecord record) { _record = record; }

        /// <summary>Writes ChargeableCost: the cost times the percentage that names the ticket's ChargeFormula choice (none: 0).</summary>
        public void UpdateChargeableCost(int cost)
        {
            string formula = _record.Project.Fields.GetField(DtsFields.ChargeFormula).ConvertToChoiceNameIfNeeded(_record.GetFieldValueS(DtsFields.ChargeFormula));
            _record.UpdateField(DtsFields.ChargeableCost, cost * MqCenUtils.IfNullL(formula.TrimEnd('%')) / 100, "Charge formula " + formula);
        }
    }

    public class ApplicationSetup
    {
        /// <summary>Adds to the help desk project's ChargeFormula field those of the choices 0%, 50%, 100% and 150% it lacks.</summary>
        public void CreateChoiceTable_ChargeFormula(MqCensusSessionCore session)
        {
            var store = session.Projects.GetHelpDeskProject().DataStore();
            foreach (string name in new[] { "0%", "50%", "100%", "150%" })
                store.NonQuery("INSERT INTO tblPossibleValue (nFieldID, tName) SELECT @p0, @p1 WHERE NOT EXISTS " +
                    "(SELECT 1 FROM tblPossibleValue WHERE nFieldID = @p0 AND tName = @p1 AND nRuleID IS NULL)", HDTicket.DtsFields.ChargeFormula.ID, name);
        }
    }

    public static class BuiltInMacro
    {
        /// <summary>A macro with its argument as a formula writes it: [macro:argument].</summary>
        public static string BuildMacroName(string macro, string arg) => "[" + macro + ":" + arg + "]";
    }

    public static class FilterFormula
    {
        /// <summary>The IDs as a filter formula lists them: comma-separated, in the given order.</summary>
        public static string BuildListOfIDs(int[] ids) => string.Join(",", ids);
    }

    public class LocationBase
    {
        public string Building_School { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }

    /// <summary>A location: a choice of a location field.</summary>
    public class VNLocation
    {
        readonly string _name;
        internal VNLocation(string name) { _name = name; }

        /// <summary>The choice's name.</summary>
        public string ResolveFullName() => _name;
    }

    public class LocationCollection
    {
        /// <summary>The field's choice whose name holds the most of the location's non-empty parts (at least one), or null.</summary>
        public VNLocation FindBestMatchFromExternalLocation(LocationBase location, Field field, bool x)
        {
            var parts = new[] { location.Country, location.City, location.Building_School, location.Floor, location.Room, location.RoomSubLocation }
                .Where(p => !string.IsNullOrEmpty(p)).ToList();
            var best = field.ChoiceValues.Names.Select(n => new { Name = n, Score = parts.Count(n.Contains) })
                .Where(c => c.Score > 0).OrderByDescending(c => c.Score).FirstOrDefault();
            return best == null ? null : new VNLocation(best.Name);
        }
    }

    public class MappedField
    {
        public enum DestinationTypeEnum { }
        public bool CreateChoiceValIfMissing { get; set; }
        public string ExternalFieldName { get; set; }
        public int FieldID { get; set; }
    }

    /// <summary>A role: a record of the asset provisioning project, whose Category names the users it holds and AssetType what they get.</summary>
    public class Role
    {
        readonly DtsRecord _record;
        public Role(VNProject.VNRecord record) { _record = (DtsRecord)record; }

        /// <summary>
        /// Gives each user whose Category is the role's and who holds no asset of the role's AssetType the first asset of that
        /// type that is available for assignment and allocated to no one.
        /// </summary>
        public void ApplyAssetProvisioningRulesToUsers()
        {
            var session = _record.Project.Session;
            var assets = session.Projects.GetResourcesProject().Records.GetIDs(Asset.DtsFields.AssetType, _record.GetFieldValueS(Asset.DtsFields.AssetType));
            var users = session.Projects.GetUsersProject().Records.GetIDs(UserAccount.DtsFields.Category, _record.GetFieldValueS(UserAccount.DtsFields.Category));
            foreach (int userID in users)
            {
                var ofType = assets.Select(session.AssetCollection.GetAsset).ToList();
                var free = ofType.FirstOrDefault(a => a.Status == AssignmentStatus.Available_for_Assignment && a.AllocatedToPerson == UserMacros.None.ID);
                if (free != null && !ofType.Any(a => a.AllocatedToPerson == userID))
                    free.Assign(session.UserAccounts.Get(userID), "Asset provisioning role " + _record.ID);
            }
        }
    }

    public class VZClientVNS
    {
        public enum Category { VIZOR_Help, Web_Gateway_and_Mail_IIS_Server }
        public enum Subcategory { Not_Specified, Setups }

        /// <summary>Stores the ticket as a row of tblTicket in the Configuration database of the log's (the open session's) folder, and logs it.</summary>
        public void SubmitTicket(string url, string summary, string description, Category category, Subcategory subcategory)
        {
            var store = new VNDataStore(Path.Combine(Path.GetDirectoryName(MqEventLog.LogFile), VNProject.ProjTemplate.Configuration + ".db"));
            store.NonQuery("CREATE TABLE IF NOT EXISTS tblTicket (nID INTEGER PRIMARY KEY, tURL TEXT, tSummary TEXT, tDescription TEXT, " +
                "tCategory TEXT, tSubcategory TEXT, dDate TEXT)");
            store.NonQuery("INSERT INTO tblTicket (tURL, tSummary, tDescription, tCategory, tSubcategory, dDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                url, summary, description, category.ToString(), subcategory.ToString(), DateTime.Now);
            MqEventLog.LogInformation("Ticket submitted to " + url + " (" + category + " / " + subcategory + "): " + summary);
        }
    }

    public class VNAssetType { }
}
