/*
 * Holds the settings for authenticating against Azure. RedirectUriToken can be set only from
 * inside this assembly.
 */
namespace VNConfigUtils
{
    public class AzureAuthInfo
    {
        public AzureAuthInfo() { }

        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string TenantId { get; set; }

        public string RedirectUri { get; set; }

        public string SecretId { get; set; }

        public string RedirectUriToken { get; internal set; }
    }
}
