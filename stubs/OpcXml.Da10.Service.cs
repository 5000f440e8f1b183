// Stand-in for OpcXml.Da10.Service, the SOAP client of an OPC XML-DA server in front of a PLC;
// neither can be had here. In its place runs an in-process stand-in of that server: one server per
// URL on this machine (localhost), each starting from the items in items.txt. It does the real work
// of the calls the project makes: browse, get properties, read, write, subscribe, poll and cancel.
// A server elsewhere can't be reached; Service.SetRunning stops and starts a server, as taking the
// real one down and up would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Opc.Da;

namespace OpcXml.Da10
{
    public class Service
    {
        /// <summary>
        /// These connection settings are kept but never used in this stub, because no call leaves
        /// the process; a SOAP client sends each request to Url with the credentials, proxy and
        /// timeout set here.
        /// </summary>
        public ICredentials Credentials { get; set; }
        public IWebProxy Proxy { get; set; }
        public string Url { get; set; }
        public int Timeout { get; set; }
        public bool UnsafeAuthenticatedConnectionSharing { get; set; }

        // stops or starts the server at url; a stopped server answers no call and loses its subscriptions
        public static void SetRunning(string url, bool running)
        {
            Server.At(url).SetRunning(running);
        }

        public ReplyBase GetStatus(string LocaleID, string ClientRequestHandle, out ServerStatus Status)
        {
            Status = new ServerStatus();
            return Server.Connect(Url).Reply();
        }

        public ReplyBase Browse(XmlQualifiedName[] PropertyNames, string LocaleID, string ClientRequestHandle,
            string ItemPath, string ItemName, ref string ContinuationPoint, int MaxElementsReturned,
            browseFilter BrowseFilter, string ElementNameFilter, string VendorFilter, bool ReturnAllProperties,
            bool ReturnPropertyValues, bool ReturnErrorText, out BrowseElement[] Elements, out OPCError[] Errors,
            out bool MoreElements)
        {
            // The whole list comes in one reply: the continuation point, MaxElementsReturned and
            // the filters are ignored, whereas an XML-DA server may filter elements and return
            // part of the list with a continuation point.
            ContinuationPoint = null;
            MoreElements = false;
            return Server.Connect(Url).Browse(ItemPath, ItemName, ReturnAllProperties, ReturnPropertyValues,
                out Elements, out Errors);
        }

        public ReplyBase GetProperties(ItemIdentifier[] ItemIDs, XmlQualifiedName[] PropertyNames, string LocaleID,
            string ClientRequestHandle, string ItemPath, bool ReturnAllProperties, bool ReturnPropertyValues,
            bool ReturnErrorText, out PropertyReplyList[] PropertyLists, out OPCError[] Errors)
        {
            // Errors stays empty; an unknown item shows only in the ResultID of its own list.
            Errors = new OPCError[0];
            return Server.Connect(Url).GetProperties(ItemIDs, PropertyNames, ReturnAllProperties, ReturnPropertyValues,
                out PropertyLists);
        }

        public ReplyBase Read(RequestOptions Options, ReadRequestItemList ItemList, out ReplyItemList RItemList,
            out OPCError[] Errors)
        {
            Errors = new OPCError[0];
            return Server.Connect(Url).Read(Options, ItemList, out RItemList);
        }

        public ReplyBase Write(RequestOptions Options, WriteRequestItemList ItemList, bool ReturnValuesOnReply,
            out ReplyItemList RItemList, out OPCError[] Errors)
        {
            Errors = new OPCError[0];
            return Server.Connect(Url).Write(Options, ItemList, ReturnValuesOnReply, out RItemList);
        }

        public ReplyBase Subscribe(RequestOptions Options, SubscribeRequestItemList ItemList, bool ReturnValuesOnReply,
            int SubscriptionPingRate, out SubscribeReplyItemList RItemList, out OPCError[] Errors,
            out string ServerSubHandle)
        {
            Errors = new OPCError[0];
            return Server.Connect(Url).Subscribe(Options, ItemList, ReturnValuesOnReply, out RItemList,
                out ServerSubHandle);
        }

