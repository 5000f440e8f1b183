// Stand-in for the OPC Foundation's .NET API, namespace Opc.Da, which no registry here serves.
// Written from its callers in this project (CAddressSpace, CProperty, CItem, Converter,
// COpcDaServer), called members only. Property IDs and descriptions are those of the OPC DA
// specification.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Opc.Da
{
    public class PropertyID
    {
        public PropertyID(string name, int code)
        {
            Name = new XmlQualifiedName(name);
            Code = code;
        }

        public XmlQualifiedName Name { get; private set; }
        public int Code { get; private set; }

        public static bool operator ==(PropertyID a, PropertyID b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.Code == b.Code && a.Name == b.Name;
        }

        public static bool operator !=(PropertyID a, PropertyID b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as PropertyID;
        }

        public override int GetHashCode()
        {
            return Code;
        }
    }

    public class PropertyDescription
    {
        private static List<PropertyDescription> m_All = new List<PropertyDescription>();

        public static readonly PropertyDescription DATATYPE = new PropertyDescription("dataType", 1, "Item Canonical DataType");
        public static readonly PropertyDescription VALUE = new PropertyDescription("value", 2, "Item Value");
        public static readonly PropertyDescription QUALITY = new PropertyDescription("quality", 3, "Item Quality");
        public static readonly PropertyDescription TIMESTAMP = new PropertyDescription("timestamp", 4, "Item Timestamp");
        public static readonly PropertyDescription ACCESSRIGHTS = new PropertyDescription("accessRights", 5, "Item Access Rights");
        public static readonly PropertyDescription SCANRATE = new PropertyDescription("scanRate", 6, "Server Scan Rate");
        public static readonly PropertyDescription EUTYPE = new PropertyDescription("euType", 7, "Item EU Type");
        public static readonly PropertyDescription EUINFO = new PropertyDescription("euInfo", 8, "Item EU Info");
        public static readonly PropertyDescription ENGINEERINGUINTS = new PropertyDescription("engineeringUnits", 100, "EU Units");
        public static readonly PropertyDescription DESCRIPTION = new PropertyDescription("description", 101, "Item Description");
        public static readonly PropertyDescription HIGHEU = new PropertyDescription("highEU", 102, "High EU");
        public static readonly PropertyDescription LOWEU = new PropertyDescription("lowEU", 103, "Low EU");
        public static readonly PropertyDescription HIGHIR = new PropertyDescription("highIR", 104, "High Instrument Range");
        public static readonly PropertyDescription LOWIR = new PropertyDescription("lowIR", 105, "Low Instrument Range");
        public static readonly PropertyDescription CLOSELABEL = new PropertyDescription("closeLabel", 106, "Contact Close Label");
        public static readonly PropertyDescription OPENLABEL = new PropertyDescription("openLabel", 107, "Contact Open Label");
        public static readonly PropertyDescription TIMEZONE = new PropertyDescription("timeZone", 108, "Item Timezone");
        public static readonly PropertyDescription MINIMUM_VALUE = new PropertyDescription("minimumValue", 109, "Minimum Value");
        public static readonly PropertyDescription MAXIMUM_VALUE = new PropertyDescription("maximumValue", 110, "Maximum Value");
        public static readonly PropertyDescription CONDITION_STATUS = new PropertyDescription("conditionStatus", 300, "Condition Status");
        public static readonly PropertyDescription ALARM_QUICK_HELP = new PropertyDescription("alarmQuickHelp", 301, "Alarm Quick Help");
        public static readonly PropertyDescription ALARM_AREA_LIST = new PropertyDescription("alarmAreaList", 302, "Alarm Area List");
        public static readonly PropertyDescription PRIMARY_ALARM_AREA = new PropertyDescription("primaryAlarmArea", 303, "Primary Alarm Area");
        public static readonly PropertyDescription CONDITION_LOGIC = new PropertyDescription("conditionLogic", 304, "Condition Logic");
        public static readonly PropertyDescription LIMIT_EXCEEDED = new PropertyDescription("limitExceeded", 305, "Limit Exceeded");
        public static readonly PropertyDescription DEADBAND = new PropertyDescription("deadband", 306, "Deadband");
        public static readonly PropertyDescription HIHI_LIMIT = new PropertyDescription("hihiLimit", 307, "HiHi Limit");
        public static readonly PropertyDescription HI_LIMIT = new PropertyDescription("hiLimit", 308, "Hi Limit");
        public static readonly PropertyDescription LO_LIMIT = new PropertyDescription("loLimit", 309, "Lo Limit");
        public static readonly PropertyDescription LOLO_LIMIT = new PropertyDescription("loloLimit", 310, "LoLo Limit");
        public static readonly PropertyDescription RATE_CHANGE_LIMIT = new PropertyDescription("rateChangeLimit", 311, "Rate of Change Limit");
        public static readonly PropertyDescription DEVIATION_LIMIT = new PropertyDescription("deviationLimit", 312, "Deviation Limit");
        public static readonly PropertyDescription SOUNDFILE = new PropertyDescription("soundFile", 313, "Sound File");

        private PropertyDescription(string name, int code, string description)
        {
            ID = new PropertyID(name, code);
            Name = description;
            m_All.Add(this);
        }

        public PropertyID ID { get; private set; }
        public string Name { get; private set; }

        // the description of a property by its qualified name, or null
        internal static PropertyDescription Find(XmlQualifiedName name)
        {
            return m_All.Find(delegate (PropertyDescription d) { return d.ID.Name == name; });
        }
    }

    public class Property
    {
        public static readonly PropertyID DATATYPE = PropertyDescription.DATATYPE.ID;
        public static readonly PropertyID ACCESSRIGHTS = PropertyDescription.ACCESSRIGHTS.ID;
        public static readonly PropertyID SCANRATE = PropertyDescription.SCANRATE.ID;
    }

    public class ItemProperty
    {
        public PropertyID ID { get; set; }
        public string Description { get; set; }
        public System.Type DataType { get; set; }
        public object Value { get; set; }
        public ResultID ResultID { get; set; }
    }

    // the properties of one item, with the item's result
    public class ItemPropertyCollection : List<ItemProperty>
    {
        public ResultID ResultID { get; set; }
    }

    /// <summary>
    /// Only three quality values are defined here; the OPC .NET API's qualityBits also has the
    /// uncertain value and further good and bad substatus values.
    /// </summary>
    public enum qualityBits
    {
        bad = 0x00,
        bad_outOfService = 0x1C,
        good = 0xC0
    }

    public struct Quality
    {
        public static readonly Quality Good = new Quality(qualityBits.good);
        public static readonly Quality Bad = new Quality(qualityBits.bad);

        private qualityBits m_QualityBits;

        public Quality(qualityBits quality)
        {
            m_QualityBits = quality;
        }

        // the OPC DA quality code
        public short GetCode()
        {
            // The code here is the quality bits alone; the OPC .NET API's Quality also holds limit
            // and vendor bits that go into its code.
            return (short)m_QualityBits;
        }
    }

    public enum accessRights
    {
        readable,
        writable,
        readWritable
    }
}
