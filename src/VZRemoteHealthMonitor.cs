/*
 * Checks whether a remote virtual directory accepts an admin logon by sending a chain of HTTP
 * requests through one HTTPClient. TestLogon_OneURL posts credentials to validatelogon.asp,
 * fetches a session token for the user name, then posts a second logon carrying that token. It
 * then looks for the current-user marker in the reply. Each step runs only if the previous request
 * returned HTTP OK, and the client is set to save response cookies before the first post.
 */
using System;
using System.Linq;
using System.Net;
using MqUtilsNET;
using MqCenCore;

namespace VNConfigUtils
{
    class VZRemoteHealthMonitor
    {
        public VZRemoteHealthMonitor()
        {

        }
        public class LogonInfo
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string LogonType { get; set; }
        }
        /// <summary>
        /// Returns true only when the final page contains the admin user name in the current-user
        /// marker. msg is filled only when the last status seen is not OK, so a logon reply without
        /// the marker returns false with an empty msg. A caught exception is logged and also leaves
        /// msg empty.
        /// </summary>
        public bool TestLogon_OneURL(string vzMainVDURL, out string msg)
        {
            bool retVal = false;
            msg = "";
            try
            {
                HTTPClient client = new HTTPClient(vzMainVDURL);
                URI uri = new URI(client.BaseURL);
                string vdSubdomain = uri.GetSubDomain();
                var logonInfo = new LogonInfo() { UserName = "admin",
                    Password="",  LogonType = "3"
                };
                string resource = "validatelogon.asp?State=1";
                HttpStatusCode statusCode = 0;
                client.SaveResponseCookie = true;
                client.Post(resource, logonInfo, ref statusCode);
                if (statusCode == HttpStatusCode.OK)
                {
                    //  Operator is the default View for SQM URL 
                    client.BaseURL = client.BaseURL.Replace("connect", VirtualDir.GetDefVDForView(WebView.ViewID.Operator));
                    //  Get the Session Token for the logon UserName
                    resource = "GetVZSessToken.asp";
                    var httpItem = new HTTPClient.HTTPItem() { Name = "UserName", Value = logonInfo.UserName  };
                    string sessToken = client.Get(resource, ref statusCode, httpItem);
                    // An OK reply with an empty token ends the chain as a failure, but because the
                    // status is OK no message is set.
                    if (statusCode == HttpStatusCode.OK && !(string.IsNullOrEmpty(sessToken)))
                    {
                        string response = "";
                        response = client.Post<string>(resource, ref statusCode);
                        //  Do logon to remote SQM Server, which sets cookie to run operator console
                        client.BaseURL = client.BaseURL.Replace("connect", VirtualDir.GetDefVDForView(WebView.ViewID.Operator));
                        resource = "validatelogon.asp";
                        client.AddParameter("State", "1;2");
                        client.AddParameter("redirect", "0");
                        client.AddParameter("Auth", sessToken);
                        client.AddParameter("View", "HelpDesk%2FHelpDesk");
                        response = client.Post<string>(resource, ref statusCode);
                        if (statusCode == HttpStatusCode.OK)
                        {
                            //  Check for expected text confirming successful logon
                            if (response.Contains(string.Format("var m_strCurrentUser=\"{0}\"", logonInfo.UserName)))
                            {
                                retVal = true;
                            }
                        }
                    }
                }
                // statusCode holds the last request's status, so the message names the step that
                // failed, using the base URL and resource current at that point.
                if (statusCode != HttpStatusCode.OK )
                {
                    msg = string.Format("Error calling {0} /{1}. HTTP Response: {2}", client.BaseURL, resource, statusCode);
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retVal;
        }

    }
}
