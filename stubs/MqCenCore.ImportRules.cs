// Stand-in for the product framework's import rules: each rule is a record of the integrations project.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>An import rule's entries in the session's log, marked with the rule's ID.</summary>
    public class ImportLogger
    {
        readonly string _mark;
        internal ImportLogger(int ruleID) { _mark = "[rule " + ruleID + "] "; }

        /// <summary>Drops this rule's lines from the log file.</summary>
        public void Clear()
        {
            if (File.Exists(MqEventLog.LogFile))
                File.WriteAllLines(MqEventLog.LogFile, File.ReadAllLines(MqEventLog.LogFile).Where(l => !l.Contains("\t" + _mark)));
        }

        public void LogInformation(string message, MqEventLog.EventLogLevel level) => MqEventLog.Write(level, message, _mark);
    }

    public class ImportRule
    {
        public enum ImportEntityType { Asset, Assets, User, Users }
        public enum ImportNewItemsAndSyncEnum { ImportNewAndSync, OnlyUpdateExistingItems }
        public enum SourceSystemType { MsGraph = 1, JamfSchool = 2, Google = 3 }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField SourceSystem = new DeclaredDtsField(210, "SourceSystem");
            public static readonly DeclaredDtsField EntityType = new DeclaredDtsField(211, "EntityType");
            public static readonly DeclaredDtsField SyncUsers = new DeclaredDtsField(212, "SyncUsers");
        }

        internal ImportRule(DtsRecord record) { DtsRecord = record; }

        public DtsRecord DtsRecord { get; }
        public int ID => DtsRecord.ID;
        public ImportLogger Logger => new ImportLogger(ID);
        public bool SyncUsers => DtsRecord.GetFieldValueL(DtsFields.SyncUsers) == 1;
        internal bool Enabled => DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == 1;
        internal ImportEntityType EntityType => (ImportEntityType)DtsRecord.GetFieldValueL(DtsFields.EntityType);
    }

    /// <summary>The import rules: the records of the integrations project.</summary>
    public static class ImportRuleCollection
    {
        internal static VNProject Project(MqCensusSessionCore session) => session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations);

        internal static IEnumerable<ImportRule> OfSource(ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            var project = Project(session);
            return project.Records.GetIDs(ImportRule.DtsFields.SourceSystem, ((int)source).ToString()).Select(id => new ImportRule(project.Records.GetRecord(id)));
        }

        /// <summary>The rule with that ID, or null.</summary>
        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            var record = Project(session).Records.GetRecord(id);
            return record == null ? null : new ImportRule(record);
        }

        public static ImportRule GetFirstEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) =>
            LoadEnabled(entityType, source, session).FirstOrDefault();

        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) =>
            OfSource(source, session).Where(r => r.EntityType == entityType).ToList();

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session) =>
            Load(entityType, source, session).Where(r => r.Enabled).ToList();
    }

    public class ConfigurationItemCollection
    {
        readonly MqCensusSessionCore _session;
        internal ConfigurationItemCollection(MqCensusSessionCore session) { _session = session; }

        /// <summary>The IDs of the enabled import rules whose source is Microsoft Graph.</summary>
        public int[] GetAzureIntegrationIDs() => EnabledIDs(ImportRule.SourceSystemType.MsGraph);

        /// <summary>The IDs of the enabled import rules whose source is Google.</summary>
        public int[] GetGoogleIntegrationIDs() => EnabledIDs(ImportRule.SourceSystemType.Google);

        int[] EnabledIDs(ImportRule.SourceSystemType source) =>
            ImportRuleCollection.OfSource(source, _session).Where(r => r.Enabled).Select(r => r.ID).ToArray();
    }
}
