/*
 * Plain settings holder for Microsoft Azure authentication values; RedirectUriToken can be set
 * only within this assembly.
 */
namespace VNConfigUtils
{
    public class MSAzureAuthInfo
    {
        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string TenantId { get; set; }

        public string RedirectUri { get; set; }

        public string SecretId { get; set; }        

        public string RedirectUriToken { get; internal set; }
    }
}
