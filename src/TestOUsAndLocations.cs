/*
 * Looks up an asset by a fixed serial number and, if its status is Available_for_Assignment,
 * assigns it to the built-in HelpDesk_Analyst user account. A resources record is also fetched but
 * not used further.
 */
using MqCenCore;
using VNDBUtils;
using static MqCenCore.Asset.AssetFields;
using static MqCenCore.AssetCollection;
using static MqCenCore.AssetCollection.FieldsSetEnum;
using static MqCenCore.AssignmentStatus;
using static MqCenCore.MappedField.DestinationTypeEnum;
using static MqCenCore.MqCensusSessionCore;
using static MqCenCore.UserAccount;

namespace VNConfigUtils
{
    internal class TestOUsAndLocations
    {
        /// <summary>
        /// TestSetAssetAssigneeLocationButOUFromMapping()
        /// </summary>
        public void TestSetAssetAssigneeLocationButOUFromMapping(MqCenCore.MqCensusSessionCore session)
        {
            VNProject resourcesProj = session.Projects.GetResourcesProject();
            VNRecord resourceRec = resourcesProj.Records.GetRecord(360, false);
            // The serial number is searched together with a second fixed argument and
            // AllFieldsSet, so every field set is requested for the asset.
            Asset asset = session.AssetCollection.FindFirstWithSerialNumber("S4NB115", 314, FieldsSetEnum.AllFieldsSet);
            // Assets in any other status are left unassigned.
            if (asset.Status == AssignmentStatus.Available_for_Assignment)
            {
                // The account is fetched by the ID of the built-in HelpDesk_Analyst entry.
                UserAccount ua = session.UserAccounts.Get(MqCenCore.UserAccount.BuiltinUsers.HelpDesk_Analyst.ID);
                asset.Assign(ua, "");
            }
        }
    }
}
