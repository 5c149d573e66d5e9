/*
 * Keeps a session and its Asset project, then loads the asset import rules for the JamfSchool
 * source system and walks through them. A start message and any exception go to the event log. The
 * constructor must run first, since SchoolAlternative reads projects and import rules through the
 * stored session.
 */
using System;
using System.Collections.Generic;
using MqCenCore;
using MqUtilsNET;
using static MqCenCore.VNProject;

namespace VNConfigUtils
{
    internal partial class TestJAMF
    {
        /// <summary>
        /// Set once by the constructor and used by SchoolAlternative for both the project lookup
        /// and the rule load.
        /// </summary>
        MqCensusSessionCore _session;
        /// <summary>
        /// Set in the constructor and fetched again on every SchoolAlternative run.
        /// </summary>
        VNProject _assetProject;
        #region JAMF API Info

        const string DEVICES = "devices";

        #region JAMF School

        private const string JAMFSchool = "JAMFSchooldevicesObject";

        #endregion

        #region HTTP header

        private const string AUTHORIZATION = "Authorization";
        private const string BASIC = "Basic";

        #endregion



        #endregion

        #region Constructors

        public TestJAMF(MqCenCore.MqCensusSessionCore session)
        {
            this._session = session;
            this._assetProject = session.Projects.Get(ProjTemplate.Asset);
        }

        #endregion

        #region SchoolAlternative

        internal void SchoolAlternative()
        {
            try
            {
                MqEventLog.LogInformation("Started", MqEventLog.EventLogLevel.Info);

                // Fetches the Asset project again, replacing the value stored by the constructor.
                this._assetProject = this._session.Projects.Get(ProjTemplate.Asset);

                // Only rules whose entity type is Assets and whose source system is JamfSchool are
                // loaded.
                List<MqCenCore.ImportRule> ruleList = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.JamfSchool, this._session);

                if (ruleList.Count > 0)
                {
                    foreach (ImportRule rule in ruleList)
                    {

                    }            
                }
              
            }
            catch (Exception runEx)
            {
                // Exceptions from the logging, the project lookup or the rule load are logged here
                // and not rethrown.
                MqEventLog.LogError(runEx);
            }
        }

        #endregion
    }
}
