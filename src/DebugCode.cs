/*
 * Holds ad hoc debugging routines that run against a live session. They time SQL generation for a
 * stored query and run the users setup. They also delete help desk tickets matching a fixed raw
 * condition, and switch one resource record's fields with a message-box pause in between. The
 * methods share no state; each fetches the projects it needs from the session.
 */
using System;
using MqCenCore;
using System.Linq;
using MqUtilsNET;

using Microsoft.VisualBasic;
using RecordImporter;

using VNDBUtils;


namespace VNConfigUtils
{
    class DebugCode
    {
        void CreateSQL(VNProject project)
        {
        }

        /// <summary>
        /// Times only the GetSQLStatement call, working on a clone of the query's conditions so the
        /// stored query is not modified.
        /// </summary>
        void CreateSQLStatement(VNProject project, Profiler profiler)
        {
            var conditions = project.Queries.Get(QryTemplate.GroupsGoogle).ConditionExpressions.Clone();
            profiler.Start("GetSQLStatement");
           var sqlStatement =  project.Records.QueryEngine.GetSQLStatement(conditions, null, QueryStyle.ReturnQueryResult, true,null, 0);
            profiler.Stop();
        }

        public void Execute(MqCensusSessionCore session, bool debug)
        {
            var usersProject = session.Projects.Get(VNProject.ProjTemplate.Users);
            var cfgMgr = new DtsFieldsMgr(usersProject.Session, usersProject);

            var setupParams = new SetupParams();

            var setup = new UsersSetup(usersProject);
            setup.Setup(setupParams);
        }

        /// <summary>
        /// Finds help desk records matching a raw condition string: submitter ID 6 with no service
        /// type and no brief description. It logs how many there are. The records are deleted only
        /// when simulationOnly is false.
        /// </summary>
        void DeleteWrongLostTickets(MqCensusSessionCore session, bool simulationOnly)
        {
            var queryString = "nSubmitterID = 6  and nServiceTypeID is null and tBriefDescription is null ";
            var hd = session.Projects.Get(VNProject.ProjTemplate.BRAVOVIOHelpDesk);
            var ids = hd.Records.GetIDs(queryString);
            int count = 0;
            // Count stays 0 when GetIDs returns null or nothing, so the log line always shows a
            // number.
            if (ids != null && ids.Count() > 0)
                count = ids.Count();
            MqEventLog.LogInformation("Deleting tickets from HelpDesk (wrongly created from Lost asset), count:  "+ count);
            if (ids != null && ids.Count() > 0)
            {
                MqEventLog.LogInformation("Deleting records:" + ids+"\nProject:"+hd.Name);
                if (!simulationOnly)
                {
                    hd.Records.Delete(ids);
                }

            }
        }

        /// <summary>
        /// Sets record 104308 to an active set of status, unit, location and availability values. A
        /// modal message box then pauses the run, after which the record's Google_Status is set to
        /// DISABLED.
        /// </summary>
        void DebugMoveToLostOU(MqCensusSessionCore session)
        {
            var res = session.Projects.GetResourcesProject();
            DtsRecord rec = res.Records.GetRecord(104308);
            var flv = rec.FieldValuesToSave();
            flv.Add(Asset.DtsFields.Google_Status, "ACTIVE");
            flv.Add(Asset.DtsFields.Organizational_Unit, "/HighSchools/Lakeside/Devices/Next Generation/2026");
            flv.Add(Asset.DtsFields.Location, @"USA \ Springfield \ Lakeside High - 739");
            flv.Add(Asset.DtsFields.Status, (int)Asset.AssetStatusID.Available);
            rec.Update(flv);
            Interaction.MsgBox("The record has been reverted back. Click Yes to continue.");
            // A fresh value set is taken before the second update so that step only adds the
            // status change.
            flv = rec.FieldValuesToSave();
            flv.Add(Asset.DtsFields.Google_Status, "DISABLED");
            rec.Update(flv);
        }
    }
}
