// Stand-in for the product framework's MqCenCore assets, declared fields, constants and the parts other jobs use.
using System;
using System.Collections.Generic;
using System.Data;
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

        public void Assign(UserAccount user, string comment) => throw new NotImplementedException();
    }

    /// <summary>The assets of the session's assets project.</summary>
    public class AssetCollection
    {
        public enum FieldsSetEnum { AllFieldsSet, Fields_for_Project, NecessaryCustomFields }

        readonly MqCensusSessionCore _session;
        internal AssetCollection(MqCensusSessionCore session) { _session = session; }

        public Asset GetAsset(int id) => throw new NotImplementedException();
        public Asset FindFirstWithSerialNumber(string serialNumber, int x, FieldsSetEnum fieldsSet) => throw new NotImplementedException();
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

    public class ConfigurationItemCollection
    {
        internal ConfigurationItemCollection(MqCensusSessionCore session) { }
        public int[] GetAzureIntegrationIDs() => throw new NotImplementedException();
        public int[] GetGoogleIntegrationIDs() => throw new NotImplementedException();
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

    public static class BusinessRuleGroup
    {
        public static void DisableRules_Action_GoogleDeprovision(MqCensusSessionCore session) => throw new NotImplementedException();
    }

    public class ConfigurationSetup
    {
        public ConfigurationSetup(VNProject project) { }
        public void Setup_LogFields() => throw new NotImplementedException();
    }

    public class ResourcesSetup
    {
        public ResourcesSetup(VNProject project) { }
        public void Setup_Query_AutoStatus_Retired() => throw new NotImplementedException();
    }

    public class UsersSetupData
    {
        public UsersSetupData(VNProject project) { }
        public void CreateUsers() => throw new NotImplementedException();
    }

    public class SetupParams { }

    public class UsersSetup
    {
        public UsersSetup(VNProject project) { }
        public void Setup(SetupParams parameters) => throw new NotImplementedException();
    }

    public class ImportLogger
    {
        public void Clear() => throw new NotImplementedException();
        public void LogInformation(string message, MqEventLog.EventLogLevel level) => throw new NotImplementedException();
    }

    public class ImportRule
    {
        public enum ImportEntityType { Asset, Assets, User, Users }
        public enum ImportNewItemsAndSyncEnum { OnlyUpdateExistingItems }
        public enum SourceSystemType { MsGraph, JamfSchool }

        public DtsRecord DtsRecord => throw new NotImplementedException();
        public int ID => throw new NotImplementedException();
        public ImportLogger Logger => throw new NotImplementedException();
        public bool SyncUsers => throw new NotImplementedException();
    }

    public static class ImportRuleCollection
    {
        public static ImportRule Get(int id, MqCensusSessionCore session) => throw new NotImplementedException();
        public static ImportRule GetFirstEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) => throw new NotImplementedException();
        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) => throw new NotImplementedException();
        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) => throw new NotImplementedException();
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

    public static class Reference
    {
        public static void TestCOM(string progID) => throw new NotImplementedException();
    }

    public class Report
    {
        public enum Format { CSV, CommaSeparatedValue }

        public class ReportParams
        {
            public ConditionExpressionCollection AdditionalConditions { get; set; }
            public Format Format { get; set; }
            public bool TimestampName { get; set; }
        }

        public string Caption => throw new NotImplementedException();
        public VNProject Project => throw new NotImplementedException();
        public string GenerateFile(ReportParams parameters) => throw new NotImplementedException();
        public string GetGeneratedFilePath(Format format, bool timestampName) => throw new NotImplementedException();
        public DataTable GetReportData(ReportParams parameters) => throw new NotImplementedException();
    }

    public class ReportCollection
    {
        internal ReportCollection(VNProject project) { }
        public Report GetFirstWithCaption(string caption) => throw new NotImplementedException();
    }

    public class RESTRequestObjects
    {
        public class Param
        {
            public string ID { get; set; }
            public string Val { get; set; }
        }
    }

    public class Role
    {
        public Role(VNProject.VNRecord record) { }
        public void ApplyAssetProvisioningRulesToUsers() => throw new NotImplementedException();
    }

    public class SystemNotification
    {
        public class SystemNotificationParams
        {
            public VZClientVNS.Category Category { get; set; }
            public VZClientVNS.Subcategory Subcategory { get; set; }
            public string Summary { get; set; }
            public string Description { get; set; }
        }

        public SystemNotification(MqCensusSessionCore session) { }
        public void Send(SystemNotificationParams parameters) => throw new NotImplementedException();
    }

    public class VZClientVNS
    {
        public enum Category { VIZOR_Help, Web_Gateway_and_Mail_IIS_Server }
        public enum Subcategory { Not_Specified, Setups }

        public void SubmitTicket(string url, string summary, string description, Category category, Subcategory subcategory) => throw new NotImplementedException();
    }

    public class WebView
    {
        public enum ViewID { Operator, VNAsset_Home }
    }

    public static class VirtualDir
    {
        public static string GetDefVDForView(WebView.ViewID view) => throw new NotImplementedException();
    }

    public class VNAssetType { }
}
