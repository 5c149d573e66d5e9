/*
 * Prompts the user for a container asset ID, gets that container from the given project's records,
 * and runs its rule actions with a fixed argument.
 */
using static MqCenCore.VNProject;
using Microsoft.VisualBasic;
using MqUtilsNET;

namespace VNConfigUtils
{
    internal class TestBusinessRules
    {
        /// <summary>
        /// CreateRule_AssignFromAssetTag()
        /// </summary>
        public void CreateRule_AssignFromAssetTag(MqCenCore.VNProject project)
        {
            // The InputBox text is turned into the int ID by MqCenUtils.IfNullL; passing -1 for
            // both positions keeps the dialog's default placement.
            int containerID = MqCenUtils.IfNullL(Interaction.InputBox("Enter the ID of the container asset that has the list of assets to assign from the Asset Tag field. ", "Container ID", "", -1, -1));
            VNRecord container = project.Records.GetContainer(containerID);
            container.ExecuteRuleActions(123);
        }
    }
}
