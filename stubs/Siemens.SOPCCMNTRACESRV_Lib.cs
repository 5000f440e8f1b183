// Stand-in for Siemens' common trace server (COM interop library SOPCCMNTRACESRV_Lib), which can't
// be had here: a plain trace server that writes each trace to standard error. Its trace settings
// stand for the machine's SIMATIC NET trace settings: shared by every trace server object, handed
// on to each registered handler when they change.
using System;

namespace Siemens.SOPCCMNTRACESRV_Lib
{
    // the trace settings a client reads
    public struct RegTraceValues
    {
        public uint m_dwTraceLevel;
        public int m_bFastTrace;
    }

    public delegate void _ICmnTraceServerEvents_OnSettingsChangedEventHandler(ref RegTraceValues pValues);

    public class CmnTraceServerClass
    {
        private static RegTraceValues m_Values = new RegTraceValues();
        private static _ICmnTraceServerEvents_OnSettingsChangedEventHandler m_SettingsChanged = null;

        public event _ICmnTraceServerEvents_OnSettingsChangedEventHandler OnSettingsChanged
        {
            add { lock (typeof(CmnTraceServerClass)) { m_SettingsChanged += value; } }
            remove { lock (typeof(CmnTraceServerClass)) { m_SettingsChanged -= value; } }
        }

        // the machine's trace settings change: every registered handler gets them
        public static void ChangeSettings(RegTraceValues values)
        {
            _ICmnTraceServerEvents_OnSettingsChangedEventHandler handlers;
            lock (typeof(CmnTraceServerClass))
            {
                m_Values = values;
                handlers = m_SettingsChanged;
            }
            if (handlers != null)
                handlers(ref values);
        }

        public void Trace(uint srvID, uint level, string text)
        {
            Console.Error.Write(text);
        }

        public void FlushTrace()
        {
            Console.Error.Flush();
        }
    }
}