        public ReplyBase SubscriptionPolledRefresh(RequestOptions Options, string[] ServerSubHandles, DateTime HoldTime,
            bool HoldTimeSpecified, int WaitTime, bool ReturnAllItems, out string[] InvalidServerSubHandles,
            out SubscribePolledRefreshReplyItemList[] RItemList, out OPCError[] Errors, out bool DataBufferOverflow)
        {
            Errors = new OPCError[0];
            DataBufferOverflow = false;
            // A HoldTime that is not specified becomes DateTime.MinValue, so the hold wait is
            // skipped. DataBufferOverflow is always false, since each item keeps one change flag
            // and not a buffer, and only its latest value comes back.
            return Server.Connect(Url).SubscriptionPolledRefresh(Options, ServerSubHandles,
                HoldTimeSpecified ? HoldTime.ToUniversalTime() : DateTime.MinValue, WaitTime, ReturnAllItems,
                out InvalidServerSubHandles, out RItemList);
        }

        public void SubscriptionCancel(string ServerSubHandle, ref string ClientRequestHandle)
        {
            Server.Connect(Url).SubscriptionCancel(ServerSubHandle);
        }
    }

    // one stand-in OPC XML-DA server
    internal class Server
    {
        private const float ScanRate = 100.0f;  // ms

        private static Dictionary<string, Server> m_Servers = new Dictionary<string, Server>();

        private bool m_Running = true;
        private List<Item> m_Items = new List<Item>();
        private Dictionary<string, Subscription> m_Subscriptions = new Dictionary<string, Subscription>();
        private int m_LastSubHandle = 0;

        private class Item
        {
            public string Name;
            public Type Type;
            public object Value;
            public bool Writable;
            public DateTime Timestamp;
        }

        private class SubscribedItem
        {
            public Item Item;
            public string ItemPath;
            public string ItemName;
            public string ClientItemHandle;
            public bool Changed;
        }

        private class Subscription
        {
            public List<SubscribedItem> Items = new List<SubscribedItem>();
        }

        private Server()
        {
            using (Stream stream = typeof(Server).Assembly.GetManifestResourceStream("items.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 4 || fields[0].StartsWith("#"))
                        continue;
                    Item item = new Item();
                    item.Name = fields[0];
                    item.Type = Request.GetSystemType(new XmlQualifiedName(fields[1]));
                    item.Value = Convert.ChangeType(string.Join(" ", fields, 2, fields.Length - 3), item.Type,
                        CultureInfo.InvariantCulture);
                    item.Writable = fields[fields.Length - 1] != "readable";
                    item.Timestamp = DateTime.UtcNow;
                    m_Items.Add(item);
                }
            }
        }

        // the server at url, made on first use
        public static Server At(string url)
        {
            string key = new Uri(url).GetLeftPart(UriPartial.Path);
            lock (m_Servers)
            {
                Server server;
                if (!m_Servers.TryGetValue(key, out server))
                {
                    server = new Server();
                    m_Servers[key] = server;
                }
                return server;
            }
        }

        // the server at url if it answers: it runs on this machine and is not stopped
        public static Server Connect(string url)
        {
            // Any host that is not a loopback address fails as an unreachable server does, with a
            // ConnectFailure WebException.
            if (!new Uri(url).IsLoopback)
                throw new WebException("No server at " + url, WebExceptionStatus.ConnectFailure);
            Server server = At(url);
            lock (server)
                server.CheckRunning();
            return server;
        }

        public void SetRunning(bool running)
        {
            lock (this)
            {
                m_Running = running;
                if (!running)
                    m_Subscriptions.Clear();
                Monitor.PulseAll(this);
            }
        }

        public ReplyBase Reply()
        {
            ReplyBase reply = new ReplyBase();
            reply.RcvTime = DateTime.UtcNow;
            reply.ServerState = serverState.running;
            return reply;
        }

