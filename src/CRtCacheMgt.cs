/*
 * Manages runtime data subscriptions for clients. A CRtGroup belongs to one client request and
 * callback, and holds one CRtSubgroup per revised update rate; each subgroup holds CRtItems keyed
 * by client handle. A value change marks the item and records it in its subgroup's changed set,
 * which starts a periodic timer at that rate. The timer, or the moment all newly added items have
 * reported, triggers CollectAndSendDataChanges through the group to the server object. The group's
 * CollectDataChanges turns the changed set into parallel arrays, and SendDataChanges passes them
 * to the client callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using Siemens.MELBOURNE_Lib;
using Rt2XmlCmnSvr;
using Rt2XmlCmnSvr.OpcRtCache;
using Rt2XmlCmnSvr.Utilities;

namespace Rt2XmlCmnSvr
{
    /// <summary>
    /// Binds one cache item to one client handle in one subgroup; m_bChanged folds repeated changes
    /// between reads into a single notification.
    /// </summary>
    internal class CRtItem : CItemSubscriber
    {
        public CRtItem(CItem item, CRtSubgroup subscription, int clientHandle, uint updateRate) : base(item, updateRate)
        {
            m_Subscription = subscription;
            m_RtClientHandle = clientHandle;
        }

        /// <summary>
        /// Only the first change since the last GetData reaches the subgroup. Later changes need no
        /// notice because GetData reads the current value anyway.
        /// </summary>
        public override void OnDataChanged()
        {
            if (!m_bChanged)
            {
                m_bChanged = true;
                m_Subscription.OnDataChanged(this);
            }
        }

        /// <summary>
        /// Fills the caller's slots with the client handle and the item's current value, quality,
        /// timestamp and converted error, then clears the changed flag so the next change notifies
        /// again.
        /// </summary>
        public void GetData(ref int clientHandle, ref object value, ref Int16 quality, ref DateTime timestamp, ref Int64 error)
        {
            clientHandle = m_RtClientHandle;
            Item.GetVQT(ref value, ref quality, ref timestamp, ref error);
            error = Converter.HResult_Opc2IVar2(error);
            m_bChanged = false;
        }

        private int m_RtClientHandle = 0;
        private CRtSubgroup m_Subscription = null;
        private bool m_bChanged = false;
    }

    /// <summary>
    /// Serves every item of one group that has the same revised update rate. It owns the timer for
    /// that rate and uses m_ChangedItems and m_NewItems as sets, with key equal to value.
    /// </summary>
    internal class CRtSubgroup : CClientSubscription
    {
        public CRtSubgroup(CRtGroup myGroup, uint updateRate, int requestID)
        {
            m_MyGroup = myGroup;
            m_UpdateRate = updateRate;
            m_RequestID = requestID;
        }

        /// <summary>
        /// After this, OnDataChanged ignores changes and CollectAndSendDataChanges sends nothing.
        /// </summary>
        public void Disable()
        {
            m_Enabled = false;
            StopClientUpdates();
        }

        /// <summary>
        /// An existing entry under the same clientHandle is replaced. The item goes into m_NewItems
        /// while the first collection has not run yet, or when the extended initial update setting
        /// is on, so that its first value can trigger an immediate send.
        /// </summary>
        public void AddItem(CItem opcItem, int clientHandle, out CRtItem rtItem)
        {
            Tracer.TraceInfo("\tCRtSubgroup.AddItem rate {0}, clientHandle {1}, item '{2}'", m_UpdateRate, clientHandle, opcItem.RuntimeName);

            rtItem = new CRtItem(opcItem, this, clientHandle, m_UpdateRate);
            m_RtItems[clientHandle] = rtItem;

            m_bExInitialUpdate = CSettings.Settings.Configuration.ExtendedInitialUpdate;
            if (m_bInitialUpdate || m_bExInitialUpdate)
            {
                m_NewItems[rtItem] = rtItem;
            }
        }

        /// <summary>
        /// An unknown handle makes the dictionary indexer throw; this is caught and traced, and
        /// null is returned. The item is dropped from all three collections, so a pending change
        /// for it is not sent.
        /// </summary>
        public CRtItem RemoveItem(int clientHandle)
        {
            CRtItem rtItem = null;

            try
            {
                rtItem = m_RtItems[clientHandle];
                if (rtItem != null)
                {
                    Tracer.TraceInfo("\tCRtSubgroup.RemoveItem rate {0}, clientHandle {1}, item '{2}'", m_UpdateRate, clientHandle, rtItem.Item.RuntimeName);
                    m_RtItems.Remove(clientHandle);
                    m_ChangedItems.Remove(rtItem);
                    m_NewItems.Remove(rtItem);
                    if (m_RtItems.Count == 0)
                    {
                        // With no items left the timer stops; the next data change restarts it,
                        // since OnDataChanged starts a timer whenever none exists.
                        StopClientUpdates();
                    }
                }
                else
                {
                    Tracer.TraceInfo("\tCRtSubgroup.RemoveItem item '???', invalid clientHandle {0}", clientHandle);
                }
            }
            catch (System.Exception e)
            {
                Tracer.TraceError("CRtSubgroup.RemoveItem failed: 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }

            return (rtItem);
        }

        /// <summary>
        /// Appends to the caller's list so the group can gather the items of all its subgroups into
        /// one unsubscribe call.
        /// </summary>
        public void RemoveAllItems(ref List<CRtItem> lRtItems)
        {
            StopClientUpdates();
            foreach (CRtItem rtItem in m_RtItems.Values)
            {
                lRtItems.Add(rtItem);
            }

            m_ChangedItems.Clear();
            m_RtItems.Clear();
        }

        /// <summary>
        /// Keying by item makes repeated changes to one item count once per batch, and a count of 1
        /// means this is the first change since the last collection. Example: three new items
        /// report one after another, m_NewItems goes 3, 2, 1, 0, and at 0 a send of all three is
        /// queued on the thread pool instead of waiting for the timer.
        /// </summary>
        public void OnDataChanged(CRtItem item)
        {
            if (m_Enabled)
            {
                m_ChangedItems[item] = item;

                if (m_ChangedItems.Count == 1)
                {
                    m_MyGroup.OnDataChanged(this);
                }

                if (m_NewItems.Count > 0 && m_NewItems.ContainsKey(item))
                {
                    m_NewItems.Remove(item);
                    if (m_NewItems.Count == 0)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(CollectAndSendDataChanges);
                    }
                }

                if (m_UpdateTimer == null)
                {
                    ActivateClientUpdates();
                }
            }
        }

        /// <summary>
        /// Swapping in a fresh dictionary puts changes that arrive afterwards into the next batch.
        /// The arrays are sized from the snapshot and filled in its order, so index i in all five
        /// arrays describes the same item.
        /// </summary>
        public void CollectDataChanges(ref RtDataChanges dataChanges)
        {
            dataChanges.m_UpdateRate = m_UpdateRate;

            dataChanges.m_ChangedItems = m_ChangedItems;
            m_ChangedItems = new Dictionary<CRtItem, CRtItem>();

            int count = dataChanges.m_ChangedItems.Count;
            dataChanges.m_Values = new object[count];
            dataChanges.m_ClientHandles = new int[count];
            dataChanges.m_Qualities = new Int16[count];
            dataChanges.m_Timestamps = new DateTime[count];
            dataChanges.m_Errors = new Int64[count];

            int i = 0;
            foreach (CRtItem item in dataChanges.m_ChangedItems.Values)
            {
                item.GetData(
                    ref dataChanges.m_ClientHandles[i],
                    ref dataChanges.m_Values[i],
                    ref dataChanges.m_Qualities[i],
                    ref dataChanges.m_Timestamps[i],
                    ref dataChanges.m_Errors[i]
                );
                i++;
            }
        }

        /// <summary>
        /// Runs on timer and thread-pool threads. The m_InUpdate check under the lock makes a call
        /// that overlaps a running one return at once. The first run clears m_bInitialUpdate, so
        /// later adds track new items only when the extended setting is on.
        /// </summary>
        private void CollectAndSendDataChanges(object state)
        {
            lock (this)
            {
                if (m_InUpdate) return;
                m_InUpdate = true;
            }

            m_bInitialUpdate = false;
            if (m_NewItems.Count == 0)
            {
                m_bExInitialUpdate = false;
            }

            if (m_Enabled && m_ChangedItems.Count > 0)
            {
                m_MyGroup.CollectAndSendDataChanges(this);
            }

            m_InUpdate = false;
        }

        private void ActivateClientUpdates()
        {
            if (m_UpdateTimer == null)
            {
                // First tick after one period, then every m_UpdateRate milliseconds.
                m_UpdateTimer = new System.Threading.Timer(CollectAndSendDataChanges, null, m_UpdateRate, m_UpdateRate);
            }
        }

        private void StopClientUpdates()
        {
            if (m_UpdateTimer != null)
            {
                m_UpdateTimer.Dispose();
                m_UpdateTimer = null;
            }
        }

        private volatile bool m_Enabled = true;
        private bool m_InUpdate = false;
        private CRtGroup m_MyGroup = null;
        private uint m_UpdateRate = uint.MaxValue;
        private int m_RequestID = 0;
        private Dictionary<int, CRtItem> m_RtItems = new Dictionary<int, CRtItem>();
        private System.Threading.Timer m_UpdateTimer = null;
        private Dictionary<CRtItem, CRtItem> m_ChangedItems = new Dictionary<CRtItem, CRtItem>();
        private bool m_bInitialUpdate = true;
        private bool m_bExInitialUpdate = false;
        private Dictionary<CRtItem, CRtItem> m_NewItems = new Dictionary<CRtItem, CRtItem>();
    }

    /// <summary>
    /// One per client request with its callback. m_Items maps each client handle to its subgroup,
    /// so removal does not have to search every subgroup.
    /// </summary>
    internal class CRtGroup
    {
        public CRtGroup(CRtServer server, IReadVarAsyncCallback2 clientCallback, int requestID)
        {
            m_RtServer = server;
            m_ClientCallback = clientCallback;
            m_RequestID = requestID;
        }

        /// <summary>
        /// Releases the COM reference to the client callback when the group is finalized.
        /// </summary>
        ~CRtGroup()
        {
            if (m_ClientCallback != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ClientCallback);
                m_ClientCallback = null;
            }

            m_Subgroups.Clear();
            m_Items.Clear();
        }

        /// <summary>
        /// Runs its body only once thanks to m_Enabled. The callback is nulled, so later
        /// collections copy a null callback and nothing is sent.
        /// </summary>
        public void Disable()
        {
            lock (this)
            {
                if (m_Enabled)
                {
                    m_Enabled = false;
                    m_ClientCallback = null;

                    foreach (CRtSubgroup subgroup in m_Subgroups.Values)
                    {
                        subgroup.Disable();
                    }
                }
            }
        }

        /// <summary>
        /// All arrays are parallel by index. A null item gets revised rate int.MaxValue and a null
        /// result, and no subgroup is touched. Requested rates that the server revises to the same
        /// value share one subgroup and timer.
        /// </summary>
        public CRtItem[] AddItems(COpcDaServer opcServer, CItem[] arItems, ref int[] arClientHandles, ref int[] arRequestedRates, ref int[] arRevisedRates, ref int[] arErrors)
        {
            Tracer.TraceInfo(">> CRtGroup.AddItems requestID {0}, {1} items", m_RequestID, arItems.Length);

            CRtItem[] arRtItems = new CRtItem[arItems.Length];

            try
            {
                Monitor.Enter(this);

                for (int i = 0; i < arItems.Length; i++)
                {
                    if (arItems[i] != null)
                    {
                        arRevisedRates[i] = opcServer.RevisedUpdateRate(arRequestedRates[i]);
                        var subgroup = GetSubgroup((uint)arRevisedRates[i]);
                        subgroup.AddItem(arItems[i], arClientHandles[i], out arRtItems[i]);
                        m_Items[arClientHandles[i]] = subgroup;
                    }
                    else
                    {
                        arRevisedRates[i] = int.MaxValue;
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
                Tracer.TraceInfo("<< CRtGroup.AddItems");
            }

            return (arRtItems);
        }

        /// <summary>
        /// A handle that is not in m_Items gets the error code at its index and a null result;
        /// entries for handles that are found are left unchanged.
        /// </summary>
        public CRtItem[] RemoveItems(COpcDaServer opcServer, ref int[] arClientHandles, ref int[] arErrors)
        {
            Tracer.TraceInfo(">> CRtGroup.RemoveItems requestID {0}, {1} items", m_RequestID, arClientHandles.Length);

            CRtItem[] arRtItems = new CRtItem[arClientHandles.Length];

            try
            {
                Monitor.Enter(this);

                for (int i = 0; i < arClientHandles.Length; i++)
                {
                    if (m_Items.ContainsKey(arClientHandles[i]))
                    {
                        var subgroup = m_Items[arClientHandles[i]];
                        arRtItems[i] = subgroup.RemoveItem(arClientHandles[i]);
                        m_Items.Remove(arClientHandles[i]);
                    }
                    else
                    {
                        arErrors[i] = unchecked((int)0xC0048002);
                        Tracer.TraceError("CRtGroup.RemoveItems, invalid clientHandle {0}", arClientHandles[i]);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
                Tracer.TraceInfo("<< CRtGroup.RemoveItems");
            }

            return (arRtItems);
        }

        /// <summary>
        /// Items are gathered under the lock and unsubscribed after it is released. The subgroups
        /// stay in m_Subgroups, so later adds at the same rate reuse them.
        /// </summary>
        public void RemoveAllItems(COpcDaServer opcServer)
        {
            List<CRtItem> lRtItems = new List<CRtItem>();

            lock (this)
            {
                foreach (CRtSubgroup subgroup in m_Subgroups.Values)
                {
                    subgroup.RemoveAllItems(ref lRtItems);
                }
                m_Items.Clear();
            }

            if (lRtItems.Count > 0)
            {
                CRtItem[] arRtItems = new CRtItem[lRtItems.Count];
                for (int i = 0; i < lRtItems.Count; i++)
                {
                    arRtItems[i] = lRtItems[i];
                }

                opcServer.Unsubscribe(arRtItems);
            }
        }

        /// <summary>
        /// Called by a subgroup on the first change of each batch.
        /// </summary>
        public void OnDataChanged(CRtSubgroup aSubgroup)
        {   /* do nothing */   }

        public void CollectAndSendDataChanges(CRtSubgroup subgroup)
        {
            m_RtServer.CollectAndSendDataChanges(this, subgroup);
        }

        public void CollectDataChanges(CRtSubgroup subgroup, ref RtDataChanges dataChanges)
        {
            subgroup.CollectDataChanges(ref dataChanges);
            // The callback is read at collection time, so a group disabled before this point sends
            // nothing.
            dataChanges.m_ClientCallback = m_ClientCallback;
        }

        /// <summary>
        /// Exceptions from the client callback are caught and traced, so they do not leave the
        /// timer or thread-pool thread.
        /// </summary>
        public void SendDataChanges(RtDataChanges dataChanges)
        {
            Tracer.Outgoing_Call("Call  IVar2.OnDataChanged requestID {0}, rate {1}, {2} values", m_RequestID, dataChanges.m_UpdateRate, dataChanges.m_Values.Length);
            try
            {
                if ((dataChanges.m_ClientCallback != null) && (m_Enabled))
                {
                    dataChanges.m_ClientCallback.OnDataChanged(
                        dataChanges.m_Values,
                        dataChanges.m_Timestamps,
                        dataChanges.m_ClientHandles,
                        dataChanges.m_Qualities,
                        null,
                        dataChanges.m_Errors
                    );
                }
            }
            catch (System.Exception e)
            {
                Tracer.TraceError("CRtGroup.SendDataChanges failed: 0x{0:X}, '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
            finally
            {
                Tracer.Outgoing_Returned("CbRet IVar2.OnDataChanged", 0);
            }
        }

        /// <summary>
        /// Called inside AddItems' lock. Creates the subgroup for a rate on first use; subgroups
        /// are never removed here.
        /// </summary>
        private CRtSubgroup GetSubgroup(uint updateRate)
        {
            CRtSubgroup subgroup = null;

            if (m_Subgroups.ContainsKey(updateRate))
            {
                // serve client based on the same update rate
                subgroup = m_Subgroups[updateRate];
            }
            else
            {
                subgroup = new CRtSubgroup(this, updateRate, m_RequestID);
                m_Subgroups[updateRate] = subgroup;
            }

            return (subgroup);
        }

        private volatile bool m_Enabled = true;
        private CRtServer m_RtServer = null;
        private IReadVarAsyncCallback2 m_ClientCallback = null;
        private int m_RequestID = 0;
        private Dictionary<uint, CRtSubgroup> m_Subgroups = new Dictionary<uint, CRtSubgroup>();
        private Dictionary<int, CRtSubgroup> m_Items = new Dictionary<int, CRtSubgroup>();

    }
}
