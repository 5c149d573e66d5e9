// Stand-in for the product framework's HTTP client, URLs, virtual directories and system notifications.
using System;
using System.Net;
using MqCenCore;

namespace MqCenCore
{
    public class SystemNotification
    {
        public class SystemNotificationParams
        {
            public VZClientVNS.Category Category { get; set; }
            public VZClientVNS.Subcategory Subcategory { get; set; }
            public string Summary { get; set; }
            public string Description { get; set; }
        }

        public SystemNotification(MqCensusSessionCore session) { }
        public void Send(SystemNotificationParams parameters) => throw new NotImplementedException();
    }

    public class WebView
    {
        public enum ViewID { Operator, VNAsset_Home }
    }

    public static class VirtualDir
    {
        public static string GetDefVDForView(WebView.ViewID view) => throw new NotImplementedException();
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
    public class HTTPClient
    {
        public class HTTPItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        public HTTPClient(string baseURL) { BaseURL = baseURL; }
        public string BaseURL { get; set; }
        public bool SaveResponseCookie { get; set; }
        public void AddParameter(string name, string value) => throw new NotImplementedException();
        public string Get(string resource, ref HttpStatusCode statusCode, params HTTPItem[] items) => throw new NotImplementedException();
        public T Post<T>(string resource, ref HttpStatusCode statusCode) => throw new NotImplementedException();
        public string Post(string resource, object data, ref HttpStatusCode statusCode) => throw new NotImplementedException();
    }

    public class URI
    {
        public URI(string url) => throw new NotImplementedException();
        public static string Combine(string[] parts) => throw new NotImplementedException();
        public string GetSubDomain() => throw new NotImplementedException();
    }
}
