/*
 * Groups items that share one update rate and spreads them over COpcXmlDaSubscription objects of
 * bounded size. AddItem and RemoveItem only record changes: they queue new items and note which
 * subscription lost an item. AdjustSubscriptions then applies these changes in one pass under the
 * object's monitor. It folds affected and undersized subscriptions back into the queue, cuts the
 * queue into new subscriptions, and finally removes and deactivates the folded ones. OnServerDown
 * and OnServerUp pass server state changes on to the items and the subscriptions.
 */
namespace Rt2XmlCmnSvr
{
    using Rt2XmlCmnSvr.OpcRtCache;
    using Rt2XmlCmnSvr.Utilities;

    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    class COpcDaGroup
    {
        private COpcDaServer m_OpcServer = null;
        //  Update rate for item properties OPCProperties.DataChange flag in milliseconds
        private UInt32 m_UpdateRate = UInt32.MaxValue;
        
        /// <summary>
        /// Maps every known item to its subscription; the value is null while the item waits in
        /// m_ItemsToAdd.
        /// </summary>
        private Dictionary<CItem, COpcXmlDaSubscription> m_AllItems = new Dictionary<CItem, COpcXmlDaSubscription>();
        
        /// <summary>
        /// Used as a set: each subscription is stored as both key and value.
        /// </summary>
        private Dictionary<COpcXmlDaSubscription, COpcXmlDaSubscription> m_AllSubscriptions = new Dictionary<COpcXmlDaSubscription, COpcXmlDaSubscription>();
        
        private Queue<CItem> m_ItemsToAdd = new Queue<CItem>();
        
        /// <summary>
        /// Items taken out of a subscription since the last AdjustSubscriptions, each with the
        /// subscription it left.
        /// </summary>
        private Dictionary<CItem, COpcXmlDaSubscription> m_ItemsToRemove = new Dictionary<CItem, COpcXmlDaSubscription>();

        public COpcDaGroup(COpcDaServer theServer, UInt32 updateRate)
        {
            this.m_OpcServer = theServer;
            this.m_UpdateRate = updateRate;
        }

        /// <summary>
        /// A duplicate item is ignored, and a new item is not subscribed until AdjustSubscriptions
        /// runs.
        /// </summary>
        public void AddItem(CItem item)
        {
            try
            {
                Monitor.Enter(this);
                if (!m_AllItems.ContainsKey(item))
                {
                    m_AllItems.Add(item, null);
                    m_ItemsToAdd.Enqueue(item);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void RemoveItem(CItem item)
        {
            try
            {
                Monitor.Enter(this);
                if (m_AllItems.ContainsKey(item))
                {
                    COpcXmlDaSubscription theSubscription = m_AllItems[item];
                    m_AllItems.Remove(item);
                    if (theSubscription != null)
                    {
                        theSubscription.RemoveItem(item);
                        m_ItemsToRemove.Add(item, theSubscription);
                    }
                    else
                    {   // not subscribed yet: it leaves the items to add
                        // The queue is rebuilt without the item and keeps the order of the others.
                        m_ItemsToAdd = new Queue<CItem>(m_ItemsToAdd.Where(queued => queued != item));
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void AdjustSubscriptions()
        {
            try
            {
                Monitor.Enter(this);
                Tracer.TraceInfo("> COpcDaGroup.AdjustSubscriptions rate {0}, +{1} -{2} items", this.m_UpdateRate, this.m_ItemsToAdd.Count, this.m_ItemsToRemove.Count);
                // Subscriptions whose items go back into m_ItemsToAdd. Each one listed here is
                // folded only once, even when it lost several items, and is removed and
                // deactivated at the end.
                Dictionary<COpcXmlDaSubscription, COpcXmlDaSubscription> subObjIgnoreList = new Dictionary<COpcXmlDaSubscription, COpcXmlDaSubscription>();
                if (this.m_ItemsToRemove.Count > 0)
                {
                    Dictionary<CItem, COpcXmlDaSubscription>.Enumerator theEnumerator = this.m_ItemsToRemove.GetEnumerator();
                    while (theEnumerator.MoveNext())
                    {
                        CItem itemObj = theEnumerator.Current.Key;
                        COpcXmlDaSubscription subObj = theEnumerator.Current.Value;
                        if (subObj != null && subObjIgnoreList.ContainsKey(subObj) == false)
                        {
                            subObj.EnqueueAllItems(m_ItemsToAdd);
                            subObjIgnoreList.Add(subObj, subObj);
                        }
                    }
                    this.m_ItemsToRemove.Clear();
                }
                if (this.m_ItemsToAdd.Count > 0)
                {
                    // Integer half of the request limit: with a limit of 100, an active
                    // subscription of 30 items is folded into the queue and rebuilt together with
                    // the new items.
                    UInt32 maxGrowSize = CSettings.Settings.Configuration.Xml_MaxItemsPerRequest / 2;
                    foreach (COpcXmlDaSubscription subObj in this.m_AllSubscriptions.Values)
                    {
                        if (subObj.IsActive == true && subObj.ItemCount < maxGrowSize && subObjIgnoreList.ContainsKey(subObj) == false)
                        {
                            subObj.EnqueueAllItems(m_ItemsToAdd);
                            subObjIgnoreList.Add(subObj, subObj);
                        }
                    }
                }
                while (this.m_ItemsToAdd.Count > 0)
                {
                    COpcXmlDaSubscription subObj = new COpcXmlDaSubscription();
                    // A new subscription takes at most the request limit: 230 queued items with a
                    // limit of 100 give subscriptions of 100, 100 and 30.
                    UInt32 itemCount = (UInt32) Math.Min(this.m_ItemsToAdd.Count, CSettings.Settings.Configuration.Xml_MaxItemsPerRequest);
                    CItem[] itemObjs = new CItem[itemCount];
                    for (UInt32 idxItem = 0; idxItem < itemCount; idxItem++)
                    {
                        CItem item = this.m_ItemsToAdd.Dequeue();
                        itemObjs[idxItem] = item;
                        m_AllItems[item] = subObj;
                    }
                    this.m_AllSubscriptions.Add(subObj, subObj);
                    subObj.Activate(this.m_OpcServer, this, itemObjs, this.m_UpdateRate);
                }
                // Old subscriptions are dropped only after the replacements are activated and
                // after the loop over m_AllSubscriptions, so that dictionary is not altered while
                // it is enumerated.
                foreach (COpcXmlDaSubscription subObj in subObjIgnoreList.Values)
                {
                    this.RemoveSubscription(subObj);
                    subObj.Deactivate();
                }
            }
            catch (Exception exc)
            {
                // The exception is traced and not rethrown, and steps completed before it stay in
                // effect.
                Tracer.TraceError("COpcDaGroup.AdjustSubscriptions Exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), exc.Message);
            }
            finally 
            {
                Tracer.TraceInfo("< COpcDaGroup.AdjustSubscriptions rate {0}, {1} subscription(s)", this.m_UpdateRate, this.m_AllSubscriptions.Count);
                Monitor.Exit(this);
            }
        }

        public void OnServerDown(DateTime now)
        {
            // Every known item, including those still queued, is reset with the given time; no
            // lock is taken here.
            foreach (CItem item in this.m_AllItems.Keys)
            {
                item.ResetVQT(now);
            }
        }

        public void OnServerUp()
        {
            foreach (COpcXmlDaSubscription subObj in this.m_AllSubscriptions.Keys)
            {
                subObj.Reactivate();
            }
        }

        private void RemoveSubscription(COpcXmlDaSubscription subscription)
        {
            // Monitor locks are reentrant, so this call works from AdjustSubscriptions, which
            // already holds the lock.
            lock (this)
            {
                if (m_AllSubscriptions.ContainsKey(subscription))
                {
                    m_AllSubscriptions.Remove(subscription);
                }
            }
        }
    }
}
