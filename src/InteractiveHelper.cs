/*
 * Prompts the user through input boxes for one of the session's projects, and optionally a query,
 * and returns the results through ref parameters.
 */
using MqCenCore;
using System.Windows;

namespace VNConfigUtils
{
    partial class InteractiveHelper
    {
        MqCensusSessionCore _session;
        public InteractiveHelper(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The project is always overwritten with the lookup result. If no project matches, a
        /// message is shown and query keeps the value passed in. Otherwise query is whatever
        /// project.Queries.Get returns for the typed name.
        /// </summary>
        public void PromptProjectQuery(ref VNProject project, ref VNQuery query)
        {
            var projectName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the name of the VZ Project to use for this task. ", "");
            project = _session.Projects.Get(projectName);
            if (project != null)
            {                
                string queryName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the exact name of the query this task will apply to.");
                query = project.Queries.Get(queryName);
            }
            else
            {
                MessageBox.Show("That is not a valid VZ project.");
            }
        }

        /// <summary>
        /// Single-prompt form: project receives the lookup result, and a message is shown when the
        /// name matches no project.
        /// </summary>
        public void PromptProject(ref VNProject project)
        {
            var projectName = Microsoft.VisualBasic.Interaction.InputBox("Please enter the name of the VZ Project to use for this task. ", "");
            project = _session.Projects.Get(projectName);
            if (project == null)
            {
                MessageBox.Show("That is not a valid VZ project.");
            }
        }

    }
}
