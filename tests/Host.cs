using System;
using System.Collections.Generic;
using System.Threading;
using Siemens.MELBOURNE_Lib;
using Xunit;

namespace Rt2XmlCmnSvr.Tests
{
    // the host's part: each test connects CRtServer to its own stand-in server
    static class Host
    {
        public const int NS2_E_NAME_NOT_FOUND = unchecked((int)0xC0048101);
        public const int IVAR2_E_INVALIDITEM = unchecked((int)0xC0048002);

        public static string Url(string name)
        {
            return "http://localhost/test-" + name;
        }

        public static CRtServer Connect(string name, string prefix = null)
        {
            CRtServer server = new CRtServer();
            INSInfo2 nsInfo = server;
            if (prefix != null)
                Assert.Equal(0, nsInfo.ChangePosition("PREFIX=" + prefix, null, tagNS2_MoveDirection.NS2_M_POSITION));
            Assert.Equal(0, nsInfo.ChangePosition(Url(name), null, tagNS2_MoveDirection.NS2_M_POSITION));
            return server;
        }

        public static int[] Lookup(IVar2 var, params string[] names)
        {
            object handles = null, rtNames = names, varTypes, accessRights, errors;
            Assert.Equal(0, var.LookupVariables(ref handles, ref rtNames, out varTypes, out accessRights, out errors));
            return (int[])handles;
        }

        public static int[] Write(IVar2 var, int[] handles, params object[] values)
        {
            object errors;
            Assert.Equal(0, var.WriteVar(System.Reflection.Missing.Value, handles, values, out errors));
            return (int[])errors;
        }
    }

    // the host's callback: keeps each data change it receives
    class Callback : IReadVarAsyncCallback2
    {
        public class Change
        {
            public int ClientHandle;
            public object Value;
            public short Quality;
        }

        private List<Change> m_Changes = new List<Change>();

        public void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities,
            object ServerInfos, object Errors)
        {
            lock (this)
            {
                for (int i = 0; i < ((object[])Values).Length; i++)
                {
                    Change change = new Change();
                    change.ClientHandle = ((int[])ClientHandles)[i];
                    change.Value = ((object[])Values)[i];
                    change.Quality = ((short[])Qualities)[i];
                    m_Changes.Add(change);
                }
                Monitor.PulseAll(this);
            }
        }

        // waits (bounded) until a change that matches has arrived since the last Clear
        public bool WaitFor(Predicate<Change> match, int timeout = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (this)
            {
                while (!m_Changes.Exists(match))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(this, left);
                }
                return true;
            }
        }

        public void Clear()
        {
            lock (this)
                m_Changes.Clear();
        }
    }
}
