// Stand-in for the OPC Foundation's .NET API, namespace OpcXml.Da10: the request, reply and element
// types of the OPC XML-DA 1.0 service, and the Request helpers that turn their XML-DA forms into the
// Opc.Da ones. No registry here serves the API; written from its callers in this project
// (COpcDaServer, CAddressSpace, CBranch, CElement, Converter, COpcXmlDaSubscription).
using System;
using System.Collections.Generic;
using System.Xml;
using Opc.Da;

namespace OpcXml.Da10
{
    /// <summary>
    /// This stub defines only running and test, while the OPC XML-DA serverState also has failed,
    /// noConfig, suspended and commFault.
    /// </summary>
    public enum serverState
    {
        running,
        test
    }

    /// <summary>
    /// Only all is defined here, while the XML-DA browseFilter also has branch and item.
    /// </summary>
    public enum browseFilter
    {
        all
    }

    /// <summary>
    /// Only bad and good are kept here, while the XML-DA qualityBits also has the finer bad,
    /// uncertain and good sub-states such as badConfigurationError and goodLocalOverride.
    /// </summary>
    public enum qualityBits
    {
        bad,
        good
    }

    public class ReplyBase
    {
        public DateTime RcvTime { get; set; }
        public serverState ServerState { get; set; }
    }

    public class ServerStatus
    {
    }

    public class OPCError
    {
        public XmlQualifiedName ID { get; set; }
    }

    public class RequestOptions
    {
        public bool ReturnErrorText { get; set; }
        public bool ReturnItemName { get; set; }
        public bool ReturnItemTime { get; set; }
    }

    /// <summary>
    /// Only QualityField is kept, while the XML-DA OPCQuality also carries LimitField and
    /// VendorField.
    /// </summary>
    public class OPCQuality
    {
        public qualityBits QualityField { get; set; }
    }

    public class ItemIdentifier
    {
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
    }

    public class ItemProperty
    {
        public XmlQualifiedName Name { get; set; }
        public object Value { get; set; }
        public XmlQualifiedName ResultID { get; set; }
    }

    public class BrowseElement
    {
        public string Name { get; set; }
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
        public bool IsItem { get; set; }
        public bool HasChildren { get; set; }
        public ItemProperty[] Properties { get; set; }
    }

    public class PropertyReplyList
    {
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
        public ItemProperty[] Properties { get; set; }
        public XmlQualifiedName ResultID { get; set; }
    }

    public class ItemValue
    {
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
        public string ClientItemHandle { get; set; }
        public object Value { get; set; }
        public OPCQuality Quality { get; set; }
        public DateTime Timestamp { get; set; }
        public bool TimestampSpecified { get; set; }
        public XmlQualifiedName ResultID { get; set; }
    }

    public class ReadRequestItem
    {
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
    }

    public class ReadRequestItemList
    {
        public ReadRequestItem[] Items { get; set; }
    }

    public class WriteRequestItemList
    {
        public ItemValue[] Items { get; set; }
    }

    public class ReplyItemList
    {
        public ItemValue[] Items { get; set; }
    }

    public class SubscribeRequestItem
    {
        public string ItemPath { get; set; }
        public string ItemName { get; set; }
        public string ClientItemHandle { get; set; }
    }

    public class SubscribeRequestItemList
    {
        public int RequestedSamplingRate { get; set; }
        public SubscribeRequestItem[] Items { get; set; }
    }

    public class SubscribeItemValue
    {
        public ItemValue ItemValue { get; set; }
    }

    public class SubscribeReplyItemList
    {
        public SubscribeItemValue[] Items { get; set; }
    }

    public class SubscribePolledRefreshReplyItemList
    {
        public ItemValue[] Items { get; set; }
    }

    // turns the XML-DA forms into the Opc.Da ones
    public class Request
    {
        private const string XmlSchema = "http://www.w3.org/2001/XMLSchema";

        // the XML schema names of the data types
        private static Dictionary<string, Type> m_Types = new Dictionary<string, Type>()
        {
            { "boolean", typeof(bool) }, { "byte", typeof(sbyte) }, { "unsignedByte", typeof(byte) },
            { "short", typeof(short) }, { "unsignedShort", typeof(ushort) }, { "int", typeof(int) },
            { "unsignedInt", typeof(uint) }, { "long", typeof(long) }, { "unsignedLong", typeof(ulong) },
            { "float", typeof(float) }, { "double", typeof(double) }, { "decimal", typeof(decimal) },
            { "string", typeof(string) }, { "dateTime", typeof(DateTime) }
        };

        public static XmlQualifiedName GetPropertyName(PropertyID id)
        {
            return id.Name;
        }

        public static Opc.ResultID GetResultID(XmlQualifiedName name)
        {
            if (name == null || name.IsEmpty)
                return Opc.ResultID.S_OK;
            return new Opc.ResultID(name);
        }

        public static Quality GetQuality(OPCQuality quality)
        {
            // With just two quality values, this stub maps good to Quality.Good and anything else
            // to Quality.Bad, so no limit, vendor or sub-status bits reach the Opc.Da quality.
            return quality.QualityField == qualityBits.good ? Quality.Good : Quality.Bad;
        }

        public static ItemPropertyCollection[] GetItemPropertyCollections(PropertyReplyList[] lists)
        {
            if (lists == null)
                return null;
            ItemPropertyCollection[] collections = new ItemPropertyCollection[lists.Length];
            for (int i = 0; i < lists.Length; i++)
            {
                collections[i] = new ItemPropertyCollection();
                collections[i].ResultID = GetResultID(lists[i].ResultID);
                if (lists[i].Properties == null)
                    continue;
                foreach (ItemProperty xmlProperty in lists[i].Properties)
                {
                    PropertyDescription description = PropertyDescription.Find(xmlProperty.Name);
                    Opc.Da.ItemProperty property = new Opc.Da.ItemProperty();
                    property.ID = description != null ? description.ID : new PropertyID(xmlProperty.Name.Name, 0);
                    property.Description = description != null ? description.Name : xmlProperty.Name.Name;
                    property.Value = GetValue(property.ID, xmlProperty.Value);
                    property.DataType = property.Value != null ? property.Value.GetType() : null;
                    property.ResultID = GetResultID(xmlProperty.ResultID);
                    collections[i].Add(property);
                }
            }
            return collections;
        }

        // the system type of an XML schema type name, or null
        internal static Type GetSystemType(XmlQualifiedName name)
        {
            Type type;
            return m_Types.TryGetValue(name.Name, out type) ? type : null;
        }

        // the XML schema type name of a system type
        internal static XmlQualifiedName GetTypeName(Type type)
        {
            foreach (KeyValuePair<string, Type> entry in m_Types)
                if (entry.Value == type)
                    return new XmlQualifiedName(entry.Key, XmlSchema);
            return new XmlQualifiedName("anyType", XmlSchema);
        }

        private static object GetValue(PropertyID id, object value)
        {
            if (value == null)
                return null;
            if (id == Property.DATATYPE)
                return GetSystemType((XmlQualifiedName)value);
            if (id == Property.ACCESSRIGHTS)
                return Enum.Parse(typeof(accessRights), (string)value);
            if (id == PropertyDescription.QUALITY.ID)
                return GetQuality((OPCQuality)value);
            return value;
        }
    }
}
