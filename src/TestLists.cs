/*
 * Opens the Asset project and, when it is not null, builds a data list request that carries one
 * record ID parameter. A ListGrid for that project then produces the list as XML, and the result
 * is not kept. Any exception is logged to the event log and is not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqCenCore;
using static MqCenCore.UserAccount.DtsFields;
using static MqCenCore.UserAccount;
using static MqCenCore.UserAccountCollection;
using static MqCenCore.VNAssetType;
using static MqCenCore.VNProject;
using static MqCenCore.VNProject.ProjTemplate;
using static ServiceCensusCore.ListGrid;

namespace VNConfigUtils
{
    internal class TestLists
    {
        public void TestGetListXML(MqCenCore.MqCensusSessionCore session)
        {
            try
            {
                VNProject project = session.OpenProject(ProjTemplate.Asset);
                if (project != null)
                {
                    List<MqCenCore.RESTRequestObjects.Param> parameters = new List<MqCenCore.RESTRequestObjects.Param>();
                    // Only the Val strings of these parameters reach ReplaceParameters below, in
                    // list order, so the ID field is not used.
                    parameters.Add(new RESTRequestObjects.Param() { ID = "DtsRecordID", Val = "43" });

                    DataListInfo info = new DataListInfo(project, 93, 26, 26);
                    info.Conditions.ValueOfChoiceFieldsByName = false;
                    // The conditions get the parameter values after choice fields are set to be
                    // compared by value rather than by name.
                    info.Conditions.ReplaceParameters(project, parameters.Select(p => p.Val).ToArray());
                    info.AddRecordURL = true;
                    // GetXMLList returns a value that is dropped here, so the call is made only
                    // for its effects.
                    new ServiceCensusCore.ListGrid(project).GetXMLList(info);
                }
            }
            catch(Exception runEx)
            {
                MqUtilsNET.MqEventLog.LogError(runEx);                
                var runMessage = runEx.Message;
            }
        }
    }
}
