/*
 * Evaluates notifications for every project that has the Notifications feature, by handing each
 * project to a CMqNtfEvaluator. Errors are logged, not thrown.
 */
using MqNtf10;
using MqCenCore;
using MqCenInt;
using MqCloudRegAppNI;
using MqClRegCommonNI;
using MqUtilsNET;
using System;
using System.Timers;
using VNDBUtils;
using System.Net.Mail;

namespace VNConfigUtils
{
    class MqNotificationsServiceOld
    {
        public void EvaluateNotifications(MqCensusSessionCore session)
        {
            try
            {
                var projectIDs = session.Projects.GetProjectsToService(VNProject.ProjectFeature.Notifications);
                foreach (int projID in projectIDs)
                {
                    VNProject prj = session.Projects.Get(projID);
                    // The per-project method catches its own errors, so one failing project does
                    // not stop the others. This outer catch covers the project list lookup.
                    EvaluateNotificationsOneProject(prj);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        private void EvaluateNotificationsOneProject(VNProject proj)
        {
            try
            {
                // The as cast yields null if the evaluator does not implement IMqNotifEval. The
                // following call would then throw, and the error would be caught and logged.
                IMqNotifEval MqNtfEval = new CMqNtfEvaluator() as IMqNotifEval;
                MqNtfEval.Initialize(proj.MqProject, proj.Session.CenSessionApp);
                MqNtfEval.Evaluate(0, 0, 0);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }


    }
}
