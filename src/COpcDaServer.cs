/*
 * Wraps an OPC XML-DA 1.0 web service client for an item cache. It parses the service URL and
 * credentials, connects by checking server status, and resolves Rt names into cached CItem objects
 * carrying their data type, access rights and scan rate, which it then reads and writes
 * synchronously. Subscriptions are grouped by update rate in COpcDaGroup objects. One thread-pool
 * thread repeatedly calls SubscriptionPolledRefresh for every server subscription handle
 * registered by the service Subscribe call, and pushes the returned values into the cached items.
 * When polling fails, the connection is marked down, groups are told, status is polled every five
 * seconds, and groups are told again when the server answers. Initialize must be called first
 * because it creates the service proxy that every service call uses; the cache, the groups and the
 * handle set are guarded by the monitor on this object.
 */
using Rt2XmlCmnSvr.OpcAddressSpace;
using Rt2XmlCmnSvr.OpcRtCache;
using Rt2XmlCmnSvr.Utilities;
using Opc;
using Opc.Da;
using OpcXml.Da10;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using ItemIdentifier = OpcXml.Da10.ItemIdentifier;
using ItemValue = OpcXml.Da10.ItemValue;
using ServerStatus = OpcXml.Da10.ServerStatus;
using BrowseElement = OpcXml.Da10.BrowseElement;
using Request = OpcXml.Da10.Request;

namespace Rt2XmlCmnSvr
{
    /// <summary>
    /// One instance serves one web service URL; the ID is assigned once and then appears in the
    /// polling traces.
    /// </summary>
    internal class COpcDaServer
    {
        /// <summary>
        /// SOAPTimeout is read once here, so changing it later does not change the supported rates.
        /// With a timeout of 5000, the rates 200, 500, 1000, 2000 and 3000 pass and 5000 stops the
        /// scan, giving five supported rates. The first and last supported rates are used later as
        /// the polling margin and the ping rate, so at least one rate must pass, which means a
        /// timeout above 200.
        /// </summary>
        public COpcDaServer()
        {
            // Supported update rates are all those below the configured SOAP timeout.
            // Find the index in the ordered array of update rates.
            int soapTimeout = (int)CSettings.Settings.Configuration.SOAPTimeout;
            // Counts how many leading entries of m_AllUpdateRates lie below the timeout; the break
            // makes only that leading run count.
            int iIdx = 0;
            for (int idx = 0; idx < m_AllUpdateRates.Length; idx++)
            {
                if (m_AllUpdateRates[idx] < soapTimeout)
                {
                    iIdx++;
                }
                else
                {
                    break;
                }
            }
            // Alocate a part of the array to the supported update rates.
            m_SupportedUpdateRates = new Int32[iIdx];
            // The supported rates are the first iIdx entries of m_AllUpdateRates, in the same
            // order.
            for (int i = 0; i < iIdx; i++)
            {
                m_SupportedUpdateRates[i] = m_AllUpdateRates[i];
            }
        }


        /// <summary>
        /// Finalizer; it only empties the group dictionary and makes no service calls.
        /// </summary>
        ~COpcDaServer()
        {
            // release all groups (will release items)
            if (m_Groups != null && m_Groups.Count > 0)
            {
                m_Groups.Clear();
            }
        }

