namespace Rt2XmlCmnSvr
{
    using Rt2XmlCmnSvr.OpcRtCache;
    using Rt2XmlCmnSvr.Utilities;
    using OpcXml.Da10;

    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// one subscription on the OPC XML-DA server for items of one update rate (see COpcDaGroup)
    /// </summary>
    class COpcXmlDaSubscription
    {
        private COpcDaServer m_OpcServer = null;
        //  Update rate in milliseconds, the requested sampling rate of the server subscription
        private UInt32 m_UpdateRate = UInt32.MaxValue;

        /// <summary>
        /// Guarded by locking this instance, which Subscribe, RemoveItem and EnqueueAllItems all
        /// hold.
        /// </summary>
        private List<CItem> m_Items = new List<CItem>();

        private string m_ServerSubHandle = null;
        private bool m_IsActive = false;

        /// <summary>
        /// Items are appended, not replaced, so a second call adds to the list. Subscribe traps its
        /// own failures, so check IsActive afterwards.
        /// </summary>
        public void Activate(COpcDaServer server, COpcDaGroup group, CItem[] items, UInt32 updateRate)
        {
            this.m_OpcServer = server;
            this.m_UpdateRate = updateRate;
            this.m_Items.AddRange(items);
            this.Subscribe();
        }

        public bool IsActive
        {
            get { return this.m_IsActive; }
        }

        public UInt32 ItemCount
        {
            get { return (UInt32)this.m_Items.Count; }
        }

        public void RemoveItem(CItem item)
        {
            try
            {
                Monitor.Enter(this);
                this.m_Items.Remove(item);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void EnqueueAllItems(Queue<CItem> queue)
        {
            try
            {
                Monitor.Enter(this);
                foreach (CItem item in this.m_Items)
                {
                    queue.Enqueue(item);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// The cancel is sent only while a server handle is held. The finally block resets the
        /// state even when the cancel throws, which leaves the object inactive and ready for
        /// Reactivate.
        /// </summary>
        public void Deactivate()
        {
            Tracer.TraceInfo("COpcXmlDaSubscription.Deactivate rate {0}, serverSubHandle '{1}'", this.m_UpdateRate, this.m_ServerSubHandle);
            try
            {
                if (this.m_IsActive)
                {
                    string clientRequestHandle = "";
                    this.m_OpcServer.SubscriptionCancel(this.m_ServerSubHandle, ref clientRequestHandle);
                }
            }
            catch (Exception exc)
            {
                Tracer.TraceError("COpcXmlDaSubscription.Deactivate Exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), exc.Message);
            }
            finally
            {
                this.m_IsActive = false;
                this.m_ServerSubHandle = null;
            }
        }

        // subscribe the items again after the server came back
        public void Reactivate()
        {
            // Subscribes the current item list again under a new server handle. No cancel of an
            // older handle is sent here.
            this.Subscribe();
        }

        private void Subscribe()
        {
            try
            {
                Monitor.Enter(this);
                Tracer.TraceInfo("> COpcXmlDaSubscription.Subscribe rate {0}, {1} items", this.m_UpdateRate, this.m_Items.Count);
                RequestOptions options = new RequestOptions();
                options.ReturnErrorText = false;     // do not get the optional error strings from the server
                options.ReturnItemTime = true;       // get the optional item timestamps

                SubscribeRequestItemList itemList = new SubscribeRequestItemList();
                itemList.RequestedSamplingRate = (Int32)this.m_UpdateRate;
                itemList.Items = new SubscribeRequestItem[this.m_Items.Count];
                for (int i = 0; i < this.m_Items.Count; i++)
                {
                    SubscribeRequestItem sri = new SubscribeRequestItem();
                    sri.ItemName = this.m_Items[i].Identifier.ItemName;
                    sri.ItemPath = this.m_Items[i].Identifier.ItemPath;
                    sri.ClientItemHandle = this.m_Items[i].RuntimeName;  // COpcDaServer.OnDataChanged finds the item by it
                    itemList.Items[i] = sri;
                }

                SubscribeReplyItemList replyList = null;
                OPCError[] errors = null;
                string serverSubHandle = null;
                this.m_OpcServer.Subscribe(options, itemList, true, (Int32)CSettings.Settings.Configuration.SOAPTimeout,
                    out replyList, out errors, out serverSubHandle);
                this.m_ServerSubHandle = serverSubHandle;
                // A reply without a handle counts as a failure even when no exception was raised.
                this.m_IsActive = (serverSubHandle != null && serverSubHandle.Length > 0);
            }
            catch (Exception exc)
            {
                this.m_IsActive = false;
                Tracer.TraceError("COpcXmlDaSubscription.Subscribe Exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), exc.Message);
            }
            finally
            {
                Tracer.TraceInfo("< COpcXmlDaSubscription.Subscribe serverSubHandle '{0}'", this.m_ServerSubHandle);
                Monitor.Exit(this);
            }
        }
    }
}
