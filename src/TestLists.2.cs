/*
 * Opens the staff assets project through the session and builds a data list request with one
 * record ID parameter. It then asks the list grid service for the list as XML, and any error goes
 * to the event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqUtilsNET;


namespace VNConfigUtils
{
    class TestLists
    {        
        public void TestGetListXML(MqCensusSessionCore session)
        { 

            try
            {
                VNProject project = session.OpenProject(VNProject.ProjTemplate.staffAssetsFilesAndVideos);
                // If the project cannot be opened, no list is requested.
                if(project != null)
                {
                    List<RESTRequestObjects.Param> prms = new List<RESTRequestObjects.Param>();
                    
                    prms.Add(new RESTRequestObjects.Param() { ID = "DtsRecordID", Val = "43" });


                    DataListInfo info = new DataListInfo(project, 93, 26, 26);
                    info.Conditions.ValueOfChoiceFieldsByName = false;
                    // Only the parameter values are passed, in list order, to fill in the list
                    // conditions.
                    info.Conditions.ReplaceParameters(project, prms.Select(p => p.Val).ToArray());
                    info.AddRecordURL = true;

                    new ServiceCensusCore.ListGrid(project).GetXMLList(info);

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                string msg = ex.Message;
            }
        }
    }
}
