// Stand-in for the product framework's Google importers and connectors (RecordImporter, GSuiteAPI), its Google setups, and Google's ChromeOsDevice.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GSuiteAPI;
using MqCenCore;

namespace RecordImporter
{
    public class GoogleActionExecuter
    {
        public static void DisableExecutePendingActionsFromWeb() => throw new NotImplementedException();
        public static void WarnIfTooManyRisky(VNProject project) => throw new NotImplementedException();
        public void ExecutePendingActions() => throw new NotImplementedException();
        public void ExecutePendingActionsForAsset(Asset asset) => throw new NotImplementedException();
    }

    public class GoogleAssetImporter
    {
        public class ReconciliationParams
        {
            public bool LinkAssetWithGoogle { get; set; }
            public bool ReconcileExistingAssets { get; set; }
            public bool ReportDetails { get; set; }
        }

        public GoogleAssetImporter(GSuiteSession gSession, MqCensusSessionCore session, ImportRule rule) { }
        public void Import(ImportProcessParameters parameters) => throw new NotImplementedException();
        public void ReconcileAndAddIfMissing(ReconciliationParams parameters) => throw new NotImplementedException();
    }

    public class GoogleAssetMaintenance
    {
        public GoogleAssetMaintenance(VNProject project, GoogleConnector connector) { }
        public void VerifExternalActionsExecuted(DateTime since) => throw new NotImplementedException();
    }

    public class GoogleConnector
    {
        public GoogleConnector(ImportRule rule, GSuiteSession session) { }
        public GoogleActionExecuter ActionExecuter => throw new NotImplementedException();
        public static string CheckAssetSyncIsHealthy(MqCensusSessionCore session) => throw new NotImplementedException();
        public void CountDevices() => throw new NotImplementedException();
        public Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevice GetDeviceDetailsFromGoogle(string serialNumber, out bool error) => throw new NotImplementedException();
        public void Import_CustomFields_RegardlessOfSyncCustomFieldsSetting(VNProject project, bool onlySaveFieldsIfEmptyInTheDB, params int[] onlyImportTheseFields) => throw new NotImplementedException();
        public void ReconcileUsersFromOUsAndChildren() => throw new NotImplementedException();
        public void SyncDevice(Asset asset) => throw new NotImplementedException();
        public void SyncDevices(ImportProcessParameters parameters) => throw new NotImplementedException();
        public void SyncDevices(List<Asset> assets, ImportProcessParameters parameters) => throw new NotImplementedException();
        public void SyncOUs(bool x) => throw new NotImplementedException();
        public void UpdateDeviceInGoogle(DtsRecord record, bool a, bool b) => throw new NotImplementedException();
        public void VerifyIfNotSyncedAssetsExistInGoogle() => throw new NotImplementedException();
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
        public UserImportRule(MqCensusSessionCore session, ImportRule rule) { }
        public void UpdateGroups(ImportRule rule) => throw new NotImplementedException();
    }
}

namespace MqCenCore
{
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
}

namespace GSuiteAPI
{
    public static class GoogleGroup
    {
        public static void LogAllGroups(GSuiteSession session, ImportRule rule) => throw new NotImplementedException();
    }

    public class GSuiteSession { }

    public class SessionDispatcher
    {
        public GSuiteSession Get(int integrationID) => throw new NotImplementedException();
        public Task<bool> OpenSessionNonInteractive(ImportRule rule, GSuiteClient client, Uri callbackUrl) => throw new NotImplementedException();
    }

    public class GSuiteClient
    {
        public GSuiteClient(MqCensusSessionCore session) { }
        public SessionDispatcher SessionDispatcher => throw new NotImplementedException();
        public RecordImporter.GoogleConnector GetGoogleConnector_OpenSession(int integrationID) => throw new NotImplementedException();
        public void SyncUsers(ImportRule rule) => throw new NotImplementedException();
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice { }
}