        public ReplyBase Browse(string itemPath, string itemName, bool returnAllProperties, bool returnPropertyValues,
            out BrowseElement[] elements, out OPCError[] errors)
        {
            lock (this)
            {
                string name = itemName != null ? itemName : "";
                string prefix = name.Length > 0 ? name + "/" : "";
                elements = null;
                errors = new OPCError[0];
                // An item path, or a name that is neither an item nor a prefix of one, gives
                // E_UNKNOWN_ITEM_NAME with null Elements.
                if (!string.IsNullOrEmpty(itemPath) || (name.Length > 0 && Find(null, name) == null
                    && !m_Items.Exists(delegate (Item i) { return i.Name.StartsWith(prefix); })))
                {
                    errors = new OPCError[] { new OPCError() };
                    errors[0].ID = Opc.ResultID.Da.E_UNKNOWN_ITEM_NAME.Name;
                    return Reply();
                }
                List<BrowseElement> children = new List<BrowseElement>();
                foreach (Item item in m_Items)
                {
                    if (!item.Name.StartsWith(prefix))
                        continue;
                    // Example: at "Plant", items "Plant/Tank1/Level" and "Plant/Tank1/Temp" both
                    // give rest up to "Tank1", so one branch "Tank1" is listed and the duplicate
                    // is skipped.
                    string rest = item.Name.Substring(prefix.Length);
                    int separator = rest.IndexOf('/');
                    string childName = separator < 0 ? rest : rest.Substring(0, separator);
                    if (children.Exists(delegate (BrowseElement e) { return e.Name == childName; }))
                        continue;
                    BrowseElement element = new BrowseElement();
                    element.Name = childName;
                    element.ItemPath = "";
                    element.ItemName = prefix + childName;
                    element.IsItem = separator < 0;
                    element.HasChildren = separator >= 0;
                    if (element.IsItem && returnAllProperties)
                        element.Properties = Properties(item, null, returnPropertyValues);
                    children.Add(element);
                }
                elements = children.ToArray();
                return Reply();
            }
        }

        public ReplyBase GetProperties(ItemIdentifier[] itemIDs, XmlQualifiedName[] propertyNames,
            bool returnAllProperties, bool returnPropertyValues, out PropertyReplyList[] propertyLists)
        {
            lock (this)
            {
                propertyLists = new PropertyReplyList[itemIDs.Length];
                for (int i = 0; i < itemIDs.Length; i++)
                {
                    PropertyReplyList list = new PropertyReplyList();
                    list.ItemPath = itemIDs[i].ItemPath;
                    list.ItemName = itemIDs[i].ItemName;
                    Item item = Find(itemIDs[i].ItemPath, itemIDs[i].ItemName);
                    if (item == null)
                        list.ResultID = Opc.ResultID.Da.E_UNKNOWN_ITEM_NAME.Name;
                    else
                        list.Properties = Properties(item, returnAllProperties ? null : propertyNames, returnPropertyValues);
                    propertyLists[i] = list;
                }
                return Reply();
            }
        }

        public ReplyBase Read(RequestOptions options, ReadRequestItemList itemList, out ReplyItemList replyList)
        {
            lock (this)
            {
                replyList = new ReplyItemList();
                replyList.Items = new ItemValue[itemList.Items.Length];
                for (int i = 0; i < itemList.Items.Length; i++)
                {
                    ReadRequestItem request = itemList.Items[i];
                    replyList.Items[i] = Value(Find(request.ItemPath, request.ItemName), request.ItemPath,
                        request.ItemName, null, options.ReturnItemTime);
                }
                return Reply();
            }
        }

