/*
 * Builds SOAP clients for an APService.asmx web service, from the server, port and path settings
 * in ODKContext or from an address the caller supplies. Both constructors work out an endpoint
 * string and store it through the Url property, which parses it into the private Uri field. They
 * then create the client over a BasicHttpBinding whose buffer and message limits are raised to
 * 20000000 bytes, with cookies allowed. The Service property hands out that client and builds one
 * itself, with a default binding, only when the field is null. GetURL and APServerURL are virtual,
 * and IsRunTime decides whether GetURL rewrites an address or passes it through.
 */
using APServerClient.APServiceReference;
using ODK.WPF.Helper;
using System;
using System.ServiceModel;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public class APClient
    {
        private APServerClient.APServiceReference.APServiceSoapClient _Service;
        public APServerClient.APServiceReference.APServiceSoapClient Service
        {
            get
            {
                // A client created here uses a plain BasicHttpBinding, so it keeps the binding's
                // default buffer and message sizes, not the 20000000-byte limits the constructors
                // set.
                if (_Service == null)
                {
                    // Url reads as an empty string while the Uri field is null, so this makes
                    // GetURL build the default address from APServerURL.
                    Url = GetURL(Url);
                    BasicHttpBinding HTTPBinding = new BasicHttpBinding();
                    EndpointAddress point = new EndpointAddress(Url);
                    _Service = new APServerClient.APServiceReference.APServiceSoapClient(HTTPBinding, point);
                }
                return _Service;
            }
        }

        /// <summary>
        /// Parsed endpoint behind the Url property; it stays null until Url is first assigned.
        /// </summary>
        private Uri uri;
        public APClient()
        {
            Url = GetURL(Url);
            BasicHttpBinding HTTPBinding = new BasicHttpBinding();
            // In buffered mode BasicHttpBinding requires MaxBufferSize to equal
            // MaxReceivedMessageSize, so the limits are raised together and a reply of up to
            // 20000000 bytes fits.
            HTTPBinding.MaxBufferSize = 20000000;
            HTTPBinding.MaxBufferPoolSize = 20000000;
            HTTPBinding.MaxReceivedMessageSize = 20000000;
            HTTPBinding.AllowCookies = true;
            EndpointAddress point = new EndpointAddress(Url);
            _Service = new APServerClient.APServiceReference.APServiceSoapClient(HTTPBinding, point);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="URL"></param>
        public APClient(string URL)
        {
            string finalURL;
            if (string.IsNullOrEmpty(URL))
            {
                finalURL = GetURL(Url);
            }
            else
            {
                // Only one trailing slash is dropped, so 'host/' and 'host' lead to the same
                // endpoint.
                if (URL.LastIndexOf('/') == URL.Length - 1)
                {
                    finalURL = URL.Left(URL.Length - 1);
                }
                else
                {
                    finalURL = URL;
                }
                // A bare host gets an http scheme; an address that already names a scheme keeps
                // it.
                if (finalURL.IndexOf("://") < 0)
                {
                    finalURL = "http://" + finalURL;
                }
                if (string.IsNullOrEmpty(ODKContext.APPath))
                {
                    finalURL = finalURL + "/ODKV60/AP/APService.asmx";
                }
                else
                {
                    finalURL = finalURL + "/" + ODKContext.APPath + "/AP/APService.asmx";
                }
            }
            // Stored through Url so the Uri field matches the endpoint; an address the Uri class
            // can't parse throws here, before any client exists.
            this.Url = finalURL;
            BasicHttpBinding HTTPBinding = new BasicHttpBinding();
            HTTPBinding.MaxBufferSize = 20000000;
            HTTPBinding.MaxBufferPoolSize = 20000000;
            HTTPBinding.MaxReceivedMessageSize = 20000000;
            HTTPBinding.AllowCookies = true;
            EndpointAddress point = new EndpointAddress(finalURL);
            _Service = new APServerClient.APServiceReference.APServiceSoapClient(HTTPBinding, point);
        }

        /// <summary>
        /// An empty input is first replaced by the default service address and then parsed. At run
        /// time only the last path segment, the .asmx file name, is kept and placed under
        /// APServerURL and the APPath folder, or under ODKV60 when APPath is empty, so the input's
        /// host and folders are dropped. Otherwise the input comes back unchanged.
        /// </summary>
        protected virtual string GetURL(string WebServiceURL)
        {
            if (string.IsNullOrEmpty(WebServiceURL))
            {
                WebServiceURL = APServerURL + "AP/APService.asmx";
            }
            // This local shadows the class's uri field, which stays untouched; a relative or
            // malformed address makes the Uri constructor throw.
            Uri uri = new Uri(WebServiceURL);
            if (IsRunTime)
            {
                string URL;
                if (string.IsNullOrEmpty(ODKContext.APPath))
                {
                    URL = APServerURL + "/ODKV60/AP/" + uri.Segments[uri.Segments.GetLength(0) - 1];
                }
                else
                {
                    URL = APServerURL + ODKContext.APPath + "/AP/" + uri.Segments[uri.Segments.GetLength(0) - 1];
                }
                return URL;
            }
            else
                return WebServiceURL;
        }

        protected virtual string APServerURL
        {
            get
            {
                string finalURL;
                if (ODKContext.APServer.LastIndexOf('/') == ODKContext.APServer.Length - 1)
                {
                    finalURL = "http://" + ODKContext.APServer.Left(ODKContext.APServer.Length - 1);
                }
                else
                {
                    finalURL = "http://" + ODKContext.APServer;
                }
                if (ODKContext.APPPort != 80)
                {
                    finalURL = finalURL + ":" + ODKContext.APPPort.ToStringEx() + "/";
                }
                else
                {
                    finalURL = finalURL + "/";
                }

                return finalURL;
            }
        }
        /// <summary>
        /// Always true here, so GetURL rewrites every address unless a subclass overrides this.
        /// </summary>
        public virtual bool IsRunTime
        {
            get { return true; }
        }

        /// <summary>
        /// The getter returns an empty string while unset; the setter parses the value into a new
        /// Uri, so a null, empty or relative value throws.
        /// </summary>
        public string Url
        {
            get
            {
                if (uri != null)
                {
                    return uri.ToString();
                }
                return string.Empty;
            }
            set
            {
                uri = new Uri(value);

            }
        }

    }
}
