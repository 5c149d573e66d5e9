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
        public enum SourceType { GoogleChromeOsDevice = 1 }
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

        /// <summary>Allocates the asset to the user and sets its status to Assigned, in one record update.</summary>
        public void Assign(UserAccount user, string comment)
        {
            var values = DtsRecAsset.FieldValuesToSave();
            values.Add(DtsFields.Allocated_To_Person, user.ID, comment);
            values.Add(DtsFields.Status, StatusLifeCycle.Assigned, comment);
            DtsRecAsset.Update(values);
        }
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

        public AssetAutoAllocator(VNProject project) { }
        public void AssignFromRecentUser(Asset asset, AutoAssignParams parameters) => throw new NotImplementedException();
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
        }

        public HDTicket(DtsRecord record) { }
        public void UpdateChargeableCost(int cost) => throw new NotImplementedException();
    }

    public class ApplicationSetup
    {
        public void CreateChoiceTable_ChargeFormula(MqCensusSessionCore session) => throw new NotImplementedException();
    }

    public static class BuiltInMacro
    {
        public static string BuildMacroName(string macro, string arg) => throw new NotImplementedException();
    }

    public static class FilterFormula
    {
        public static string BuildListOfIDs(int[] ids) => throw new NotImplementedException();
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

    public class VNLocation
    {
        public string ResolveFullName() => throw new NotImplementedException();
    }

    public class LocationCollection
    {
        public VNLocation FindBestMatchFromExternalLocation(LocationBase location, Field field, bool x) => throw new NotImplementedException();
    }

    public class MappedField
    {
        public enum DestinationTypeEnum { }
        public bool CreateChoiceValIfMissing { get; set; }
        public string ExternalFieldName { get; set; }
        public int FieldID { get; set; }
    }

    public class Role
    {
        public Role(VNProject.VNRecord record) { }
        public void ApplyAssetProvisioningRulesToUsers() => throw new NotImplementedException();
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