        /// <summary>
        /// Splits the URL into username, password, port and a bare service URL, then builds the
        /// service proxy and checks the server status. It returns S_OK only when the status check
        /// reports the server running or in test. Otherwise it returns E_FAIL or the code from
        /// Marshal.GetExceptionCode when anything throws, including the connect-failed and
        /// access-denied exceptions raised by InitializeXmlService. A null sUrl throws inside the
        /// try block and is handled the same way.
        /// </summary>
        public Int32 Initialize(String sUrl)
        {
            Int32 hr = ErrorCodes.E_FAIL;
            try
            {
                // Only the trace masks a URL that contains '@', so the password does not reach the
                // log.
                Tracer.TraceInfo("> COpcDaServer.Initialize '{0}", (sUrl != null && sUrl.Contains("@")) ? "<url with credentials>" : sUrl);
                // in (http|https)://username:password@hostname:port/service/path
                Int32 i = sUrl.IndexOf("//");
                Int32 hostStart = i + 2;
                if (sUrl.Contains("@"))
                {
                    Int32 userStart = i + 2;
                    Int32 passwordStart = userStart;
                    Int32 passwordEnd = passwordStart;
                    // In that example, passwordStart lands just after the first ':' following
                    // '//'. The username is the text before that colon ('user'), and the password
                    // runs up to the character before '@' ('pass').
                    passwordStart = sUrl.IndexOf(":", userStart) + 1;
                    m_Username = sUrl.Substring(userStart, passwordStart - userStart - 1);
                    passwordEnd = sUrl.IndexOf("@", passwordStart) - 1;
                    m_Password = sUrl.Substring(passwordStart, passwordEnd - passwordStart + 1);
                    // The host begins one character past the end of the password, which skips the
                    // '@'.
                    hostStart = passwordEnd + 2;
                    // Credentials are kept only when both parts are non-empty; otherwise
                    // m_ConnectData stays null and the proxy gets no credentials.
                    if (m_Username != null && m_Username.Length > 0 && m_Password != null && m_Password.Length > 0)
                    {
                        NetworkCredential credential = new NetworkCredential(m_Username, m_Password);
                        m_ConnectData = new ConnectData(credential);
                    }
                }
                // Without a port, the host ends just before the first '/' after hostStart, and the
                // path starts at that '/'.
                Int32 hostEnd = sUrl.IndexOf("/", hostStart) - 1;
                Int32 urlPathStart = hostEnd + 1;
                // IndexOf returns -1 when no ':' is found, so portStart becomes 0 and the port
                // branch is skipped. In the example it points at '8080', which is then converted
                // and stored.
                Int32 portStart = sUrl.IndexOf(":", hostStart) + 1;
                if (portStart > 0)
                {
                    Int32 portEnd = sUrl.IndexOf("/", portStart) - 1;
                    string sPort = sUrl.Substring(portStart, portEnd - portStart + 1);
                    m_Port = Convert.ToInt32(sPort);
                    // With a port, the host ends two characters before the port digits (before the
                    // ':'), and the path starts at the '/' after the port.
                    hostEnd = portStart - 2;
                    urlPathStart = portEnd + 1;
                }
                // A zero port means none was given, so a default is chosen. Any occurrence of
                // "https" in the URL selects 443; otherwise 80 is used.
                if (m_Port == 0)
                {
                    if (sUrl.Contains("https"))
                    {
                        m_Port = HttpsPort;
                    }
                    else
                    {
                        m_Port = HttpPort;
                    }
                }
                string sHost = sUrl.Substring(hostStart, hostEnd - hostStart + 1);
                m_Url = sUrl.Substring(0, i + 2);
                m_Url += sUrl.Substring(hostStart, hostEnd - hostStart + 1);
                m_Url += sUrl.Substring(urlPathStart);

                // The address space gets its Server back-reference only when InitializeXmlService
                // returns without throwing.
                hr = InitializeXmlService(sUrl);
                m_TheOpcAddressSpace.Server = this;
            }
            catch (ResultIDException e)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("COpcDaServer.Initialize exception 0x{0:X} '{1}'", hr, e.Message);
            }
            catch (Exception e)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("COpcDaServer.Initialize exception 0x{0:X} '{1}'", hr, e.Message);
            }
            finally
            {
                Tracer.TraceInfo("< COpcDaServer.Initialize");
            }
            return hr;
        }

        /// <summary>
        /// Only the first call is forwarded to the address space; later calls with different
        /// arguments are ignored.
        /// </summary>
        public void InitializeRtNamesFormat(string prefix, char elemDelimiter, string rtDelimiter)
        {
            if (!m_RtName_Initialized)
            {
                m_RtName_Initialized = true;
                AddressSpace.InitializeRtNamesFormat(prefix, elemDelimiter, rtDelimiter);
            }
        }

        /// <summary>
        /// Returns one CItem per name, in the same order. A slot stays null when the address space
        /// cannot produce an identifier for that name or when its properties could not be fetched.
        /// Cached items are taken under the monitor. Uncached ones are created by CreateItems after
        /// the monitor is released, so the remote GetProperties call does not block other users of
        /// the cache.
        /// </summary>
        public void GetItems(String[] names,
                             out CItem[] items)
        {
            items = new CItem[names.Length];
            ItemIdentifier[] allItemIDs = null;
            try
            {
                // count number of items that need to be created
                allItemIDs = new ItemIdentifier[names.Length];
                UInt32 dwMissing = 0;
                try
                {
                    System.Threading.Monitor.Enter(this);

                    for (UInt32 i = 0; i < names.Length; i++)
                    {
                        // allItemIDs[i] stays null for cache hits. CreateItems relies on this,
                        // together with a null items[i], to tell which slots still need creating.
                        if (m_Cache.ContainsKey(names[i]))
                        {
                            items[i] = m_Cache[names[i]];
                            continue;
                        }

                        // creates item identifiers from Rt name
                        allItemIDs[i] = AddressSpace.OpcItemIdentifier(names[i]);

                        // A null identifier means the name is not resolvable. Such slots are not
                        // counted and stay null in the result.
                        if (allItemIDs[i] != null)
                        {
                            dwMissing++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.TraceError("COpcDaServer.GetItems exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
                }
                System.Threading.Monitor.Exit(this);

                // dwMissing sizes the compact identifier array in CreateItems, so it must equal
                // the number of non-null allItemIDs entries that are not cache hits.
                if (dwMissing != 0)
                {
                    CreateItems(dwMissing,
                                names,
                                allItemIDs,
                                ref items);
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.GetItems failed: 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
        }

        /// <summary>
        /// Fetches the properties for all missing items in one GetProperties call and then builds
        /// CItem objects for the ones the service accepted. The call runs without the monitor, so
        /// the cache is checked again afterwards in case another thread created the same item in
        /// the meantime.
        /// </summary>
        private void CreateItems(UInt32 dwMissing, // items to create
                                 String[] names,
                                 ItemIdentifier[] allItemIDs,
                                 ref CItem[] items)
        {
            if (dwMissing != 0)
            {
                // there are items to create
                ItemIdentifier[] itemIDs = new ItemIdentifier[dwMissing];
                // Only these three properties are requested, and property values are requested too
                // (ReturnPropertyValues is true), because the CItem is built from them.
                XmlQualifiedName[] PropertyNames = new XmlQualifiedName[3];
                PropertyNames[0] = Request.GetPropertyName(Property.DATATYPE);
                PropertyNames[1] = Request.GetPropertyName(Property.ACCESSRIGHTS);
                PropertyNames[2] = Request.GetPropertyName(Property.SCANRATE);

                UInt32 j = 0;
                for (UInt32 i = 0; i < names.Length; i++)
                {
                    if (items[i] == null
                       && allItemIDs[i] != null)
                    {
                        itemIDs[j] = allItemIDs[i];
                        j++;
                    }
                }
                PropertyReplyList[] propertyLists = null;
                OPCError[] Errors = null;
                ReplyBase replyBase = GetProperties(
                                            itemIDs,
                                            PropertyNames, "", null, null, false, true, false,
                                            out propertyLists, out Errors);

                // The property collections come back in the same order as itemIDs, which the index
                // j in the second pass depends on.
                ItemPropertyCollection[] itemProperties = Request.GetItemPropertyCollections(propertyLists);


                try
                {
                    System.Threading.Monitor.Enter(this);
                    // j is advanced for every slot that was sent to the service, including those
                    // found in the cache by now, so itemProperties[j] stays aligned with
                    // itemIDs[j].
                    j = 0;
                    for (UInt32 i = 0; i < names.Length; i++)
                    {
                        if (items[i] == null && allItemIDs[i] != null)
                        {
                            if (m_Cache.ContainsKey(names[i]))
                            {
                                // Item created by another thread
                                items[i] = m_Cache[names[i]];
                            }
                            else if (propertyLists != null
                                    && j < itemProperties.Length
                                    && itemProperties[j].ResultID == ResultID.S_OK)
                            {
                                // itemProperties[j] corresponds to itemIDs[j]
                                CItem item = new CItem(names[i], // Rt name or file path
                                                itemIDs[j].ItemName,
                                                itemIDs[j].ItemPath,
                                                itemProperties[j]);
                                // Items are cached under the Rt name. OnDataChanged later looks
                                // them up by ClientItemHandle, so that handle must carry the same
                                // name.
                                m_Cache[names[i]] = item;
                                items[i] = item;
                            }
                            // A slot whose property lookup failed stays null and is not cached, so
                            // a later GetItems call tries it again.
                            j++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.TraceError("COpcDaServer.GetItems exception(2) 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
                }
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Rounds a requested rate up to the nearest supported rate, falling back to the largest
        /// one. With supported rates 200, 500, 1000, 2000 and 3000, a request of 700 gives 1000, a
        /// request of 0 gives 200, and a request of 9000 gives 3000.
        /// </summary>
        public Int32 RevisedUpdateRate(Int32 requestedRate)
        {
            // The supported update rates are m_SupportedUpdateRates[]
            // result is the one just greater or equal to m_SupportedUpdateRates[]
            Int32 revisedUpdateRate = m_SupportedUpdateRates[m_SupportedUpdateRates.Length - 1];
            for (int i = 0; i < m_SupportedUpdateRates.Length; i++)
            {
                if (requestedRate <= m_SupportedUpdateRates[i])
                {
                    revisedUpdateRate = m_SupportedUpdateRates[i];
                    break;
                }
            }
            return revisedUpdateRate;
        }

        /// <summary>
        /// Reads the non-null items in one service call and spreads the results back over the
        /// caller's positions. arErrors must already have at least items.Length elements because it
        /// is filled in place. Null items get E_INVALID_ITEM_NAME, bad quality and the current UTC
        /// time. Exceptions are logged and rethrown.
        /// </summary>
        public void Read(CItem[] items,
                         ref Int32[] arErrors,
                         out Object[] arValues,
                         out Int16[] arQualities,
                         out DateTime[] arTimestamps)
        {
            RequestOptions options = new RequestOptions();
            options.ReturnItemTime = true;                  // We are interested in the item timestamps.

            // put all items into an itemlist
            ReadRequestItemList itemList = new ReadRequestItemList();
            ReplyItemList replyList = null;
            OPCError[] errors = null;
            ReplyBase replyBase = null;
            arValues = new Object[items.Length];
            arQualities = new Int16[items.Length];
            arTimestamps = new DateTime[items.Length];
            try
            {
                // how many items?
                Int32 itemCount = 0;
                foreach (CItem item in items)
                {
                    if (item != null)
                    {
                        itemCount++;
                    }
                }
                int j = 0;
                if (itemCount > 0)
                {
                    ReadRequestItem[] reqItems = new ReadRequestItem[itemCount];
                    // reqItems keeps only the non-null items, in order. The reply is walked with
                    // the same compact index j, so reply entry j belongs to the j-th non-null
                    // item.
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i] != null)
                        {
                            ReadRequestItem rri = new ReadRequestItem();
                            rri.ItemName = items[i].Identifier.ItemName;
                            rri.ItemPath = items[i].Identifier.ItemPath;
                            reqItems[j++] = rri;
                        }
                    }
                    itemList.Items = reqItems;

                    // m_ReadWriteLock allows only one Read or Write service call at a time on this
                    // object.
                    lock (m_ReadWriteLock)
                    {
                        replyBase = Read(options, itemList, out replyList, out errors);
                    }
                }
                // When every item is null, no request is sent and replyList stays null. That is
                // harmless because this loop then only takes the else branch.
                j = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                    {
                        ItemValue itemValue = replyList.Items[j];

                        Converter.IVar2Data(itemValue, out arValues[i], out arQualities[i], out arTimestamps[i],
                            out arErrors[i]);
                        j++;
                    }
                    else
                    {
                        arErrors[i] = ErrorCodes.E_INVALID_ITEM_NAME;
                        arQualities[i] = Rt2XmlCmnSvr.Utilities.Converter.m_IvarQualityBad;
                        arTimestamps[i] = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.Read failed: 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Writes arValues[i] to items[i] for every non-null item in one service call and fills
        /// arErrors by position. Null items get E_INVALID_ITEM_NAME. Both arrays must be at least
        /// items.Length long. Exceptions are logged and rethrown.
        /// </summary>
        public void Write(CItem[] items,
                          ref Int32[] arErrors,
                          ref Object[] arValues)
        {
            try
            {
                // find total number of items
                Int32 itemCount = 0;
                foreach (CItem item in items)
                {
                    if (item != null)
                    {
                        itemCount++;
                    }
                }
                int j = 0;
                ReplyItemList replyList = null;
                OPCError[] errors = null;
                if (itemCount > 0)
                {
                    RequestOptions options = new RequestOptions();
                    options.ReturnErrorText = false;         // Do not get the optional error strings from the server.

                    WriteRequestItemList itemList = new WriteRequestItemList();

                    itemList.Items = new ItemValue[itemCount];
                    // Values are not read back in the reply; only the per-item result codes are
                    // used.
                    Boolean returnValues = false;           // values are not returned on reply

                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i] != null)
                        {
                            ItemValue iv = new ItemValue();
                            iv.ItemName = items[i].Identifier.ItemName;
                            iv.ItemPath = items[i].Identifier.ItemPath;
                            iv.Value = arValues[i];
                            itemList.Items[j] = iv;
                            j++;
                        }
                    }
                    lock (m_ReadWriteLock)
                    {
                        Write(options, itemList, returnValues, out replyList, out errors);
                    }
                }
                j = 0;
                Int32 hrBase = ErrorCodes.E_INVALID_ITEM_NAME;
                ResultID rId = null;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                    {
                        // Each reply entry's ResultID name is turned into an OPC result and then
                        // into an HRESULT. As in Read, reply index j follows the order of the
                        // non-null items.
                        rId = Request.GetResultID(replyList.Items[j].ResultID);
                        arErrors[i] = (Int32)Converter.HResult(rId);
                        j++;
                    }
                    else
                    {
                        arErrors[i] = hrBase;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.Write failed: 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Adds subscribers to their items while holding the monitor. AddSubscriber returns the
        /// item's resulting update rate. When that rate is unchanged, the new subscriber is given
        /// the current data at once. When it changes, the item moves to the group for the new rate.
        /// After the whole batch, every group adjusts its service subscriptions once.
        /// </summary>
        public void Subscribe(CItemSubscriber[] arSubscribers)
        {
            try
            {
                System.Threading.Monitor.Enter(this);
                UInt32 iChanges = 0;
                for (int i = 0; i < arSubscribers.Length; i++)
                {
                    CItemSubscriber subscriber = arSubscribers[i];
                    if (subscriber != null)
                    {
                        // UInt32.MaxValue as an item's UpdateRate means the item belongs to no
                        // group yet, so there is no old group to leave.
                        UInt32 iOldRate = subscriber.Item.UpdateRate;
                        UInt32 iNewRate = subscriber.Item.AddSubscriber(subscriber);
                        if (iNewRate == iOldRate)
                        {
                            subscriber.OnDataChanged();
                        }
                        else
                        {
                            // removing from old group will cancel that subscription
                            // in AdjustSubscription() for this group which is done in the next stap
                            COpcDaGroup group = GetGroup(iNewRate);
                            group.AddItem(subscriber.Item);
                            iChanges++;
                            if (iOldRate < UInt32.MaxValue)
                            {
                                // valid iOldRate
                                COpcDaGroup oldGroup = GetGroup(iOldRate);
                                oldGroup.RemoveItem(subscriber.Item);
                                iChanges++;
                            }
                        }
                    }
                }
                // AdjustSubscriptions runs on every group, not only the changed ones, because an
                // item may have left one group and joined another.
                if (iChanges != 0)
                {
                    // do *not* call GetGroup in this loop because that will INVALIDATE the iterator
                    foreach (COpcDaGroup group in m_Groups.Values)
                    {
                        group.AdjustSubscriptions();
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.Subscribe exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Mirrors Subscribe. When removing a subscriber changes the item's rate, the item leaves
        /// its old group and joins the group for the new rate. A new rate of UInt32.MaxValue means
        /// no subscribers remain, and the item's value, quality and time are reset.
        /// </summary>
        public void Unsubscribe(CItemSubscriber[] arSubscribers)
        {
            try
            {
                System.Threading.Monitor.Enter(this);
                // One timestamp is taken for the whole batch, so every item reset here gets the
                // same time.
                DateTime serverDownTime = DateTime.UtcNow;
                UInt32 iChanges = 0;
                for (int i = 0; i < arSubscribers.Length; i++)
                {
                    CItemSubscriber subscriber = arSubscribers[i];
                    if (subscriber != null)
                    {
                        UInt32 iOldRate = subscriber.Item.UpdateRate;
                        UInt32 iNewRate = subscriber.Item.RemoveSubscriber(subscriber);
                        if (iNewRate != iOldRate)
                        {
                            COpcDaGroup oldGroup = GetGroup(iOldRate);          // remove from oldGroup
                            oldGroup.RemoveItem(subscriber.Item);
                            iChanges++;

                            if (iNewRate < UInt32.MaxValue)
                            {
                                COpcDaGroup newGroup = GetGroup(iNewRate);      // add to newGroup
                                newGroup.AddItem(subscriber.Item);
                                iChanges++;
                            }
                            else
                            {
                                subscriber.Item.ResetVQT(serverDownTime);
                            }
                        }
                    }
                }
                if (iChanges != 0)
                {
                    // do *not* call GetGroup in this loop because that will INVALIDATE the iterator
                    foreach (COpcDaGroup group in m_Groups.Values)
                    {
                        group.AdjustSubscriptions();
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.Unsubscribe exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Takes the same monitor that guards the cache and groups, so a caller can keep items
        /// consistent across several calls. It must be paired with EndAccessItems on the same
        /// thread; the monitor is reentrant, so the guarded methods can still be called in between.
        /// </summary>
        public void BeginAccessItems()
        {
            Monitor.Enter(this);
        }

        public void EndAccessItems()
        {
            Monitor.Exit(this);
        }

        /// <summary>
        /// Only a transition from connected starts the recovery thread. Clearing the flag first
        /// makes further failures skip queueing another HandleServerDown.
        /// </summary>
        public void OnSubscriptionFailed()
        {
            if (IsConnected)
            {
                m_bIsConnected = false;
                ThreadPool.QueueUserWorkItem(new WaitCallback(HandleServerDown), null);
            }
        }

        public CAddressSpace AddressSpace
        {
            get
            {
                return m_TheOpcAddressSpace;
            }
        }

        public Boolean IsConnected
        {
            get
            {
                return m_bIsConnected;
            }
        }

        /// <summary>
        /// The setter only takes effect while the ID is still 0, so the first non-zero value
        /// sticks.
        /// </summary>
        public UInt32 ID
        { get { return this.m_ID; } set { if ( ID == 0 ) m_ID = value; } }

        #region OpcXml.Da10.Service

        /// <summary>
        /// Passes the call straight to the service, bracketed by top-level trace calls; the
        /// continuation point is passed through by reference.
        /// </summary>
        public ReplyBase Browse(
                            XmlQualifiedName[] PropertyNames,
                            string LocaleID,
                            string ClientRequestHandle,
                            string ItemPath,
                            string ItemName,
                            ref string ContinuationPoint,
                            int MaxElementsReturned,
                            browseFilter BrowseFilter,
                            string ElementNameFilter,
                            string VendorFilter,
                            bool ReturnAllProperties,
                            bool ReturnPropertyValues,
                            bool ReturnErrorText,
                            out BrowseElement[] Elements,
                            out OPCError[] Errors,
                            out bool MoreElements)
        {
            Tracer.ToplevelCall_In("XmlService.Browse path '{0}' item '{1}'", ItemPath, ItemName);
            ReplyBase reply = null;
            try
            {
                reply = XmlService.Browse(
                          PropertyNames,
                          LocaleID,
                          ClientRequestHandle,
                          ItemPath,
                          ItemName,
                          ref ContinuationPoint,
                          MaxElementsReturned,
                          BrowseFilter,
                          ElementNameFilter,
                          VendorFilter,
                          ReturnAllProperties,
                          ReturnPropertyValues,
                          ReturnErrorText,
                          out Elements,
                          out Errors,
                          out MoreElements);
            }
            finally
            {
                Tracer.ToplevelCall_Out("XmlService.Browse", 0);
            }
            return reply;
        }
        /// <summary>
        /// Thin traced pass-through to the service; it is used by CreateItems to fetch item
        /// properties.
        /// </summary>
        public ReplyBase GetProperties(
                            ItemIdentifier[] ItemIDs,
                            XmlQualifiedName[] PropertyNames,
                            string LocaleID,
                            string ClientRequestHandle,
                            string ItemPath,
                            bool ReturnAllProperties,
                            bool ReturnPropertyValues,
                            bool ReturnErrorText,
                            out PropertyReplyList[] PropertyLists,
                            out OPCError[] Errors)
        {
            Tracer.Outgoing_Call("XmlService.GetProperties {0} items, {1} properties", ItemIDs.Length, PropertyNames.Length);
            ReplyBase reply = null;
            try
            {
                reply = XmlService.GetProperties(
                          ItemIDs,
                          PropertyNames,
                          LocaleID,
                          ClientRequestHandle,
                          ItemPath,
                          ReturnAllProperties,
                          ReturnPropertyValues,
                          ReturnErrorText,
                          out PropertyLists,
                          out Errors);
            }
            finally
            {
                Tracer.Outgoing_Returned("XmlService.GetProperties");
            }
            return reply;
        }

        /// <summary>
        /// Thin traced pass-through. Callers in this class hold m_ReadWriteLock around it.
        /// </summary>
        public ReplyBase Read(
            RequestOptions Options,
            ReadRequestItemList ItemList,
            out ReplyItemList RItemList,
            out OPCError[] Errors)
        {
            Tracer.Outgoing_Call("XmlService.Read {0} items", ItemList.Items.Length);
            ReplyBase reply = null;
            try
            {
                reply = XmlService.Read(
                                   Options,
                                   ItemList,
                                   out RItemList,
                                   out Errors);
            }
            finally
            {
                Tracer.Outgoing_Returned("XmlService.Read");
            }
            return reply;
        }

        /// <summary>
        /// Creates a server subscription, records its handle for the polling thread, starts that
        /// thread if none is running, and forwards any initial values to the cached items. The
        /// Items array of the returned list is set to null afterwards, so the caller receives the
        /// handle and reply but not the values.
        /// </summary>
        public ReplyBase Subscribe(
                    RequestOptions Options,
                    SubscribeRequestItemList ItemList,
                    bool ReturnValuesOnReply,
                    int SubscriptionPingRate,
                    out SubscribeReplyItemList RItemList,
                    out OPCError[] Errors,
                    out string ServerSubHandle)
        {
            Tracer.Outgoing_Call("XmlService {0} Subscribe rate {1}, {2} items", ID, ItemList.RequestedSamplingRate, ItemList.Items.Length);
            ReplyBase reply = null;
            try
            {
                DateTime sendTime;
                // m_SubscriptionLock keeps service Subscribe and SubscriptionCancel calls from
                // overlapping. The send time is taken inside the lock so it excludes time spent
                // waiting for the lock.
                lock (m_SubscriptionLock)
                {
                    sendTime = DateTime.UtcNow;
                    reply = XmlService.Subscribe(
                              Options,
                              ItemList,
                              ReturnValuesOnReply,
                              SubscriptionPingRate,
                              out RItemList,
                              out Errors,
                              out ServerSubHandle);
                }
                // Add the ServerSubHandle to the list of ServerSubHandles
                if (ServerSubHandle != null && ServerSubHandle != "")
                {
                    lock (this)
                    {
                        // Setting the changed flag makes a running polling loop rebuild its handle
                        // array before its next request.
                        m_ServerSubHandlesChanged = true;
                        // The offset is the service's receive time converted to UTC minus the
                        // local send time. It combines clock difference and transit time and
                        // becomes the polling thread's starting estimate for HoldTime.
                        m_TimeDiffWebService = reply.RcvTime.ToUniversalTime() - sendTime;
                        if (!m_ServerSubHandles.ContainsKey(ServerSubHandle))
                        {
                            m_ServerSubHandles[ServerSubHandle] = ServerSubHandle;
                            Tracer.TraceInfo("XmlService.Subscribe {0} ServerSubHandles, added '{1}'", m_ServerSubHandles.Count, ServerSubHandle);
                        }
                        else
                            Tracer.TraceError("XmlService.Subscribe serverSubHandle {0} not unique", ServerSubHandle);

                        // m_SPR_ThreadID is 0 only while no polling loop runs. If two loops still
                        // get queued, DoSubscriptionPolledRefresh lets only one of them run.
                        if (m_ServerSubHandles.Count > 0
                            && m_SPR_ThreadID == 0)
                        {
                            Tracer.TraceInfo("XmlService.Subscribe SPR_Thread started");
                            ThreadPool.QueueUserWorkItem(new WaitCallback(DoSubscriptionPolledRefresh));
                        }
                    }
                }
                else
                    Tracer.TraceError("XmlService.Subscribe serverSubHandle is empty");

                // move the values to client
                if (RItemList.Items.Length != 0)
                {
                    ItemValue[] values = new ItemValue[RItemList.Items.Length];
                    for (UInt32 i = 0; i < RItemList.Items.Length; i++)
                    {
                        values[i] = RItemList.Items[i].ItemValue;
                    }
                    OnDataChanged(values);

                    RItemList.Items = null;
                }
            }
            finally
            {
                Tracer.Outgoing_Returned("XmlService.Subscribe");
            }
            return reply;
        }

        /// <summary>
        /// The handle is dropped locally and the changed flag set before the service call, so the
        /// polling loop stops asking for it. When the last handle goes, the loop ends and clears
        /// m_SPR_ThreadID.
        /// </summary>
        public void SubscriptionCancel(string ServerSubHandle, ref string ClientRequestHandle)
        {
            if (ServerSubHandle != null && ServerSubHandle != "" && m_ServerSubHandles.ContainsKey(ServerSubHandle))
            {
                lock (this)
                {
                    m_ServerSubHandles.Remove(ServerSubHandle);
                    m_ServerSubHandlesChanged = true;
                }
            }
            Tracer.Outgoing_Call("XmlService.SubscriptionCancel serverSubHandle '{0}'", ServerSubHandle);
            try
            {
                lock (m_SubscriptionLock)
                {
                    XmlService.SubscriptionCancel(ServerSubHandle, ref ClientRequestHandle);
                }
            }
            finally
            {
                Tracer.Outgoing_Returned("XmlService.SubscriptionCancel");
            }
        }

        /// <summary>
        /// Thin traced pass-through. RItemList is set to null first, so the finally block can
        /// report whether the service returned item lists.
        /// </summary>
        private ReplyBase SubscriptionPolledRefresh(
                        RequestOptions Options,
                        string[] ServerSubHandles,
                        DateTime HoldTime,
                        bool HoldTimeSpecified,
                        int WaitTime,
                        bool ReturnAllItems,
                        out string[] InvalidServerSubHandles,
                        out SubscribePolledRefreshReplyItemList[] RItemList,
                        out OPCError[] Errors,
                        out bool DataBufferOverflow)
        {
            Tracer.Outgoing_Call("XmlService.SubscriptionPolledRefresh {0} serverSubhandles", ServerSubHandles.Length);
            ReplyBase reply = null;
            RItemList = null;
            try
            {
                reply = XmlService.SubscriptionPolledRefresh(
                                     Options,
                                     ServerSubHandles,
                                     HoldTime,
                                     HoldTimeSpecified,
                                     WaitTime,
                                     ReturnAllItems,
                                     out InvalidServerSubHandles,
                                     out RItemList,
                                     out Errors,
                                     out DataBufferOverflow);
            }
            finally
            {
                if (RItemList != null)
                {
                    Tracer.Outgoing_Returned("XmlService.SubscriptionPolledRefresh {0} rItemLists", RItemList.Length);
                }
                else
                {
                    Tracer.Outgoing_Returned("XmlService.SubscriptionPolledRefresh rItemLists is null");
                }
            }
            return reply;
        }

        /// <summary>
        /// Thin traced pass-through. Callers in this class hold m_ReadWriteLock around it.
        /// </summary>
        public ReplyBase Write(
            RequestOptions Options,
            WriteRequestItemList ItemList,
            bool ReturnValuesOnReply,
            out ReplyItemList RItemList,
            out OPCError[] Errors)
        {
            Tracer.Outgoing_Call("XmlService.Write {0} items", ItemList.Items.Length);
            ReplyBase reply = null;
            try
            {
                reply = XmlService.Write(
                          Options,
                          ItemList,
                          ReturnValuesOnReply,
                          out RItemList,
                          out Errors);
            }
            finally
            {
                Tracer.Outgoing_Returned("XmlService.Write");
            }
            return reply;
        }
        #endregion OpcXml.Da10.Service

        /// <summary>
        /// Last measured offset between the service's receive time and local send time, from the
        /// status check or the latest Subscribe.
        /// </summary>
        public TimeSpan TimeDiffWebService
        {
            get { return m_TimeDiffWebService; }
        }

        private Service XmlService
        {
            get { return m_TheXmlService; }
        }

        /// <summary>
        /// Needs m_Url set by Initialize. It builds the proxy with credentials, port, proxy
        /// settings and the SOAP timeout, then checks status. Failures while building the proxy are
        /// only logged. If the proxy was never created, CheckStatus throws NotConnectedException,
        /// which reaches Initialize's handler.
        /// </summary>
        private Int32 InitializeXmlService(String sUrl)
        {
            Int32 hr = ErrorCodes.E_FAIL;
            if (m_Url == null) throw new System.ArgumentNullException("url");

            try
            {
                m_TheXmlService = new Service();
                m_TheXmlService.Credentials = (m_ConnectData != null) ? m_ConnectData.GetCredential(null, null) : null;

                URL serverurl = new URL(m_Url);
                // The port parsed or defaulted in Initialize is put back into the URL here,
                // because m_Url carries no port.
                serverurl.Port = m_Port;
                string url = serverurl.ToString();

                m_TheXmlService.Url = url;
                // Without ConnectData a new WebProxy with no address is used.
                m_TheXmlService.Proxy = (m_ConnectData != null) ? m_ConnectData.GetProxy() : new WebProxy();
                // The same SOAPTimeout value also caps the supported update rates in the
                // constructor.
                m_TheXmlService.Timeout = (Int32)CSettings.Settings.Configuration.SOAPTimeout;
                m_TheXmlService.UnsafeAuthenticatedConnectionSharing = true;
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.InitializeXmlService exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
            try
            {
                CheckStatus();
                if (IsConnected)
                {
                    Tracer.Trace0("Service {0} connected.", m_Url);
                    hr = ErrorCodes.S_OK;
                }
            }
            catch (WebException e)
            {
                Tracer.TraceError("COpcDaServer.InitializeXmlService failed: 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
                // A connect failure and any other web error are turned into different OPC
                // exceptions so callers can tell them apart.
                if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    throw new Opc.ConnectFailedException(e);
                }
                throw new Opc.AccessDeniedException(e);
            }
            return hr;
        }

        /// <summary>
        /// Asks the service for its status. Running and test count as connected and refresh the
        /// clock offset; any other state clears the connected flag without starting recovery. Web
        /// errors propagate to the caller.
        /// </summary>
        private void CheckStatus()
        {
            if (m_TheXmlService == null) throw new Opc.NotConnectedException();
            ServerStatus serverStatus = null;
            DateTime sendTime = DateTime.UtcNow;
            ReplyBase reply = m_TheXmlService.GetStatus(null, null, out serverStatus);
            if (reply.ServerState == serverState.running
                || serverState.test == reply.ServerState)
            {
                m_TimeDiffWebService = reply.RcvTime.ToUniversalTime() - sendTime;
                m_bIsConnected = true;
            }
            else
            {   // Do not call OnSubscriptionFailed
                m_bIsConnected = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread queued by OnSubscriptionFailed. It tells all groups the
        /// server is down, then retries CheckStatus every 5000 ms, ignoring errors, until the
        /// server reports running or test, and finally tells all groups it is up. There is no retry
        /// limit.
        /// </summary>
        private void HandleServerDown(Object notUsed)
        {
            try
            {
                Tracer.TraceError("Service {0} disconnected", m_Url);
                OnServerDown();

                while (!IsConnected)
                {
                    try
                    {
                        CheckStatus();
                    }
                    catch (Exception)
                    {
                    }
                    if (!IsConnected)
                    {	// sleep and try again
                        System.Threading.Thread.Sleep(5000);
                    }
                }

                if (IsConnected)
                {
                    Tracer.Trace0("Service {0} reconnected", m_Url);
                    OnServerUp();
                }
            }
            catch (Exception e)
            {
                Tracer.TraceError("COpcDaServer.HandleServerDown exception 0x{0:X} '{1}'", Marshal.GetExceptionCode(), e.Message);
            }
        }
        /// <summary>
        /// Every group receives the same down time, taken once under the monitor.
        /// </summary>
        private void OnServerDown()
        {
            try
            {
                System.Threading.Monitor.Enter(this);
                DateTime serverDownTime = DateTime.UtcNow;
                foreach (COpcDaGroup group in m_Groups.Values)
                {
                    group.OnServerDown(serverDownTime);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        private void OnServerUp()
        {
            try
            {
                System.Threading.Monitor.Enter(this);
                foreach (COpcDaGroup group in m_Groups.Values)
                {
                    group.OnServerUp();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Returns the group for an update rate, creating and storing it on first use. Callers hold
        /// the monitor on this object, and it must not be called while m_Groups is being
        /// enumerated.
        /// </summary>
        private COpcDaGroup GetGroup(UInt32 updateRate)
        {
            COpcDaGroup rGrp = null;
            if (m_Groups.ContainsKey(updateRate))
            {
                rGrp = m_Groups[updateRate];
            }
            else
            {
                rGrp = new COpcDaGroup(this, updateRate);
                m_Groups[updateRate] = rGrp;
            }
            return rGrp;
        }

        /// <summary>
        /// The polling loop. The outer loop takes a snapshot of the registered handles and ends
        /// when none remain, clearing m_SPR_ThreadID so the next Subscribe can start a new loop.
        /// The inner loop keeps polling with that snapshot until the handle set changes, the
        /// service reports invalid handles, or a call throws.
        /// </summary>
        public void DoSubscriptionPolledRefresh(Object notUsed)
        {
            Int32 myThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
            lock (this)
            {
                // Another thread already owns the loop, so this one returns; a non-zero ID equal
                // to this thread's continues.
                if (m_SPR_ThreadID != 0)
                {
                    if (m_SPR_ThreadID != myThreadID)
                    {
                        Tracer.TraceInfo("COpcDaServer {0} DoSubscriptionPolledRefresh polling thread is {1}", ID, m_SPR_ThreadID);
                        return;
                    }
                }
                m_SPR_ThreadID = myThreadID;
            }
            Tracer.TraceInfo("COpcDaServer {0} SubscriptionPolledRefresh thread {1}, loop started", ID, myThreadID);

            RequestOptions options = new RequestOptions();
            options.ReturnErrorText = false;     // do not get the optional error strings from the server
            options.ReturnItemName = false;      // client and server use the same item names
            options.ReturnItemTime = true;       // get the optional item timestamps

            // Request the server to use the highest supported update rate for the SubscriptionPingRate.
            // If the changes are transmitted, they are returned with a server update rate.
            // The Subscribe function returns the update rate that will be used
            Int32 SubscriptionPingRate = m_SupportedUpdateRates[m_SupportedUpdateRates.Length - 1];

            ReplyBase reply = null;

            // Use the average difference as estimate for the difference in clock time.
            // It is influenced by blocked threads and varying send/receive times.
            // As soon as the timeDiffWebService is negative, the SPR request timeouts.
            TimeSpan timeDiffWebService = this.TimeDiffWebService;
            // The margin is the smallest supported rate and the wait time is the largest. With
            // supported rates 200 to 3000 and a measured offset of 50 ms, each request sets
            // HoldTime 250 ms after the local send time and WaitTime to 3000 ms.
            TimeSpan timeDiffWebServiceMargin = TimeSpan.FromMilliseconds(m_SupportedUpdateRates[0]);

            while (true)
            {
                string[] arServerSubHandles = null;
                lock (this)
                {
                    m_ServerSubHandlesChanged = false;
                    Int32 nSubHandles = m_ServerSubHandles.Keys.Count;
                    if (nSubHandles > 0)
                    {
                        arServerSubHandles = new string[nSubHandles];
                        UInt32 idx = 0;
                        foreach (string serverSubHandle in m_ServerSubHandles.Keys)
                        {
                            arServerSubHandles[idx++] = serverSubHandle;
                        }
                    }
                    else
                    {
                        Tracer.TraceInfo("COpcDaServer {0} SubscriptionPolledRefresh, 0 ServerSubHandles", ID);
                        // Resetting to 0 inside the same lock that Subscribe uses to check it
                        // means a later Subscribe sees no loop running and queues a new one.
                        m_SPR_ThreadID = 0;
                        break;
                    }
                }
                while (true)
                {
                    // Checked before every request so added or cancelled handles take effect at
                    // the next poll.
                    lock (this)
                    {
                        if (m_ServerSubHandlesChanged)
                        {
                            Tracer.TraceInfo("COpcDaServer {0} SubscriptionPolledRefresh, ServerSubHandles changed", ID);
                            break;
                        }
                    }
                    string[] invalidHandles = null;
                    SubscribePolledRefreshReplyItemList[] rItemLists = null;
                    OPCError[] errors = null;
                    bool dataBufferOverflow = false;
                    try
                    {
                        DateTime sendTime = DateTime.UtcNow;
                        // HoldTime is given in the service's clock, so the last measured offset is
                        // added to local time before the margin.
                        DateTime holdTime = sendTime + timeDiffWebService + timeDiffWebServiceMargin;
                        reply = SubscriptionPolledRefresh(
                                            options, arServerSubHandles,
                                            holdTime, true, SubscriptionPingRate,
                                            false,
                                            out invalidHandles, out rItemLists, out errors,
                                            out dataBufferOverflow);
                        // Each reply refreshes the offset used for the next HoldTime.
                        timeDiffWebService = reply.RcvTime.ToUniversalTime() - sendTime;
                        // move the values to client
                        for (int i = 0; rItemLists != null && i < rItemLists.Length; i++)
                        {
                            if (rItemLists[i].Items != null)
                            {
                                OnDataChanged(rItemLists[i].Items);
                            }
                        }
                        // A false result breaks to the outer loop, which rebuilds the handle
                        // array; if the handles were cleared, the outer loop ends.
                        if (!HandleInvalidServerSubHandles(invalidHandles))
                        {   // break inner loop
                            break;
                        }
                        // No invalid subhandles: continue
                    }
                    catch (Exception e)
                    {
                        Tracer.TraceError("COpcDaServer.SubscriptionPolledRefresh failed: 0x{0:X} {1}",
                                          Marshal.GetExceptionCode(), e.Message);
                        // After a failed poll every handle is forgotten, so the outer loop ends,
                        // and OnSubscriptionFailed starts recovery if the connection was still
                        // marked up.
                        lock (this)
                        {
                            m_ServerSubHandles.Clear();
                        }
                        OnSubscriptionFailed();
                        break;
                    }
                } // end inner loop
            } // end outer loop 
            Tracer.TraceInfo("COpcDaServer SubscriptionPolledRefresh loop completed");
        }

        /// <summary>
        /// Returns false when the service reports any invalid handle. If at least one reported
        /// handle is still registered here, all handles are cleared and OnSubscriptionFailed starts
        /// recovery. Handles that are unknown, null or empty are only logged.
        /// </summary>
        private Boolean HandleInvalidServerSubHandles(string[] InvalidServerSubHandles)
        {
            Boolean subscriptionOk = true; // all subHandles ok
            if (InvalidServerSubHandles != null && InvalidServerSubHandles.Length != 0)
            {
                Tracer.TraceInfo("COpcDaServer {0} SubscriptionPolledRefresh returned {1} invalid subHandles",
                    ID, InvalidServerSubHandles.Length);
                subscriptionOk = false;

                UInt32 nDeletedHandles = 0;
                lock (this)
                {
                    for (Int32 i = 0; i < InvalidServerSubHandles.Length; i++)
                    {
                        if (InvalidServerSubHandles[i] != null
                            && InvalidServerSubHandles[i] != ""
                            && m_ServerSubHandles.ContainsKey(InvalidServerSubHandles[i]))
                        {   // This InvalidserverSubHandle is recognised so this service did not clean up before deleting\the subscription
                            nDeletedHandles++;
                            Tracer.TraceError("COpcDaServer.SubscriptionPolledRefresh removed handle '{0}'",
                                InvalidServerSubHandles[i]);
                        }
                        else
                        {   // Not expected, apparently ok, no further actions
                            Tracer.TraceInfo("COpcDaServer.SubscriptionPolledRefresh invalid handle '{0}'",
                                InvalidServerSubHandles[i] == null ? "null" : InvalidServerSubHandles[i]);
                        }
                    }
                    // A single recognised handle clears the whole set, not only the reported
                    // handles.
                    if (nDeletedHandles != 0)
                    {
                        m_ServerSubHandles.Clear();
                    }
                }
                if (nDeletedHandles != 0)
                {
                    OnSubscriptionFailed();
                }
            }
            return subscriptionOk;
        }

        /// <summary>
        /// Applies values from Subscribe or polling to the cached items under the monitor. Values
        /// are matched by ClientItemHandle against the cache key, and values for names not in the
        /// cache are skipped.
        /// </summary>
        private void OnDataChanged(ItemValue[] values)
        {
            Tracer.TraceInfo("> XmlServer.OnDataChanged, {0} values", values.Length);
            try
            {
                System.Threading.Monitor.Enter(this);
                foreach (ItemValue itemValue in values)
                {
                    if (m_Cache.ContainsKey(itemValue.ClientItemHandle))
                    {
                        // This item is in the cache
                        CItem item = m_Cache[itemValue.ClientItemHandle];

                        Object itemData;
                        Int16 itemQuality;
                        DateTime itemTimestamp;
                        Int32 itemError;
                        // Each value is converted to data, quality, timestamp and error the same
                        // way Read converts its results.
                        Converter.IVar2Data(itemValue, out itemData, out itemQuality, out itemTimestamp, out itemError);

                        item.SetVQT(itemData, itemQuality, itemTimestamp, itemError);
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
                Tracer.TraceInfo("< XmlServer.OnDataChanged");
            }
        }

        private void DoCancelSubscriptions(object srvSubHandles)
        {
            string[] serverSubHandles = (string[])srvSubHandles;
        }
        private const Int32 HttpsPort = 443;
        private const Int32 HttpPort = 80;
        private String m_Url;
        private String m_Username;
        private String m_Password;
        /// <summary>
        /// The constructor keeps the leading entries below the SOAP timeout; the first kept entry
        /// becomes the polling margin and the last the ping rate.
        /// </summary>
        private static Int32[] m_AllUpdateRates = 
        {
            200, 500,  1000,  2000,  3000,  5000, // Supported by RT WinAC 
            1000, 2000, 5000, 10000, 20000, 60000 // Supported by RT WinCC
        };
        /// <summary>
        /// Prefix of m_AllUpdateRates below the SOAP timeout, set once in the constructor.
        /// </summary>
        private Int32[] m_SupportedUpdateRates;
        /// <summary>
        /// Volatile because the polling, recovery and caller threads read and write it without a
        /// common lock.
        /// </summary>
        private volatile Boolean m_bIsConnected = false;
        /// <summary>
        /// 0 until Initialize parses a port or picks 80 or 443.
        /// </summary>
        private Int32 m_Port = 0;
        private Opc.ConnectData m_ConnectData = null;
        private OpcXml.Da10.Service m_TheXmlService = null;
        private TimeSpan m_TimeDiffWebService = new TimeSpan();// For SubscriptionPolledRefresh WaitTime.

        private Boolean m_RtName_Initialized = false;
        private CAddressSpace m_TheOpcAddressSpace = new CAddressSpace();

        /// <summary>
        /// Cache of created items keyed by Rt name; it is read and written only under the monitor
        /// on this object.
        /// </summary>
        private Dictionary<String, OpcRtCache.CItem> m_Cache = new Dictionary<String, OpcRtCache.CItem>();

        /// <summary>
        /// One group per update rate, created on demand by GetGroup and never removed here.
        /// </summary>
        private Dictionary<UInt32, COpcDaGroup> m_Groups = new Dictionary<UInt32, COpcDaGroup>();
        /// <summary>
        /// Serializes the service Read and Write calls made by the item-level Read and Write.
        /// </summary>
        private Object m_ReadWriteLock = new Object();
        /// <summary>
        /// Serializes service Subscribe and SubscriptionCancel calls.
        /// </summary>
        private Object m_SubscriptionLock = new Object();
        /// <summary>
        /// Used as a set, with each key mapped to itself; it holds the server subscription handles
        /// the polling loop sends.
        /// </summary>
        private Dictionary<String, String> m_ServerSubHandles = new Dictionary<String, String>();
        private Boolean m_ServerSubHandlesChanged = false; // msut be protected by this.Lock
        /// <summary>
        /// Set by DoSubscriptionPolledRefresh under the monitor, and checked by Subscribe before
        /// queueing a new loop.
        /// </summary>
        private Int32 m_SPR_ThreadID = 0;// ThreadID off the current polling thread. Is 0 if the loop us stopped.
        /// <summary>
        /// 0 means not yet assigned; see the ID property.
        /// </summary>
        private UInt32 m_ID = 0;
    }
}
