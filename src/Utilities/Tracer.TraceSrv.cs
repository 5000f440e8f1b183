using System;
using Siemens.SOPCCMNTRACESRV_Lib;

namespace Rt2XmlCmnSvr.Utilities
{
	/// <summary>
	/// Trace utility class: the trace server every trace goes through
	/// </summary>
	internal partial class Tracer
	{
		/// <summary>
		/// the trace server, created on first use; the trace settings it hands on reach m_TraceData
		/// </summary>
		private static CmnTraceServerClass TraceSrv
		{
			get
			{
				// The lock makes concurrent first calls build one server and hook the settings
				// handler only once.
				lock (typeof(Tracer))
				{
					if (m_TraceServer == null)
					{
						m_TraceServer = new CmnTraceServerClass();
						m_TraceServer.OnSettingsChanged += new _ICmnTraceServerEvents_OnSettingsChangedEventHandler(OnSettingsChangedEventHandler);
					}
					return m_TraceServer;
				}
			}
		}
	}
}
