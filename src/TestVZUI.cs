/*
 * Checks that customer web servers accept a logon by driving an embedded WebBrowser control.
 * TestLogon posts form credentials, then opens the assets Library view and looks for markers in
 * the returned HTML. On failure it sends a system notification through the session, and exceptions
 * are logged rather than thrown. TestCustomerVZLogons reads active customer URLs from the
 * resources project and runs the same check for each, sharing one browser.
 * LoadPage_GetDocumentSource does all of the navigating and waiting by polling the control's ready
 * state.
 */
using System;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using System.Windows.Forms;
using VNDBUtils;
using static MqCenCore.VZClientVNS;
using Category = MqCenCore.VZClientVNS.Category;

namespace VNConfigUtils
{
    public class TestVZUI
    {
        /// <summary>
        /// The browser lives only for this single check. Script errors are suppressed so the
        /// control shows no error dialogs while being polled.
        /// </summary>
        public void TestLogon(string serverHost, MqCensusSessionCore session)
        {
            using WebBrowser browser = new WebBrowser();
            browser.ScriptErrorsSuppressed = true;
            TestLogon(serverHost, session, browser);
        }
        private void TestLogon(string serverHost, MqCensusSessionCore session, WebBrowser browser)
        {
            bool testIsOK = false;
            try
            {
                // Hosts without a dot are skipped silently, and no notification is sent for them.
                if (serverHost.Contains("."))
                {
                    if (!serverHost.StartsWith(Uri.UriSchemeHttp))
                    {
                        serverHost = Uri.UriSchemeHttps + Uri.SchemeDelimiter + serverHost;
                    }
                    string subDomain = new URI(serverHost).GetSubDomain();
                    // The credentials are sent as a URL-encoded form body, which matches the
                    // Content-Type header below.
                    string postData = string.Format("UserName={0}&password={1}",
                                                    UserAccount.BuiltinUsers.VSupport.UserName,
                                                    "<password-prefix>" + subDomain);
                    byte[] postDataBytes = Encoding.UTF8.GetBytes(postData);
                    string headers = "Content-Type: application/x-www-form-urlencoded\r\n";
                    // Every occurrence of connect is removed and trailing backslashes are trimmed.
                    // A host given with or without its connect path therefore yields the same
                    // base, and connect is added back once.
                    serverHost = serverHost.Replace("connect", "").TrimEnd(new char[] { '\\' });
                    string url = MqUtilsNET.URI.Combine(new string[] { serverHost, "connect", "validatelogon.asp?State=1" });
                    
                    MqEventLog.LogInformation(string.Format("Testing logon using {0}", url));
                    // An empty string comes back on timeout or error. That fails the dashboard
                    // check and is reported as not getting past the first page.
                    string response = LoadPage_GetDocumentSource(browser, url, postDataBytes, headers);
                    string errorMessage = "";
                    // viewToTest is used only in the error message; the page actually opened is
                    // the assets project's Library path.
                    WebView.ViewID viewToTest = WebView.ViewID.VNAsset_Home;
                    if (response.Contains("DASHBOARD_TITLE"))
                    {
                        MqEventLog.LogInformation(string.Format("Logon successful using {0}", url));
                        url = MqUtilsNET.URI.Combine(new string[] { serverHost, "/connect", "vz", ((int)ProjectID.Assets).ToString(), "Library" });
                        response = LoadPage_GetDocumentSource(browser, url, null, "");
                        // The view counts as opened when the HTML sets m_lngProjID to the assets
                        // project ID.
                        if (response.Contains("m_lngProjID=\"" + ((int)ProjectID.Assets).ToString()))
                        {
                            testIsOK = true;
                            MqEventLog.LogInformation("......test passed OK");
                        }
                        else
                        {
                            errorMessage = string.Format("\nWas able to log in but could not open the web view {0}", viewToTest);
                        }
                    }
                    else
                    {
                        errorMessage = "\nCould not pass the first logon page.";
                        MqEventLog.LogWarning(string.Format("{0}. Got \n {1}", errorMessage, response));
                    }

                    // Sent on both failure paths, with errorMessage telling which page failed.
                    if (testIsOK == false)
                    {
                        // Generate notifications using Venus Alert
                        SystemNotification notif = new SystemNotification(session);
                        SystemNotification.SystemNotificationParams p = new SystemNotification.SystemNotificationParams();
                        p.Category = Category.Web_Gateway_and_Mail_IIS_Server;
                        p.Subcategory = Subcategory.Not_Specified;
                        p.Description = string.Format("Could not log in to {0} {1}", serverHost, errorMessage);
                        p.Summary = string.Format("Could not log in to {0}. Please attend.", serverHost);
                        notif.Send(p);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Polls once per second for up to 30 seconds. Interactive is accepted as well as Complete,
        /// so the text can be read before the page finishes loading. Returns an empty string on
        /// timeout or exception.
        /// </summary>
        private string LoadPage_GetDocumentSource(WebBrowser browser, string url, byte[] postDataBytes, string headers)
        {
            string ret = "";
            bool gotResponse = false;
            try
            {
                MqEventLog.LogInformation(string.Format("Navigating to {0}", url));
                browser.Navigate(url, "", postDataBytes, headers);
                for (int i = 0; i < 30; i++)
                {
                    // Pumps messages so the browser can make progress on this thread. Without it,
                    // ReadyState would not advance while this loop sleeps, and it would still hold
                    // the previous page's state when read.
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(1000);
                    if (browser.ReadyState == WebBrowserReadyState.Complete || browser.ReadyState == WebBrowserReadyState.Interactive)
                    {
                        ret = browser.DocumentText;
                        gotResponse = true;
                        break;
                    }
                }
                if (!gotResponse)
                {
                    MqEventLog.LogInformation(string.Format("Could not load page {0}, State: {1}", url, browser.ReadyState));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// One browser is reused for every host. Each TestLogon call catches its own exceptions, so
        /// one failing host does not stop the loop.
        /// </summary>
        internal void TestCustomerVZLogons(MqCensusSessionCore session)
        {
            try
            {
                // If the query fails, null comes back and reading Length throws into the catch
                // below, so no host is tested.
                string[] serverHosts = GetCustomerURLsFromLocalServer(session);
                MqEventLog.LogInformation(string.Format("Processing {0} customer URLs (active and hosted)", serverHosts.Length));
                using WebBrowser browser = new WebBrowser();
                browser.ScriptErrorsSuppressed = true;
                int i = 0;
                foreach (string serverHost in serverHosts)
                {
                    ++i;
                    MqEventLog.LogInformation(string.Format("{0} Testing the logon in the server {1}", i, serverHost));
                    TestLogon(serverHost, session, browser);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Queries the resources project's main table for the URL column. It keeps active assets
        /// that have a URL, have host type Our_Servers and are not of the excluded asset type.
        /// Returns null if any step throws.
        /// </summary>
        private string[] GetCustomerURLsFromLocalServer(MqCensusSessionCore session)
        {
            string [] urls = null;
            try
            {
                VNProject resourcesProject = session.Projects.GetResourcesProject();
                SQLStatementBuilder sb = new SQLStatementBuilder();
                Field URLField = resourcesProject.Fields.GetField(DtsFields.URL);
                Field HostTypeField = resourcesProject.Fields.GetField(DtsFields.VNAsset_URL_Host_Type);
                sb.Select (resourcesProject.MainDataTable, 0, URLField.Name);
                sb.AddCondition_IsNotNull(URLField.Name);
                sb.AddEqualCondition(Asset.DtsFields.Status, AssetStatus.Active);
                sb.AddEqualCondition(HostTypeField.Name, (int) URLHostType.Our_Servers);
                sb.AddNotEqualCondition(Asset.DtsFields.AssetType, AssetTypes.Dominion_Software);
                urls = resourcesProject.DataStore().ExecuteScalarList(sb.GetSQL());
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return urls;
        }
    }
}
