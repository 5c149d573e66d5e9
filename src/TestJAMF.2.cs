/*
 * Keeps a session and the staff assets project. SchoolAlternative loads the user import rules
 * whose source system is JAMF school and iterates over them. Any exception is written to the event
 * log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using MqUtilsNET;
using MqCenCore;

namespace VNConfigUtils
{
    partial class TestJAMF
    {
        const string DEVICES = "devices";
        const string JAMFSchool = "JAMFSchooldevicesObject";
        const string AUTHORIZATION = "Authorization";
        const string BASIC = "Basic";

        public TestJAMF(MqCensusSessionCore session)
        {
            _session = session;
            // The asset project is fetched from the session by template here, so the field is set
            // before any method runs.
            _assetProject = session.Projects.Get(VNProject.ProjTemplate.staffAssetsFilesAndVideos);
        }
        #region SchoolAlternative
        internal void SchoolAlternative()
        {
            try
            {
                MqEventLog.LogInformation("Started", MqEventLog.EventLogLevel.DebugLevel3, "SchoolAlternative");

                // Fetched again on each call, so the field follows the session's projects at that
                // moment.
                _assetProject = _session.Projects.Get(VNProject.ProjTemplate.staffAssetsFilesAndVideos);
                List<ImportRule> importRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.JAMFschool, _session);

                if (importRules.Count > 0)
                {
                    foreach (ImportRule rule in importRules)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }
        #endregion
    }
}
