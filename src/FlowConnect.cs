/*
 * Fetches the remote preference list from a server given as a host name or URL. GetPreferences
 * normalizes the address and probes it with IsHttps to choose http or https. It then stores the
 * normalized address back in FlowServer and calls the RemotePreferences web service over a basic
 * HTTP binding. Neither method throws: failures are kept in GetPreferencesException and
 * GetIsHttpsException, which GetPreferences resets on each call, and an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Net;

namespace ReaderUtils
{
    public class FlowConnect
    {
        public string FlowServer { get; set; }
        /// <summary>
        /// Appended directly to the normalized server address, whose trailing slashes have been
        /// removed, to form the service URL.
        /// </summary>
        public string FlowEndpoint = "/FlowCode/Preferences/RemotePreferences.svc";

        public Exception GetPreferencesException { get; private set; }
        public Exception GetIsHttpsException { get; private set; }

        public FlowConnect(string flowServer)
        {
            FlowServer = flowServer;
        }

        public ICollection<FlowPreferenceItem> GetPreferences()
        {
            ICollection<FlowPreferenceItem> prefKeyList = new List<FlowPreferenceItem>();

            try
            {
                this.GetPreferencesException = null;
                this.GetIsHttpsException = null;

                string validServer = FlowServer.TrimEnd(new char[] { '/' });

                if (!FlowServer.StartsWith("http://") && !FlowServer.StartsWith("https://"))
                {
                    validServer = string.Format("http://{0}", validServer);
                }

                bool isHttps = IsHttps(validServer);

                if (isHttps)
                {
                    validServer = validServer.Replace("http://", "https://");
                }

                FlowServer = validServer;
                
                EndpointAddress endpointAddress = new EndpointAddress(string.Format("{0}{1}", validServer, FlowEndpoint));

                if (endpointAddress != null)
                {
                    BasicHttpBinding basicHttpBinding = new BasicHttpBinding();

                    if (basicHttpBinding != null)
                    {
                        // The open, send, receive and close steps each get 30 seconds; transport
                        // security is used only when the probe found https.
                        basicHttpBinding.CloseTimeout = new TimeSpan(0, 0, 30);
                        basicHttpBinding.OpenTimeout = new TimeSpan(0, 0, 30);
                        basicHttpBinding.ReceiveTimeout = new TimeSpan(0, 0, 30);
                        basicHttpBinding.SendTimeout = new TimeSpan(0, 0, 30);
                        basicHttpBinding.Security.Mode = BasicHttpSecurityMode.None;

                        if (isHttps)
                        {
                            basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
                        }

                        using (FlowRemotePreferences.RemotePreferencesClient client = new FlowRemotePreferences.RemotePreferencesClient(basicHttpBinding, endpointAddress))
                        {
                            if (client != null)
                            {
                                prefKeyList = client.GetPreferenceKeys().Select(x => new FlowPreferenceItem(x.KeyGroupName, x.KeyName, x.KeyValue)).ToList();

                                client.Close();
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                this.GetPreferencesException = ex;
            }

            return prefKeyList;
        }

        /// <summary>
        /// Sends a HEAD request with a 3-second timeout and without following redirects. It returns
        /// true if the response URI is https or a Location header starts with "https". Any
        /// exception, such as a timeout or an error status, is stored in GetIsHttpsException and
        /// treated as plain http.
        /// </summary>
        private bool IsHttps(string url)
        {
            bool isHttps = false;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 3000;
                request.AllowAutoRedirect = false;
                request.Method = "HEAD";

                using (WebResponse response = request.GetResponse())
                {
                    isHttps = response.ResponseUri.Scheme == Uri.UriSchemeHttps;

                    // follow any redirects
                    if (!isHttps && response.Headers["Location"] != null)
                    {
                        isHttps = response.Headers["Location"].StartsWith(Uri.UriSchemeHttps);
                    }
                }

                return isHttps;
            }
            catch (Exception ex)
            {
                this.GetIsHttpsException = ex;

                return false;
            }
        }
    }
}
