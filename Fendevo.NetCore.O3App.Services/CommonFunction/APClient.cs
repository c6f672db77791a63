/*
 * Builds a SOAP client for an AP web service whose address is assembled from the server, port and
 * path held in ODKContext. The parameterless constructor starts from APServerURL and lets GetURL
 * rebuild the address, while the string constructor normalizes a caller-supplied host instead.
 * Both create the client at once, with 20000000-byte buffer and message limits and cookies
 * enabled. The address is kept as a Uri behind Url, and Service hands out the client, building one
 * with a default binding only if none exists.
 */
using System;
using System.ServiceModel;
using APServerClient.APServiceReference;
using ODK.WPF.Helper;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public class APClient
    {
        APServiceSoapClient _Service;
        Uri uri;

        public APClient()
        {
            Url = GetURL(APServerURL + "ODKV60/AP/APService.asmx");
            var binding = new BasicHttpBinding();
            binding.MaxBufferSize = 20000000;
            binding.MaxBufferPoolSize = 20000000;
            binding.MaxReceivedMessageSize = 20000000;
            binding.AllowCookies = true;
            var endpoint = new EndpointAddress(Url);

            _Service = new APServerClient.APServiceReference.APServiceSoapClient(binding, endpoint);
        }

        public APClient(string URL)
        {
            string url;

            if (string.IsNullOrEmpty(URL))
            {
                url = GetURL(APServerURL + "ODKV60/AP/APService.asmx");
            }
            else
            {
                if (URL.LastIndexOf('/') == URL.Length - 1)
                    url = TypeExtend.Left(URL, URL.Length - 1);
                else
                    url = URL;

                if (url.IndexOf("://") < 0)
                    url = "http://" + url;

                if (string.IsNullOrEmpty(ODK.WPF.Helper.ODKContext.APPath))
                    url += "/ODKV60/AP/APService.asmx";
                else
                    url = url + "/" + ODK.WPF.Helper.ODKContext.APPath + "/AP/APService.asmx";
            }

            Url = url;
            var binding = new BasicHttpBinding();
            binding.MaxBufferSize = 20000000;
            binding.MaxBufferPoolSize = 20000000;
            binding.MaxReceivedMessageSize = 20000000;
            binding.AllowCookies = true;
            var endpoint = new EndpointAddress(url);
            _Service = new APServerClient.APServiceReference.APServiceSoapClient(binding, endpoint);
        }

        protected virtual string GetURL(string WebServiceURL)
        {
            var serviceUri = new Uri(WebServiceURL);

            if (IsRunTime)
            {
                string url;

                if (string.IsNullOrEmpty(ODK.WPF.Helper.ODKContext.APPath))
                    url = APServerURL + "/ODKV60/AP/" + serviceUri.Segments[serviceUri.Segments.GetLength(0) - 1];
                else
                    url = APServerURL + ODK.WPF.Helper.ODKContext.APPath + "/AP/" + serviceUri.Segments[serviceUri.Segments.GetLength(0) - 1];

                return url;
            }

            // When a subclass overrides IsRunTime to return false, the address is returned
            // unchanged.
            return WebServiceURL;
        }

        protected virtual string APServerURL
        {
            get
            {
                string url;

                if (ODK.WPF.Helper.ODKContext.APServer.LastIndexOf('/') == ODK.WPF.Helper.ODKContext.APServer.Length - 1)
                    url = "http://" + TypeExtend.Left(ODK.WPF.Helper.ODKContext.APServer, ODK.WPF.Helper.ODKContext.APServer.Length - 1);
                else
                    url = "http://" + ODK.WPF.Helper.ODKContext.APServer;

                if (ODK.WPF.Helper.ODKContext.APPPort != 80)
                    url = url + ":" + ODK.WPF.Helper.ODKContext.APPPort.ToStringEx() + "/";
                else
                    url += "/";

                return url;
            }
        }

        public APServiceSoapClient Service
        {
            get
            {
                if (_Service == null)
                {
                    Url = GetURL(Url);
                    var binding = new BasicHttpBinding();
                    var endpoint = new EndpointAddress(Url);
                    _Service = new APServerClient.APServiceReference.APServiceSoapClient(binding, endpoint);
                }

                return _Service;
            }
        }

        public string Url
        {
            get
            {
                // Returns an empty string until an address has been assigned; the setter parses
                // with Uri, so a null or relative value throws.
                if (uri != null)
                    return uri.ToString();

                return string.Empty;
            }
            set
            {
                uri = new Uri(value);
            }
        }

        public virtual bool IsRunTime
        {
            get
            {
                return true;
            }
        }
    }
}
