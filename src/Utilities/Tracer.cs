/*
 * Formats trace messages and forwards them to TraceSrv.Trace, with a fixed level for each method
 * family. Trace0 and TraceError use 0, ToplevelCall entry and exit use 20, Outgoing and Incoming
 * call and return use 30, and TraceInfo uses 100. Apart from the level-0 methods, each method
 * compares m_TraceData.m_dwTraceLevel with its own level before building any string, so a disabled
 * level costs only that comparison. OnSettingsChangedEventHandler replaces m_TraceData. It also
 * starts or stops a timer that calls TraceSrv.FlushTrace every two seconds while tracing is on and
 * fast trace is set.
 */
using System;
using System.Threading;
using Siemens.SOPCCMNTRACESRV_Lib;

namespace Rt2XmlCmnSvr.Utilities
{
	/// <summary>
	/// Trace utility class
	/// </summary>
	internal partial class Tracer
	{
		#region Private data members

		// trace server object and object which keeps the values in the registry (object update synchronized via delegate)
		private static CmnTraceServerClass	m_TraceServer	= null;
		/// <summary>
		/// Level checks read this initial instance's m_dwTraceLevel until a settings change
		/// replaces it.
		/// </summary>
		private static RegTraceValues		m_TraceData		= new RegTraceValues();
		
		// trace rush hour help
		private static Timer				m_FlushTimer	= null;
		/// <summary>
		/// Used in milliseconds as both the first delay and the period of the flush timer.
		/// </summary>
		private static int					m_FlushRate		= 2000; // 2 sec
		#endregion

		#region Trace functions

		//-------------------------------------------------------
		//    level 0 - always
		//-------------------------------------------------------

		public static void Trace0(string text)
		{
			// Goes through DoTrace, so exceptions from the trace call are swallowed. TraceError,
			// by contrast, calls TraceSrv.Trace directly.
			DoTrace(0, 0, text);
		}

		// trace functions with formatstring and arguments
		public static void Trace0(string szFormat, object param)
		{
			// The string is formatted before DoTrace's try block, so a format error still reaches
			// the caller.
			string szText = string.Format(szFormat, param);
			DoTrace(0, 0, szText);
		}
		public static void Trace0(string szFormat, object param, object param2)
		{
			string szText = string.Format(szFormat, param, param2);
			DoTrace(0, 0, szText);
		}


		//-------------------------------------------------------
		//    level 1, vital traces
		//-------------------------------------------------------
		public static void TraceError(string szText)
		{
			// No m_dwTraceLevel check here: errors are always forwarded, prefixed with ERROR and a
			// tab.
			string szTrace = string.Format("ERROR\t {0}\n", szText);
			TraceSrv.Trace(0, 0, szTrace);
		}

		public static void TraceError(string szFormat, object param)
		{
			string szText = string.Format(szFormat, param);
			string szTrace = string.Format("ERROR\t {0}\n", szText);
			TraceSrv.Trace(0, 0, szTrace);
		}
		public static void TraceError(string szFormat, object param, object param2)
		{
			string szText = string.Format(szFormat, param, param2);
			string szTrace = string.Format("ERROR\t {0}\n", szText);
			TraceSrv.Trace(0, 0, szTrace);
		}

		public static void TraceError(string szFormat, object param, object param2, object param3)
		{
			string szText = string.Format(szFormat, param, param2, param3);
			string szTrace = string.Format("ERROR\t {0}\n", szText);
			TraceSrv.Trace(0, 0, szTrace);
		}
		//-------------------------------------------------------
		//    level 20, trace of own API calls - I entry, I exit
		//-------------------------------------------------------

		// method entry
		public static void ToplevelCall_In(string szMethName)
		{
			// With level 20 set, every level-20 check passes while the level-30 and level-100
			// methods stay silent. Level 30 adds the Outgoing and Incoming traces but still skips
			// TraceInfo.
			if (m_TraceData.m_dwTraceLevel >= 20) {
				string szTrace = string.Format(">> {0}\n", szMethName);
				TraceSrv.Trace(0, 20, szTrace);
			}
		}

