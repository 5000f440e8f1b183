/*
 * Keeps one shared connection object per server URL, created on first request and reused
 * afterwards. GetServer checks the dictionary under a lock, connects outside the lock, then checks
 * again under the lock before storing the new connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rt2XmlCmnSvr.Utilities;

namespace Rt2XmlCmnSvr
{
    internal class COpcServerMgt
    {
        /// <summary>
        /// A URL that is already registered returns the stored server. Otherwise a new one is
        /// initialized outside the lock, so a slow connect does not block lookups of other URLs.
        /// </summary>
        public COpcDaServer GetServer(string sUrl)
        {
            COpcDaServer theOpcServer = null;

            lock (this)
            {
                if (m_OpcServers.ContainsKey(sUrl))
                {
                    // return existing serverObject connected to URL
                    theOpcServer = m_OpcServers[sUrl];
                }
            }

            if (theOpcServer == null)
            {
                // new serverObject on this URL
                theOpcServer = new COpcDaServer();
                int hResult = theOpcServer.Initialize(sUrl);

                if ((theOpcServer != null) && (theOpcServer.IsConnected))
                {
                    lock (this)
                    {
                        // Another caller may have registered the same URL while this one was
                        // connecting; its entry wins and is returned.
                        if (m_OpcServers.ContainsKey(sUrl))
                        {
                            Tracer.TraceError("COpcServerMgt.GetServer, server {0} released", sUrl);
                            theOpcServer = m_OpcServers[sUrl];
                        }
                        else
                        {
                            m_OpcServers[sUrl] = theOpcServer;
                            // The ID is the dictionary count after insertion, so the first server
                            // stored gets ID 1.
                            theOpcServer.ID = (uint)m_OpcServers.Count;
                            Tracer.Trace0("COpcServerMgt.GetServer added server {0} with URL = '{1}'", m_OpcServers.Count, sUrl);
                        }
                    }
                }
                else
                {
                    theOpcServer = null;
                    // Throws the COM error matching hResult; a success code throws nothing, and
                    // null is returned.
                    Marshal.ThrowExceptionForHR(hResult);
                }
            }

            return (theOpcServer);
        }

        public static COpcServerMgt TheOpcServerMgt => m_TheOpcServerMgt;

        private Dictionary<string, COpcDaServer> m_OpcServers = new Dictionary<string, COpcDaServer>();
        private static COpcServerMgt m_TheOpcServerMgt = new COpcServerMgt();
    }
}
