/*
 * Prompts for a container asset ID, loads that container from the given project and runs its rule
 * actions.
 */
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace VNConfigUtils
{
    class TestBusinessRules
    {
        public void CreateRule_AssignFromAssetTag(VNProject project)
        {
            string containerIdText = Microsoft.VisualBasic.Interaction.InputBox("Enter the ID of the container asset that has the list of assets to assign from the Asset Tag field. ", "Container ID", "", -1, -1);
            // The typed text is converted by IfNullL into the ID used to look up the container.
            int containerId = MqCenUtils.IfNullL(containerIdText);

            VNRecord container = project.Records.GetContainer(containerId);
            container.ExecuteRuleActions(123);
        }

        
    }
}