		// method entry with format string
		public static void ToplevelCall_In(string szFormat, object param)
		{
			if (m_TraceData.m_dwTraceLevel >= 20) {
				string szMethName = string.Format(szFormat, param);
				string szTrace = string.Format(">> {0}\n", szMethName);
				TraceSrv.Trace(0, 20, szTrace);
			}
		}
		public static void ToplevelCall_In(string szFormat, object param, object param2)
		{
			if (m_TraceData.m_dwTraceLevel >= 20) {
				string szMethName = string.Format(szFormat, param, param2);
				string szTrace = string.Format(">> {0}\n", szMethName);
				TraceSrv.Trace(0, 20, szTrace);
			}
		}

		// method exit - after failure - hr will be traced
		public static void ToplevelCall_Out(string szMethName, int hr)
		{
			// Number formatting is hex
			if (m_TraceData.m_dwTraceLevel >= 20) {
				// hr is printed in uppercase hex without padding, so E_FAIL appears as 0x80004005
				// and S_FALSE as 0x1.
				string szTrace = string.Format("<< {0} hr = 0x{1:X}\n", szMethName, hr);
				TraceSrv.Trace(0, 20, szTrace);
			}
		}

		// method exit - after failure - hr will be traced
		public static void ToplevelCall_Out(string szFormat, object param, int hr)
		{
			if (m_TraceData.m_dwTraceLevel >= 20) {
				// hr is passed as argument {1}, so the caller's format must place it there, for
				// example "Read({0}) hr = 0x{1:X}".
				string szText = string.Format(szFormat, param, hr);
				string szTrace = string.Format("<< {0}\n", szText);
				TraceSrv.Trace(0, 20, szTrace);
			}
		}

		//-------------------------------------------------------
		//    level 30, trace of calls to the underlying layer - I call, I returned
		//-------------------------------------------------------

