// Stand-in for the product framework's Microsoft Graph and Excel importers (RecordImporter).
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
}