        public ReplyBase Write(RequestOptions options, WriteRequestItemList itemList, bool returnValues,
            out ReplyItemList replyList)
        {
            lock (this)
            {
                replyList = new ReplyItemList();
                replyList.Items = new ItemValue[itemList.Items.Length];
                for (int i = 0; i < itemList.Items.Length; i++)
                {
                    ItemValue request = itemList.Items[i];
                    Item item = Find(request.ItemPath, request.ItemName);
                    ItemValue reply = new ItemValue();
                    if (item == null)
                        reply.ResultID = Opc.ResultID.Da.E_UNKNOWN_ITEM_NAME.Name;
                    else if (!item.Writable)
                        reply.ResultID = Opc.ResultID.Da.E_READONLY.Name;
                    else
                    {
                        object value = null;
                        try
                        {
                            value = Convert.ChangeType(request.Value, item.Type, CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            reply.ResultID = Opc.ResultID.Da.E_BADTYPE.Name;
                        }
                        if (reply.ResultID == null)
                        {
                            SetValue(item, value);
                            if (returnValues)
                                reply = Value(item, request.ItemPath, request.ItemName, null, options.ReturnItemTime);
                        }
                    }
                    reply.ItemPath = request.ItemPath;
                    reply.ItemName = request.ItemName;
                    replyList.Items[i] = reply;
                }
                return Reply();
            }
        }

        public ReplyBase Subscribe(RequestOptions options, SubscribeRequestItemList itemList, bool returnValuesOnReply,
            out SubscribeReplyItemList replyList, out string serverSubHandle)
        {
            lock (this)
            {
                Subscription subscription = new Subscription();
                List<SubscribeItemValue> values = new List<SubscribeItemValue>();
                foreach (SubscribeRequestItem request in itemList.Items)
                {
                    SubscribedItem subscribed = new SubscribedItem();
                    subscribed.Item = Find(request.ItemPath, request.ItemName);
                    subscribed.ItemPath = request.ItemPath;
                    subscribed.ItemName = request.ItemName;
                    subscribed.ClientItemHandle = request.ClientItemHandle;
                    subscribed.Changed = !returnValuesOnReply;
                    subscription.Items.Add(subscribed);
                    if (returnValuesOnReply)
                    {
                        SubscribeItemValue value = new SubscribeItemValue();
                        value.ItemValue = Value(subscribed, options.ReturnItemTime);
                        values.Add(value);
                    }
                }
                serverSubHandle = (++m_LastSubHandle).ToString();
                m_Subscriptions[serverSubHandle] = subscription;
                replyList = new SubscribeReplyItemList();
                replyList.Items = values.ToArray();
                return Reply();
            }
        }

        // waits until holdTime, then returns the items changed since the last poll, or waits up to
        // waitTime ms for a change; a stop or a cancel of a polled subscription ends the wait
        public ReplyBase SubscriptionPolledRefresh(RequestOptions options, string[] serverSubHandles, DateTime holdTime,
            int waitTime, bool returnAllItems, out string[] invalidServerSubHandles,
            out SubscribePolledRefreshReplyItemList[] replyLists)
        {
            lock (this)
            {
                // A stop, or a cancel that removes a polled handle, pulses the monitor and ends
                // either wait early; CheckRunning then throws if the server was stopped.
                while (m_Running && AllKnown(serverSubHandles) && DateTime.UtcNow < holdTime)
                    Monitor.Wait(this, holdTime - DateTime.UtcNow);
                DateTime waitEnd = DateTime.UtcNow.AddMilliseconds(waitTime);
                while (m_Running && AllKnown(serverSubHandles) && !returnAllItems && !AnyChanged(serverSubHandles)
                    && DateTime.UtcNow < waitEnd)
                    Monitor.Wait(this, waitEnd - DateTime.UtcNow);
                CheckRunning();

                List<string> invalid = new List<string>();
                List<SubscribePolledRefreshReplyItemList> lists = new List<SubscribePolledRefreshReplyItemList>();
                foreach (string handle in serverSubHandles)
                {
                    Subscription subscription;
                    if (!m_Subscriptions.TryGetValue(handle, out subscription))
                    {
                        invalid.Add(handle);
                        continue;
                    }
                    List<ItemValue> values = new List<ItemValue>();
                    foreach (SubscribedItem subscribed in subscription.Items)
                    {
                        if (subscribed.Changed || returnAllItems)
                            values.Add(Value(subscribed, options.ReturnItemTime));
                        // Flags are cleared even when returnAllItems already reported the item, so
                        // the next poll waits for a new change.
                        subscribed.Changed = false;
                    }
                    if (values.Count > 0)
                    {
                        SubscribePolledRefreshReplyItemList list = new SubscribePolledRefreshReplyItemList();
                        list.Items = values.ToArray();
                        lists.Add(list);
                    }
                }
                invalidServerSubHandles = invalid.ToArray();
                replyLists = lists.ToArray();
                return Reply();
            }
        }

        public void SubscriptionCancel(string serverSubHandle)
        {
            lock (this)
            {
                if (serverSubHandle != null)
                    m_Subscriptions.Remove(serverSubHandle);
                Monitor.PulseAll(this);
            }
        }

        private void CheckRunning()
        {
            if (!m_Running)
                throw new WebException("The server is stopped", WebExceptionStatus.ConnectFailure);
        }

        // the item with this path and name, or null; the items have no path
        private Item Find(string itemPath, string itemName)
        {
            if (!string.IsNullOrEmpty(itemPath))
                return null;
            return m_Items.Find(delegate (Item i) { return i.Name == itemName; });
        }

        private bool AllKnown(string[] serverSubHandles)
        {
            foreach (string handle in serverSubHandles)
                if (!m_Subscriptions.ContainsKey(handle))
                    return false;
            return true;
        }

        private bool AnyChanged(string[] serverSubHandles)
        {
            foreach (string handle in serverSubHandles)
                if (m_Subscriptions[handle].Items.Exists(delegate (SubscribedItem s) { return s.Changed; }))
                    return true;
            return false;
        }

        private void SetValue(Item item, object value)
        {
            // A write of an equal value still moves the timestamp but marks nothing as changed and
            // wakes no poll.
            bool changed = !object.Equals(value, item.Value);
            item.Value = value;
            item.Timestamp = DateTime.UtcNow;
            if (!changed)
                return;
            foreach (Subscription subscription in m_Subscriptions.Values)
                foreach (SubscribedItem subscribed in subscription.Items)
                    if (subscribed.Item == item)
                        subscribed.Changed = true;
            Monitor.PulseAll(this);
        }

        private ItemValue Value(SubscribedItem subscribed, bool returnItemTime)
        {
            return Value(subscribed.Item, subscribed.ItemPath, subscribed.ItemName, subscribed.ClientItemHandle,
                returnItemTime);
        }

        private ItemValue Value(Item item, string itemPath, string itemName, string clientItemHandle, bool returnItemTime)
        {
            ItemValue value = new ItemValue();
            value.ItemPath = itemPath;
            value.ItemName = itemName;
            value.ClientItemHandle = clientItemHandle;
            if (item == null)
            {
                value.ResultID = Opc.ResultID.Da.E_UNKNOWN_ITEM_NAME.Name;
                return value;
            }
            value.Value = Copy(item.Value);
            value.Quality = new OPCQuality();
            value.Quality.QualityField = qualityBits.good;
            value.Timestamp = item.Timestamp;
            value.TimestampSpecified = returnItemTime;
            return value;
        }

        // a copy of the value, as a reply that crossed the wire carries
        private static object Copy(object value)
        {
            if (value is string)
                return new string(((string)value).ToCharArray());
            Array box = Array.CreateInstance(value.GetType(), 1);
            box.SetValue(value, 0);
            return box.GetValue(0);
        }

        // the item's properties by name (all where names is null), with their values if asked
        private ItemProperty[] Properties(Item item, XmlQualifiedName[] names, bool withValues)
        {
            Dictionary<XmlQualifiedName, object> all = new Dictionary<XmlQualifiedName, object>();
            OPCQuality quality = new OPCQuality();
            quality.QualityField = qualityBits.good;
            all[Property.DATATYPE.Name] = Request.GetTypeName(item.Type);
            all[PropertyDescription.VALUE.ID.Name] = item.Value;
            all[PropertyDescription.QUALITY.ID.Name] = quality;
            all[PropertyDescription.TIMESTAMP.ID.Name] = item.Timestamp;
            all[Property.ACCESSRIGHTS.Name] = (item.Writable ? accessRights.readWritable : accessRights.readable).ToString();
            all[Property.SCANRATE.Name] = ScanRate;
            if (names == null)
                names = new List<XmlQualifiedName>(all.Keys).ToArray();
            ItemProperty[] properties = new ItemProperty[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                properties[i] = new ItemProperty();
                properties[i].Name = names[i];
                // A name outside the six properties built above gets E_INVALID_PID and no value.
                if (!all.ContainsKey(names[i]))
                    properties[i].ResultID = Opc.ResultID.Da.E_INVALID_PID.Name;
                else if (withValues)
                    properties[i].Value = all[names[i]];
            }
            return properties;
        }
    }
}