		// Call
		public static void Outgoing_Call(string szMethName)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				// The tab and the Call marker set these lines apart from the >> and << lines of
				// level 20.
				string szTrace = string.Format("\tCall*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}
		// Call with format string
		public static void Outgoing_Call(string szFormat, object param)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szMethName = string.Format(szFormat, param);
				string szTrace = string.Format("\tCall*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}
		public static void Outgoing_Call(string szFormat, object param, object param2)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szMethName = string.Format(szFormat, param, param2);
				string szTrace = string.Format("\tCall*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}
		public static void Outgoing_Call(string szFormat, object param, object param2, object param3)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szMethName = string.Format(szFormat, param, param2, param3);
				string szTrace = string.Format("\tCall*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}

		// Return
		public static void Outgoing_Returned(string szMethName)
		{
			// Uses the same level-30 check as Outgoing_Call, so at a given level calls and their
			// returns are either both traced or both omitted.
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szTrace = string.Format("\tRet *--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}
		// Return with format string
		public static void Outgoing_Returned(string szFormat, object param)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szMethName = string.Format(szFormat, param);
				string szTrace = string.Format("\tRet *--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}

		//-------------------------------------------------------
		//    level 30, trace of callbacks from the underlying layer - I call, I returned
		//-------------------------------------------------------

		// Call
		public static void Incoming_Call(string szMethName)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				// Marked Callback rather than Call, so these lines can be told apart from
				// Outgoing_Call lines at the same level.
				string szTrace = string.Format("\tCallback*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}
		// Call with format string
		public static void Incoming_Call(string szFormat, object param)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				string szMethName = string.Format(szFormat, param);
				string szTrace = string.Format("\tCallback*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}

		// Return
		public static void Incoming_Ret(string szMethName)
		{
			if (m_TraceData.m_dwTraceLevel >= 30) {
				// Marked Returned rather than Ret, so the end of a callback can be told apart from
				// the return of an outgoing call.
				string szTrace = string.Format("\tReturned*--  {0}\n", szMethName);
				TraceSrv.Trace(0, 30, szTrace);
			}
		}


		//-------------------------------------------------------
		//    level 100, trace of operations inside objects or intermediate results of things.
		//-------------------------------------------------------
		public static void TraceInfo(string szParam)
		{
			// This is the highest check in the class: info traces appear only at level 100 or more
			// and are indented by two tabs.
			if (m_TraceData.m_dwTraceLevel >= 100) {
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		
		// TraceInfo with format string with 1..5 arguments
		public static void TraceInfo(string szFormat, object param)
		{
			if (m_TraceData.m_dwTraceLevel >= 100) 
			{
				string szParam = string.Format(szFormat, param);
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		public static void TraceInfo(string szFormat, object param, object param2)
		{
			if (m_TraceData.m_dwTraceLevel >= 100) 
			{
				string szParam = string.Format(szFormat, param, param2);
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		public static void TraceInfo(string szFormat, object param, object param2, object param3) 
		{
			if (m_TraceData.m_dwTraceLevel >= 100) 
			{
				string szParam = string.Format(szFormat, param, param2, param3);
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		public static void TraceInfo(string szFormat, object param, object param2, object param3, object param4) 
		{
			if (m_TraceData.m_dwTraceLevel >= 100) 
			{
				string szParam = string.Format(szFormat, param, param2, param3, param4);
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		public static void TraceInfo(string szFormat, object param, object param2, object param3, object param4, object param5) 
		{
			if (m_TraceData.m_dwTraceLevel >= 100) 
			{
				string szParam = string.Format(szFormat, param, param2, param3, param4, param5);
				string szTrace = string.Format("\t\t {0}\n", szParam);
				TraceSrv.Trace(0, 100, szTrace);
			}
		}
		#endregion

		#region Helper functions

		/// <summary>
		/// Appends a newline and swallows any exception from the trace call, so a failing trace
		/// call does not reach the caller of Trace0.
		/// </summary>
		private static void DoTrace(uint srvID, uint level, string text)
		{
			try
			{
				string szTrace = string.Format("{0}\n", text);
				TraceSrv.Trace(srvID, level, szTrace);
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// format is applied with text as its only argument, so it may reference {0} and no higher
		/// index.
		/// </summary>
		private static void DoTrace(uint srvID, uint level, string format, string text)
		{
			try
			{
				string szTrace = string.Format(format, text);
				TraceSrv.Trace(srvID, level, szTrace);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// handler, executed if trace settings are changed
		/// the RegTraceValues object holds all necessary datas for trace activity
		/// </summary>
		/// <param name="pValues"></param>
		private static void OnSettingsChangedEventHandler(ref RegTraceValues pValues)
		{
			// The timer is checked after the new values are stored, since CheckFlushTimer reads
			// m_TraceData.
			m_TraceData = pValues;

			CheckFlushTimer();
		}

		/// <summary>
		/// determine, if there must be a FlushTimer
		/// </summary>
		private static void CheckFlushTimer()
		{
			// Level 100 with fast trace 1 starts the timer. Level 100 with fast trace 0, or level
			// 0 with any fast trace value, stops it. The else-if condition is the exact opposite
			// of the first test, so exactly one branch runs.
			if ((m_TraceData.m_dwTraceLevel > 0)&& (m_TraceData.m_bFastTrace > 0))
			{
				ActivateFlushTimer();
			}
			else if ((m_TraceData.m_dwTraceLevel == 0)|| (m_TraceData.m_bFastTrace == 0))
			{
				StopFlushTimer();
			}
		}

		private static void ActivateFlushTimer()
		{
			// A second call while a timer exists does nothing, so repeated settings changes keep a
			// single timer and its phase.
			if (m_FlushTimer == null)
			{
				m_FlushTimer = new Timer(new TimerCallback(DoFlush), null, m_FlushRate, m_FlushRate);
			}
		}
		private static void StopFlushTimer()
		{
			if (m_FlushTimer != null)
			{
				// After Dispose no further callbacks are scheduled, though one already running may
				// finish. Setting the field to null lets ActivateFlushTimer create a fresh timer
				// later.
				m_FlushTimer.Dispose();

				m_FlushTimer = null;
			}
		}
		/// <summary>
		/// do the client application trace flush
		/// </summary>
		/// <param name="notUsed"></param>
		private static void DoFlush(Object notUsed)
		{
			// Timer callbacks run on thread-pool threads, so FlushTrace can run at the same time
			// as Trace calls made on other threads.
			TraceSrv.FlushTrace();
		}
		#endregion
	}
}
