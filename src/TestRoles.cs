/*
 * Fetches record 2 from the asset provisioning project, wraps it in a Role, and then has that Role
 * apply its asset provisioning rules to users.
 */
using MqCenCore;
using static MqCenCore.VNProject;
using static MqCenCore.VNProject.ProjTemplate;

namespace VNConfigUtils
{
    internal class TestRoles
    {        
        public void ApplyAssetProvisioningRulesToUsers(MqCenCore.MqCensusSessionCore session)
        {
            VNProject AssetProvProject = session.Projects.Get(ProjTemplate.AssetProvisioning);
            VNRecord rule = AssetProvProject.Records.GetRecord(2, false);
            Role role = new MqCenCore.Role(rule);
            role.ApplyAssetProvisioningRulesToUsers();
        }
    }
}
