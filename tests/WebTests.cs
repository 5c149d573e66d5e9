/*
 * Checks of the web logon monitors. The first runs the health monitor against a gateway stub on
 * loopback and flips its token reply between success and failure. The other two run the UI tester
 * against .invalid host names, which never resolve, and check the event log and the notification
 * rows. Gateway starts an HttpListener on a free port and answers each request on a background
 * thread through Answer, which keeps session state only in the sid cookie it sets at logon.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MqCenCore;
using Xunit;

namespace VNConfigUtils.Tests
{
    /// <summary>Web logon checks. TestVZUI's tests need a display (xvfb-run); Mono's WebBrowser loads no page, so each page waits out its 30 seconds.</summary>
    public class WebTests
    {
        [Fact]
        public void LogonCheck_LogsOnThroughTheGatewayAndNamesTheFailingStep()
        {
            TestSession.Open(out _);
            // The lambda passed to Gateway captures tokenStatus, so assigning it later changes the
            // running stub's token reply without restarting it.
            int tokenStatus = 200;
            using (Gateway(() => tokenStatus, out string url))
            {
                Assert.True(new VZRemoteHealthMonitor().TestLogon_OneURL(url + "connect/", out string msg));
                Assert.Equal("", msg);
                tokenStatus = 503;
                // With the token request answered 503, the monitor is expected to fail and report
                // the token URL and the status name.
                Assert.False(new VZRemoteHealthMonitor().TestLogon_OneURL(url + "connect/", out msg));
                Assert.Equal("Error calling " + url + "operator/ /GetVZSessToken.asp. HTTP Response: ServiceUnavailable", msg);
            }
        }

        [Fact]
        public void GatewayLogon_PageNotLoaded_SendsNotification()
        {
            var session = TestSession.Open(out string folder);

            // No page loads for a .invalid host, so the first logon page is expected to fail.
            new TestVZUI().TestLogon("acme.gateway.invalid", session);

            Assert.Contains("Testing logon using https://acme.gateway.invalid/connect/validatelogon.asp?State=1", File.ReadAllText(Path.Combine(folder, "EventLog.txt")));
            // One notification is expected, in category 1 and subcategory 0, naming the host in
            // its summary and the failing step in its description.
            Assert.Equal(new[] { "1|0|Could not log in to https://acme.gateway.invalid. Please attend.|Could not log in to https://acme.gateway.invalid \nCould not pass the first logon page." },
                Notifications(session));
        }

        [Fact]
        public void CustomerLogons_TestsActiveHostedURLsWithADot()
        {
            var session = TestSession.Open(out string folder);
            var assets = session.Projects.GetResourcesProject();
            void Add(int id, string url, int hostType, AssetStatus status, int assetType)
            {
                var values = assets.FieldValuesToSave();
                values.Add(DtsFields.URL, url);
                values.Add(DtsFields.VNAsset_URL_Host_Type, hostType);
                values.Add(Asset.DtsFields.Status, status);
                values.Add(Asset.DtsFields.AssetType, assetType);
                assets.Records.Update(id, values);
            }
            // Records 2 to 5 each differ from record 1 in one value: no dot, status InUse, host
            // type 2, or another asset type. The log is expected to count 2 URLs, but only record
            // 1's failure is expected as a notification.
            Add(1, "https://one.gateway.invalid", (int)URLHostType.Our_Servers, AssetStatus.Active, 2);
            Add(2, "nodot", (int)URLHostType.Our_Servers, AssetStatus.Active, 2);
            Add(3, "https://inuse.gateway.invalid", (int)URLHostType.Our_Servers, AssetStatus.InUse, 2);
            Add(4, "https://elsewhere.gateway.invalid", 2, AssetStatus.Active, 2);
            Add(5, "https://own.gateway.invalid", (int)URLHostType.Our_Servers, AssetStatus.Active, (int)AssetTypes.Dominion_Software);

            new TestVZUI().TestCustomerVZLogons(session);

            Assert.Contains("Processing 2 customer URLs", File.ReadAllText(Path.Combine(folder, "EventLog.txt")));
            // Only the summary, the third pipe-separated part, is compared.
            Assert.Equal(new[] { "Could not log in to https://one.gateway.invalid. Please attend." }, Notifications(session).Select(n => n.Split('|')[2]));
        }

        /// <summary>
        /// Every notification row is read as one pipe-joined string, in id order.
        /// </summary>
        static string[] Notifications(MqCensusSessionCore session) =>
            session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore()
                .ExecuteQuery("SELECT nCategory || '|' || nSubcategory || '|' || tSummary || '|' || tDescription FROM tblSystemNotification ORDER BY nID")
                .Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();

        /// <summary>A web gateway on loopback: logon sets a session cookie, which the token and the operator logon need.</summary>
        static HttpListener Gateway(Func<int> tokenStatus, out string url)
        {
            // Port 0 makes the system pick a free port. It is read and then released so
            // HttpListener can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(url);
            listener.Start();
            // tokenStatus() is read anew for each request. When the test's using block disposes
            // the listener, GetContext throws and the loop ends, and any exception is caught so
            // one failed request does not stop the thread.
            new Thread(() =>
            {
                while (listener.IsListening)
                    try { Answer(listener.GetContext(), tokenStatus()); }
                    catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context, int tokenStatus)
        {
            var request = context.Request;
            // The whole body is read as the form, so the cases below compare the exact URL-encoded
            // string the client sent.
            string form = new StreamReader(request.InputStream).ReadToEnd();
            // inSession is true only when the client sends back the sid cookie that the logon case
            // sets.
            bool inSession = request.Cookies["sid"]?.Value == "s1";
            int status = 404;
            string body = "";
            // Requests are routed on method and path. Anything unmatched gets 404 with an empty
            // body.
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /connect/validatelogon.asp":
                    // Logon succeeds only for this exact form with State=1, but the cookie is set
                    // even when the reply is 401.
                    status = form == "UserName=admin&Password=&LogonType=3" && request.QueryString["State"] == "1" ? 200 : 401;
                    context.Response.AppendHeader("Set-Cookie", "sid=s1; path=/");
                    break;
                case "GET /operator/GetVZSessToken.asp":
                    // The test's status is used only within a session for the admin user. The body
                    // t1 is what the operator logon expects back as Auth.
                    status = inSession && request.QueryString["UserName"] == "admin" ? tokenStatus : 401;
                    body = "t1";
                    break;
                case "POST /operator/GetVZSessToken.asp":
                    status = 200;
                    break;
                case "POST /operator/validatelogon.asp":
                    status = 200;
                    // Only the exact form carrying Auth=t1 within a session gets a body naming the
                    // current user. Otherwise the reply is 200 with an empty body.
                    if (inSession && form == "State=1;2&redirect=0&Auth=t1&View=HelpDesk%2FHelpDesk")
                        body = "var m_strCurrentUser=\"admin\";";
                    break;
            }
            // The status is set before anything is written, because the headers go out with the
            // first write. Disposing the writer closes the stream and ends the response.
            context.Response.StatusCode = status;
            using (var writer = new StreamWriter(context.Response.OutputStream))
                writer.Write(body);
        }
    }
}
