// Stand-in for the product framework's HTTP client, URLs, virtual directories and system notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MqCenCore;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>A notification to the staff: a row of tblSystemNotification in the configuration project, and a log warning.</summary>
    public class SystemNotification
    {
        public class SystemNotificationParams
        {
            public VZClientVNS.Category Category { get; set; }
            public VZClientVNS.Subcategory Subcategory { get; set; }
            public string Summary { get; set; }
            public string Description { get; set; }
        }

        readonly MqCensusSessionCore _session;

        public SystemNotification(MqCensusSessionCore session) { _session = session; }

        public void Send(SystemNotificationParams parameters)
        {
            var store = _session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore();
            store.NonQuery("CREATE TABLE IF NOT EXISTS tblSystemNotification (nID INTEGER PRIMARY KEY, nCategory INTEGER, nSubcategory INTEGER, tSummary TEXT, tDescription TEXT, dDate TEXT)");
            store.NonQuery("INSERT INTO tblSystemNotification (nCategory, nSubcategory, tSummary, tDescription, dDate) VALUES (@p0, @p1, @p2, @p3, @p4)",
                parameters.Category, parameters.Subcategory, parameters.Summary, parameters.Description, DateTime.Now);
            MqEventLog.LogWarning(string.Format("Notification ({0}, {1}): {2} {3}", parameters.Category, parameters.Subcategory, parameters.Summary, parameters.Description));
        }
    }

    public class WebView
    {
        public enum ViewID { Operator, VNAsset_Home }
    }

    public static class VirtualDir
    {
        /// <summary>The web gateway's default virtual directory of the view.</summary>
        public static string GetDefVDForView(WebView.ViewID view) => view == WebView.ViewID.Operator ? "operator" : "vz";
    }

    public class RESTRequestObjects
    {
        public class Param
        {
            public string ID { get; set; }
            public string Val { get; set; }
        }
    }
}

namespace MqUtilsNET
{
    /// <summary>HTTP requests to resources under BaseURL; each request sets the caller's status to the answer's.</summary>
    public class HTTPClient
    {
        public class HTTPItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        readonly CookieContainer _cookies = new CookieContainer();
        readonly List<string> _parameters = new List<string>();

        public HTTPClient(string baseURL) { BaseURL = baseURL; }
        public string BaseURL { get; set; }

        /// <summary>When set, the cookies that answers set are sent with the following requests.</summary>
        public bool SaveResponseCookie { get; set; }

        /// <summary>A form value for the next Post&lt;T&gt;, sent as given (already encoded).</summary>
        public void AddParameter(string name, string value) => _parameters.Add(name + "=" + value);

        /// <summary>GETs the resource with the items as query values; returns the body.</summary>
        public string Get(string resource, ref HttpStatusCode statusCode, params HTTPItem[] items) =>
            Send("GET", resource + (items.Length == 0 ? "" : (resource.Contains("?") ? "&" : "?") + Form(items.Select(i => Tuple.Create(i.Name, i.Value)))), null, ref statusCode);

        /// <summary>POSTs the parameters added so far as a form, then forgets them; returns the body.</summary>
        public T Post<T>(string resource, ref HttpStatusCode statusCode)
        {
            string form = string.Join("&", _parameters);
            _parameters.Clear();
            return (T)Convert.ChangeType(Send("POST", resource, form, ref statusCode), typeof(T));
        }

        /// <summary>POSTs the data object's public properties as a form; returns the body.</summary>
        public string Post(string resource, object data, ref HttpStatusCode statusCode) =>
            Send("POST", resource, Form(data.GetType().GetProperties().Select(p => Tuple.Create(p.Name, MqCenUtils.IfNull(p.GetValue(data))))), ref statusCode);

        static string Form(IEnumerable<Tuple<string, string>> values) =>
            string.Join("&", values.Select(v => Uri.EscapeDataString(v.Item1) + "=" + Uri.EscapeDataString(v.Item2 ?? "")));

        /// <summary>An answer with an error status is returned like any other; a request that gets no answer throws.</summary>
        string Send(string method, string resource, string form, ref HttpStatusCode statusCode)
        {
            var request = (HttpWebRequest)WebRequest.Create(URI.Combine(new[] { BaseURL, resource }));
            request.Method = method;
            if (SaveResponseCookie)
                request.CookieContainer = _cookies;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.ContentType = "application/x-www-form-urlencoded";
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                statusCode = response.StatusCode;
                return reader.ReadToEnd();
            }
        }
    }

    public class URI
    {
        readonly string _url;

        public URI(string url) { _url = url; }

        /// <summary>The parts joined by single slashes.</summary>
        public static string Combine(string[] parts) => string.Join("/", parts.Select(p => p.Trim('/')));

        /// <summary>The first label of a host of three labels or more (acme of acme.example.com), else "".</summary>
        public string GetSubDomain()
        {
            string[] labels = new Uri(_url).Host.Split('.');
            return labels.Length > 2 ? labels[0] : "";
        }
    }
}
