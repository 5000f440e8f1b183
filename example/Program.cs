/*
 * Plays the host's side against one CRtServer object, which serves both INSInfo2 and IVar2. It
 * connects to a URL, browses the root and its first branch, and asks for the runtime name of that
 * branch's first item. It then looks up one item, reads it, writes a value and reads it again.
 * Last, it subscribes to the item and writes the earlier value back, so that the change has to
 * arrive through DataChangedCallback. Steps 1 to 3 return 1 at the first failure, while step 4
 * still cancels and removes before returning 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Siemens.MELBOURNE_Lib;
using Rt2XmlCmnSvr;

namespace Rt2XmlCmnSvr.Example
{
    // The host's part, as the WinCC runtime plays it: connect, browse, look up, read, write and
    // read cyclically, all through INSInfo2 and IVar2.
    // Arguments: [server URL] [runtime name of an item] [value to write]
    class Program
    {
        static int Main(string[] args)
        {
            string sUrl = args.Length > 0 ? args[0] : "http://localhost/OPC/DA";
            string sRtName = args.Length > 1 ? args[1] : "<@>Plant/Tank1/Level";
            string sValue = args.Length > 2 ? args[2] : "42.5";

            CRtServer server = new CRtServer();
            INSInfo2 nsInfo = server;
            IVar2 var = server;
            object errors;

            // 1. connect
            if (!Check("ChangePosition '" + sUrl + "'", nsInfo.ChangePosition(sUrl, null, tagNS2_MoveDirection.NS2_M_POSITION)))
                return 1;

            // 2. browse: the root, down into its first branch, an item's runtime name
            string sBranch = null, sLeaf = null;
            // Each entry is an object array with the name at index 0 and a branch flag at index 2;
            // only the first branch found is kept.
            List<object[]> entries = ListEntries(nsInfo, "root");
            foreach (object[] entry in entries)
                if ((bool)entry[2] && sBranch == null)
                    sBranch = (string)entry[0];
            // A root without any branch returns 1 before Check runs, so nothing is printed for the
            // move down.
            if (sBranch == null || !Check("ChangePosition down '" + sBranch + "'",
                    nsInfo.ChangePosition(sBranch, null, tagNS2_MoveDirection.NS2_M_DOWN)))
                return 1;
            // GetNSEntries is asked relative to the current position, so this lists the branch
            // entered above; sBranch only labels the output.
            foreach (object[] entry in ListEntries(nsInfo, sBranch))
                if (!(bool)entry[2] && sLeaf == null)
                    sLeaf = (string)entry[0];
            // A branch that holds no items skips GetRuntimeName without failing the run.
            if (sLeaf != null)
            {
                object rtName;
                int hrName = nsInfo.GetRuntimeName(sLeaf, null, 0, out rtName, out errors);
                if (!Check("GetRuntimeName '" + sLeaf + "' -> '" + rtName + "'", hrName))
                    return 1;
            }

            // 3. look up, read, write, read again
            object handles = null, names = new string[] { sRtName }, varTypes, accessRights;
            // handles goes in as null and comes back from the server as an int array with one
            // handle for each name.
            int hr = var.LookupVariables(ref handles, ref names, out varTypes, out accessRights, out errors);
            int handle = ((int[])handles)[0];
            Console.WriteLine("LookupVariables '{0}' hr 0x{1:X}: handle {2}, type {3}, access {4}, error 0x{5:X8}",
                sRtName, hr, handle, ((short[])varTypes)[0], ((__MIDL___MIDL_itf_MelbReg_0216_0002[])accessRights)[0], ((int[])errors)[0]);
            if (hr != 0)
                return 1;
            // The value kept here is written back in step 4, so that the cyclic read must see a
            // change.
            object before = Read(var, handle);
            // Read gives null both on error and for an item whose value is null, and either case
            // ends the run.
            if (before == null || !Write(var, handle, sValue) || Read(var, handle) == null)
                return 1;

            // 4. read cyclically, write the value back that the item had before, wait for it
            DataChangedCallback callback = new DataChangedCallback();
            int reqID = 0;
            object revisedRates;
            // 500 ms is the rate asked for, and revisedRates gives the rate the server grants.
            hr = var.ReadVarCyclic(Missing.Value, new int[] { handle }, new int[] { 1 }, callback, null, null,
                new int[] { 500 }, out revisedRates, ref reqID, out errors, null);
            Console.WriteLine("ReadVarCyclic hr 0x{0:X}: request {1}, revised rate {2}, error 0x{3:X8}",
                hr, reqID, ((int[])revisedRates)[0], ((int[])errors)[0]);
            // WaitFor(null) waits for the first callback, which carries the value just written.
            // Example: before is 10.0 and 42.5 is written, so 42.5 arrives first; 10.0 is then
            // written back and WaitFor(10.0) waits for it.
            bool bOk = hr == 0 && ((int[])errors)[0] == 0 && callback.WaitFor(null, 10000)
                && Write(var, handle, before) && callback.WaitFor(before, 10000);
            if (!bOk)
                Console.WriteLine("the change did not arrive");
            // The &= lets Cancel and Remove run even after a failed wait.
            bOk &= Check("Cancel request " + reqID, var.Cancel(reqID));
            hr = var.Remove(new int[] { handle }, out errors);
            // A failed call reports its hr; otherwise the item's own error decides.
            bOk &= Check("Remove handle " + handle, hr != 0 ? hr : ((int[])errors)[0]);
            return bOk ? 0 : 1;
        }

        static bool Check(string call, int hr)
        {
            Console.WriteLine("{0} hr 0x{1:X}", call, hr);
            return hr == 0;
        }

        static List<object[]> ListEntries(INSInfo2 nsInfo, string position)
        {
            INSEntries2 nsEntries = nsInfo.GetNSEntries("*",
                NS2_BrowseModeConstants.OPC_NS_BRANCHS_AND_LEAFS | NS2_BrowseModeConstants.OPC_NS_RELATIVE, null, 0);
            List<object[]> entries = new List<object[]>();
            Console.WriteLine("GetNSEntries at {0}: {1} entries", position, nsEntries.Count);
            foreach (object[] entry in nsEntries)
            {
                Console.WriteLine("  {0} '{1}'", (bool)entry[2] ? "branch" : "item  ", entry[0]);
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Reads one handle and gives its value, or null when the call fails or the item reports an
        /// error.
        /// </summary>
        static object Read(IVar2 var, int handle)
        {
            object values, errors, qualities, infos, timestamps;
            int hr = var.ReadVar(Missing.Value, new int[] { handle }, 0, out values, out errors, out qualities,
                out infos, out timestamps);
            // The per-item arrays are only filled when hr is 0, so a failed call reports hr in
            // their place.
            int error = hr == 0 ? ((int[])errors)[0] : hr;
            Console.WriteLine("ReadVar handle {0} hr 0x{1:X}: value '{2}', quality 0x{3:X2}, timestamp {4:o}, error 0x{5:X8}",
                handle, hr, hr == 0 ? ((object[])values)[0] : null, hr == 0 ? ((short[])qualities)[0] : 0,
                hr == 0 ? ((DateTime[])timestamps)[0] : DateTime.MinValue, error);
            return error == 0 ? ((object[])values)[0] : null;
        }

        /// <summary>
        /// Writes one value and is true only when both the call and the item report 0.
        /// </summary>
        static bool Write(IVar2 var, int handle, object value)
        {
            object errors;
            int hr = var.WriteVar(Missing.Value, new int[] { handle }, new object[] { value }, out errors);
            int error = hr == 0 ? ((int[])errors)[0] : hr;
            Console.WriteLine("WriteVar handle {0} value '{1}' hr 0x{2:X}: error 0x{3:X8}", handle, value, hr, error);
            return error == 0;
        }
    }

    // the host's callback: prints each data change it receives
    class DataChangedCallback : IReadVarAsyncCallback2
    {
        /// <summary>
        /// Every value received is kept and never cleared, so WaitFor(null) stays true once any
        /// value has arrived.
        /// </summary>
        private List<object> m_Values = new List<object>();

        /// <summary>
        /// The server calls this on its own thread; lock and PulseAll wake a WaitFor that is
        /// blocked in Monitor.Wait.
        /// </summary>
        public void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities,
            object ServerInfos, object Errors)
        {
            object[] values = (object[])Values;
            lock (this)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    Console.WriteLine("OnDataChanged client handle {0}: value '{1}', quality 0x{2:X2}, timestamp {3:o}, error 0x{4:X8}",
                        ((int[])ClientHandles)[i], values[i], ((short[])Qualities)[i], ((DateTime[])TimeStamps)[i],
                        ((long[])Errors)[i]);
                    m_Values.Add(values[i]);
                }
                Monitor.PulseAll(this);
            }
        }

        // waits until a value arrives: the given one, or any where it is null
        public bool WaitFor(object value, int timeout)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (this)
            {
                // Contains compares with Equals, so a boxed 42.5 double matches another 42.5
                // double but not 42.5f.
                while (!(value == null ? m_Values.Count > 0 : m_Values.Contains(value)))
                {
                    // The time left is worked out again on each pass, because a pulse for some
                    // other value wakes the wait early.
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(this, left))
                        return false;
                }
                return true;
            }
        }
    }
}
