// Stand-in for the product framework's importers and connectors (RecordImporter, GSuiteAPI, ServiceCensusCore) and Google's ChromeOsDevice.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GSuiteAPI;
using MqCenCore;

namespace RecordImporter
{
    public class AzureAssetImporter
    {
        public AzureAssetImporter(ImportRule rule) { }
    }

    public class AzureConnector
    {
        public AzureConnector(ImportRule rule) { }
        public bool ShouldContinue => throw new NotImplementedException();
        public string GetUserDetailsFromAzure(string userEmail) => throw new NotImplementedException();
        public void LogAllGroups(ImportRule rule) => throw new NotImplementedException();
    }

    public class AzureImporter
    {
        public AzureImporter(MqCensusSessionCore session) { }
        public AzureAssetImporter AssetImporter { get; set; }
        public AzureConnector Connector { get; set; }
        public void RunSelected(List<int> items) => throw new NotImplementedException();
    }

    public class ExcelImporter
    {
        public ExcelImporter(MqCensusSessionCore session, bool debug = false, int batchSize = 0, int createFiles = 0) { }
        public bool AnythingToImport(ImportRule.ImportEntityType entityType, string filePath) => throw new NotImplementedException();
        public static void DisableScheduledImport(VNProject project, DtsConfigId configId) => throw new NotImplementedException();
        public Task ImportAssets(bool x, string filePath) => throw new NotImplementedException();
        public void ImportUsers(bool x, string filePath) => throw new NotImplementedException();
        public void RemoveOldStuff_forAssets() => throw new NotImplementedException();
        public static void SetupAssets(MqCensusSessionCore session) => throw new NotImplementedException();
        public static void SetupUsers(VNProject project) => throw new NotImplementedException();
        public string ValidateFiles(string[] files, int configuration) => throw new NotImplementedException();
    }

    public class ExcelImportValidator
    {
        public ExcelImportValidator(MqCensusSessionCore session, string path, int configuration) { }
        public string GetErrors() => throw new NotImplementedException();
    }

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

namespace ServiceCensusCore
{
    public class ListGrid
    {
        public class DataListConditions
        {
            public bool ValueOfChoiceFieldsByName { get; set; }
            public void ReplaceParameters(VNProject project, string[] values) => throw new NotImplementedException();
        }

        public class DataListInfo
        {
            public DataListInfo(VNProject project, int a, int b, int c) { }
            public bool AddRecordURL { get; set; }
            public DataListConditions Conditions { get; } = new DataListConditions();
        }

        public ListGrid(VNProject project) { }
        public string GetXMLList(DataListInfo info) => throw new NotImplementedException();
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice { }
}
