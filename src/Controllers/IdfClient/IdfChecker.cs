using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// Asks the IDF service for the solutions of product instances and probes their online state
    /// </summary>
    public class IdfChecker
    {
        /// <summary>
        /// Both timeouts are in milliseconds: 3 s for each device probe and 30 s for each service
        /// request. Each applies to the connect and to every read.
        /// </summary>
        private const int ProbeTimeout = 3000;
        private const int ServiceTimeout = 30000;

        private readonly string _serviceUrl;
        private readonly bool _useProxy;
        private readonly IWebProxy _proxy;
        private readonly bool _isLedm;
        private readonly Func<bool> _isCancelled;

        /// <summary>
        /// Initializes a new instance of the <see cref="IdfChecker"/> class
        /// </summary>
        /// <param name="serviceUrl">The address of the IDF service</param>
        /// <param name="useProxy">Whether requests go through the proxy</param>
        /// <param name="proxy">The <see cref="IWebProxy"/></param>
        /// <param name="isLedm">Whether devices are probed through their LEDM status page</param>
        /// <param name="isCancelled">Answers true when the run is cancelled</param>
        public IdfChecker(string serviceUrl, bool useProxy, IWebProxy proxy, bool isLedm, Func<bool> isCancelled)
        {
            _serviceUrl = serviceUrl;
            _useProxy = useProxy;
            _proxy = proxy;
            _isLedm = isLedm;
            _isCancelled = isCancelled;
        }

        /// <summary>
        /// Finds the solutions and online state of each product instance
        /// </summary>
        /// <param name="param">The <see cref="IdfClientParams"/></param>
        /// <returns>One result a product instance, in order; null when cancelled</returns>
        public List<IdfCheckedResult> FindSolutions(IdfClientParams param)
        {
            List<IdfCheckedResult> results = new List<IdfCheckedResult>();
            foreach (ProductInstance prodInstance in param.ProductInstances)
            {
                // Cancellation is checked before the probe and again before the service call,
                // because each can block up to its timeout. A cancelled run gives null, not
                // partial results.
                if (_isCancelled())
                {
                    return null;
                }
                string instance = prodInstance.Instance;
                IdfCheckedResult result = new IdfCheckedResult();
                result.ProductInstance = instance + (IsOnline(instance) ? "&isonline=online" : "&isonline=offline");

                if (_isCancelled())
                {
                    return null;
                }
                try
                {
                    // The instance is escaped because it carries its own '?', '&' and '='.
                    // Services are joined with commas, e.g. "services=SFS,CQS".
                    string url = _serviceUrl + "?services=" + string.Join(",", param.Services) + "&productinstance=" + Uri.EscapeDataString(instance);
                    // On any failure SfsResult stays null, but the result is still added, so the
                    // online state survives an unreachable service.
                    result.SfsResult = new JavaScriptSerializer().Deserialize<List<SfsResult>>(Get(url, ServiceTimeout));
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("IDF service request failed: " + ex.Message);
                    }
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// A device is online when it answers an HTTP GET at its address within the probe timeout
        /// </summary>
        private bool IsOnline(string instance)
        {
            // Only http addresses are probed. Anything else counts as offline without sending a
            // request.
            if (!instance.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int pos = instance.IndexOf('?');
            string address = pos > 0 ? instance.Substring(0, pos) : instance;
            try
            {
                Get(address + (_isLedm ? "/DevMgmt/ProductStatusDyn.xml" : "/"), ProbeTimeout);
                return true;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                ex.Response.Close();
                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(address + " is offline: " + ex.Message);
                }
                return false;
            }
        }

        private string Get(string url, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            // A null proxy sends the request directly rather than through the default proxy.
            request.Proxy = _useProxy ? _proxy : null;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
