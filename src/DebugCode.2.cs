/*
 * Holds ad hoc maintenance routines run against a session or project. Two methods build the SQL
 * for stored query 32's conditions and time that step with a Profiler. Execute starts a Google
 * deprovisioned-device status sync. DeleteWrongLostTickets removes help desk tickets matched by a
 * fixed SQL condition, or only logs them when simulationOnly is set.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using VNDBUtils;

namespace VNConfigUtils
{
    class DebugCode
    {
        void CreateSQL(VNProject project)
        {
            ConditionExpressionCollection exceptsConditions = project.Queries.Get(32).ConditionExpressions.Clone();
            FolderCollection folders = new FolderCollection(project);
            Folder fAUS = folders.Get(MqCenCore.ConfigurationItem.ConfigFolders.AzureUpdateSystem);
            VNChoices modelChoice = project.Lists.GetChoicesCtrl(Choices.MODEL).Choices;
            int[] modelIDs = modelChoice.GetIDs(MqCenCore.ConfigurationItem.Models.XBO);
            // Adds the condition that the inventory model is one of the IDs mapped to the XBO
            // model choice.
            ConditionExpression recordColConditionExpr = new ConditionExpression(exceptsConditions, MqCenCore.Asset.Convention.INVENTORY_MODEL, modelIDs, OperatorType.In);
            exceptsConditions.Add(recordColConditionExpr);
            // Builds a folder condition on the AzureUpdateSystem folder's caption, tied to the
            // extended conditions and the asset-history convention.
            ConditionExpression subRecordConditionExpr = new ConditionExpression(folders, VNFolder.FLD_FOLDER_ID, fAUS.Caption, OperatorType.In, exceptsConditions, MqCenCore.Asset.Convention.INVENTORY_ASSET_HISTORY);
            MqEventLog.LogInformation("B:" + subRecordConditionExpr.ExpressionText);
            Profiler pr = new Profiler();
            pr.Start("GetSQLStatement");
            // The profiler brackets only this call, so the timing covers statement generation
            // alone.
            project.Records.QueryEngine.GetSQLStatement(subRecordConditionExpr.ConditionExpressions, null, QueryStyle.SQLNoOrderBy, true, null, 0, null, OrderDirection.Ascending);
            pr.Stop();
        }

        void CreateSQLStatement(VNProject project, Profiler profiler)
        {
            ConditionExpressionCollection exceptsConditions = project.Queries.Get(32).ConditionExpressions.Clone();
            profiler.Start("GetSQLStatement");
            project.Records.QueryEngine.GetSQLStatement(exceptsConditions, null, QueryStyle.SQLNoOrderBy, true, null, 0, null, OrderDirection.Ascending);
            profiler.Stop();
        }


        public void Execute(MqCensusSessionCore session, bool debug)
        {
            MqCenCore.SetupParams setupParams = new MqCenCore.SetupParams();
            GoogleConnectionManager googleConnectionManager = new GoogleConnectionManager(session);
            // The lambda is handed to the Google connection manager, which applies it to its
            // integrations.
            googleConnectionManager.ExecuteOnIntegrations(x => x.SyncDeprovisionedDevicesStatus());
        }

        private void DeleteWrongLostTickets(MqCensusSessionCore session, bool simulationOnly)
        {
            // Raw SQL fragment matching tickets from submitter ID 6 that have no service type and
            // no brief description.
            string condition = "nSubmitterID = 6  and nServiceTypeID is null and tBriefDescription is null ";
            VNProject project = session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            int[] TicketsRecIDs = project.Records.GetIDs(condition);
            // count stays 0 when GetIDs returns null or an empty array, so the log line below
            // reports a number in every case.
            int count = 0;
            if (TicketsRecIDs != null && TicketsRecIDs.Count() > 0)
            {
                count = TicketsRecIDs.Count();
            }

            MqEventLog.LogInformation("Deleting tickets from HelpDesk (wrongly created from Lost asset), count:  " + count, MqEventLog.EventLogLevel.Medium);
            if (TicketsRecIDs != null && TicketsRecIDs.Count() > 0)
            {
                MqEventLog.LogInformation("Deleting records:" + string.Join(",", TicketsRecIDs) + "\nProject:" + project.Name, MqEventLog.EventLogLevel.Medium);
                // With simulationOnly true, the IDs are logged but nothing is deleted.
                if (!simulationOnly)
                    project.Records.Delete(TicketsRecIDs);
            }
        }
    }
}
