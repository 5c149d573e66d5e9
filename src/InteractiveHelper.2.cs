/*
 * Asks the user, through Visual Basic input boxes, for a project name and optionally a query name,
 * then resolves them through the session. An unknown project is reported in a message box.
 */
using MqCenCore;
using MqCloudRegAppNI;
using MqUtilsNET;
using System.Windows;

namespace VNConfigUtils
{
    partial class InteractiveHelper
    {
        public InteractiveHelper(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void PromptProjectQuery(ref VNProject project, ref VNQuery query)
        {            
            // InputBox returns an empty string when the user cancels, and that string is passed
            // straight to the project lookup.
            string prjName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the name of the VZ Project to use for this task. ", "", "" ,-1,-1);
            // The caller's project reference is overwritten even when the lookup fails, so it may
            // come back null.
            project = _session.Projects.Get(prjName);
            if (project != null)
            {
                string queryName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the exact name of the query this task will apply to.","","", -1, -1);
                // query is assigned only when the project was found. Otherwise it keeps whatever
                // value the caller passed in.
                query = project.Queries.Get(queryName);
            }
            else
            {
                MessageBox.Show("That is not a valid VZ project.");
            }

        }

        /// <summary>
        /// Same prompt as PromptProjectQuery without the query step. The caller's project is
        /// overwritten with the lookup result, possibly null.
        /// </summary>
        public void PromptProject(ref VNProject project)
        {
            string prjName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the name of the VZ Project to use for this task. ", "", "", -1, -1);
            project = _session.Projects.Get(prjName);
            if (project == null)
            {
                MessageBox.Show("That is not a valid VZ project.");
            }

        }
    }
}
