/*
 * Models an OPC XML-DA server's address space as a tree rooted at this object, filling each branch
 * from the server the first time a lookup passes through it. A runtime name is resolved from a
 * registry filled through Register, or else by splitting it into item path and item name and
 * walking the tree. InitializeRtNamesFormat sets the prefix and delimiters used both to build and
 * to parse names. The Server setter must supply the server before any browse or property request.
 * A property table built at construction lets GetItemProperties turn numeric attribute IDs into a
 * server GetProperties call.
 */
namespace Rt2XmlCmnSvr.OpcAddressSpace {
  using Opc.Da;
  using Rt2XmlCmnSvr.Utilities;
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Xml;

  /// <summary>
  /// The instance itself is the root branch where every walk starts, and it is also the lock object
  /// for property reads and for adding browsed children.
  /// </summary>
  internal class CAddressSpace : CBranch {
    private const int S_OK = 0;
    /// <summary>
    /// Reported per name by both GetElements overloads when no element matches, and returned by
    /// GetItemProperties when its element is missing.
    /// </summary>
    private const int E_INVALIDITEMID = unchecked((int)0xC0048002);
    /// <summary>
    /// Set for an attribute ID that is absent from the property table or that the server did not
    /// answer.
    /// </summary>
    private const int E_INVALIDPID = unchecked((int)0xC0048103);

    private COpcDaServer m_TheServer;
    /// <summary>
    /// Keyed by element ID and written only through Register; GlobalLookup tries it before walking
    /// the tree.
    /// </summary>
    private Dictionary<string, CElement> m_AllElements = new Dictionary<string, CElement>();
    /// <summary>
    /// Maps a property code to its description, filled once by CreateBaseProperties from the
    /// constructor.
    /// </summary>
    private Dictionary<int, CProperty> m_AllProperties = new Dictionary<int, CProperty>();
    /// <summary>
    /// Inverse map from property name to code; server replies carry names, and they are mapped back
    /// to the caller's codes through this.
    /// </summary>
    private Dictionary<string, int> m_PropertyNameToCode = new Dictionary<string, int>();
    private string m_RtName_Prefix = string.Empty;
    private string m_RtName_Delimiter = string.Empty;
    /// <summary>
    /// Single-entry arrays mirroring m_RtName_Delimiter and m_ElemName_Delimiter in the form
    /// String.Split takes; InitializeRtNamesFormat updates them together with the scalars.
    /// </summary>
    private string[] m_RtName_arDelimiterEx = new string[1];
    private char m_ElemName_Delimiter = '0';
    private char[] m_ElemName_arDelimiterEx = new char[1];

    /// <summary>
    /// Built with a fresh browse element and a null parent, which makes this the root; the property
    /// table is ready before any lookup.
    /// </summary>
    public CAddressSpace()
      : base(new OpcXml.Da10.BrowseElement(), null) {
      this.CreateBaseProperties();
    }
    
    /// <summary>
    /// An empty path gives the root itself. Otherwise the path is resolved globally, and the result
    /// is null when nothing matches or when the match is a leaf rather than a branch.
    /// </summary>
    public CBranch Browse(string path) {
      CBranch result = this;
      if (path.Length > 0) {
        CElement element = GlobalLookup(path);
        result = element as CBranch;
      }
      return result;
    }

    /// <summary>
    /// The path is resolved globally, so an empty path starts at the root, and the cast throws
    /// InvalidCastException if the path names a leaf. A missing child gives null and a leaf child
    /// throws ArgumentException.
    /// </summary>
    public CBranch BrowseDown(string path, string nodeName) {
      CBranch result = (CBranch)GlobalLookup(path);

      if (result != null) {
        CElement element = result.Lookup(nodeName);
        if (element == null) {
          result = null;
        }
        else if (element.IsNode()) {
          result = (CBranch)element;
        }
        else {
          throw new ArgumentException();
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the parent of the branch named by path, or null when the path is unknown; the cast
    /// throws if the path names a leaf.
    /// </summary>
    public CBranch BrowseUp(string path) {
      CBranch result = (CBranch)GlobalLookup(path);
      if (result != null) {
        result = result.Parent;
      }
      return result;
    }

    /// <summary>
    /// Uses indexer assignment, so registering a second element with the same ID replaces the
    /// first.
    /// </summary>
    public void Register(CElement newElement) {
      m_AllElements[newElement.ID] = newElement;
    }

    /// <summary>
    /// Finds the table entry for a client-side property by its name, under the instance lock; a
    /// name outside the table gives null.
    /// </summary>
    public CProperty GetProperty(ItemProperty opcProperty) {
      CProperty cProperty = null;
      try {
        Monitor.Enter(this);
        if (m_PropertyNameToCode.ContainsKey(opcProperty.ID.Name.Name)) {
          int rtCode = m_PropertyNameToCode[opcProperty.ID.Name.Name];
          cProperty = m_AllProperties[rtCode];
        }
      }
      finally {
        Monitor.Exit(this);
      }
      return cProperty;
    }

    /// <summary>
    /// Same lookup for the XML-DA property type, whose name sits directly on the property rather
    /// than inside an ID.
    /// </summary>
    public CProperty GetProperty(OpcXml.Da10.ItemProperty opcProperty) {
      CProperty cProperty = null;
      try {
        Monitor.Enter(this);
        if (m_PropertyNameToCode.ContainsKey(opcProperty.Name.Name)) {
          int rtCode = m_PropertyNameToCode[opcProperty.Name.Name];
          cProperty = m_AllProperties[rtCode];
        }
      }
      finally {
        Monitor.Exit(this);
      }
      return cProperty;
    }

    /// <summary>
    /// Fetches the requested properties of one element from the server and returns them in the
    /// caller's order, one slot per ID in AttrValues and AttrErrors. AttributeIDs must be an int
    /// array or the cast throws. The return is 0 when every property came back without error, 1
    /// when any slot failed, and the lookup error when the element is not found; in that last case
    /// values stay null and errors stay zero.
    /// </summary>
    public int GetItemProperties(string ElementName, string position, object AttributeIDs, out object AttrValues, out object AttrErrors) {
      #region Signature
      // GetItemProperties(ByVal ElementName As System.String, ByVal position As System.String, ByVal AttributeIDs As System.Object, ByRef AttrValues As System.Object, ByRef AttrErrors As System.Object)
      #endregion
      int nbBadProperties = 0;               // Set to 1 when some properties of this element cannot be currently returned.
      int[] aAttributeIDs = (int[])AttributeIDs;
      object[] aValues = new object[aAttributeIDs.Length];
      AttrValues = aValues;
      int[] aErrors = new int[aAttributeIDs.Length];
      AttrErrors = aErrors;

      string[] elNames = new string[] { ElementName };
      CElement[] elements = null;
      uint validElements = 0;
      int[] Errors = null;

      // The single name is resolved relative to position when position is not empty, and globally
      // otherwise; validElements is then 0 or 1.
      GetElements(elNames, position, out elements, out validElements, out Errors);

      if (validElements == 1) {
        CElement element = elements[0];

        if (element != null) {
          #region prepare server GetProperties
          OpcXml.Da10.ItemIdentifier[] itemIds = new OpcXml.Da10.ItemIdentifier[1];
          itemIds[0] = new OpcXml.Da10.ItemIdentifier();
          itemIds[0].ItemPath = element.ItemPath;
          itemIds[0].ItemName = element.ItemName;

          XmlQualifiedName[] PropertyNames = new XmlQualifiedName[aAttributeIDs.Length];
          // Every slot gets a name, even for an unknown ID, which is asked for as the data type
          // property while its error is preset. Example: with the data type's code and an unknown
          // ID, the data type is requested twice. Slot 0 receives it, and slot 1 ends as
          // E_INVALIDPID because its ID is never a key of serverProps.
          for (int i = 0; i < aAttributeIDs.Length; ++i) {
            if (m_AllProperties.ContainsKey(aAttributeIDs[i])) {
              PropertyNames[i] = OpcXml.Da10.Request.GetPropertyName(m_AllProperties[aAttributeIDs[i]].ID);
            }
            else {
              PropertyNames[i] = OpcXml.Da10.Request.GetPropertyName(PropertyDescription.DATATYPE.ID);
              aErrors[i] = E_INVALIDPID;
            }
          }
          OpcXml.Da10.PropertyReplyList[] ppPropertyLists;
          OpcXml.Da10.OPCError[] ppErrors;
          OpcXml.Da10.ReplyBase ppReply = m_TheServer.GetProperties(itemIds,
                                                                    PropertyNames,
                                                                    "",
                                                                    null,
                                                                    null,
                                                                    false,
                                                                    true,
                                                                    false,
                                                                    out ppPropertyLists,
                                                                    out ppErrors);
          ItemPropertyCollection[] propertyValues = OpcXml.Da10.Request.GetItemPropertyCollections(ppPropertyLists);
          #endregion
          #region process server results

          // Remap property values with ID, some server may break order !
          Dictionary<int, ItemProperty> serverProps = new Dictionary<int, ItemProperty>();
          // Replies are keyed by the code their name maps to, so their position in the reply does
          // not matter. Names outside the table are dropped, and a repeated name keeps the last
          // reply.
          foreach (ItemProperty iproperty in propertyValues[0]) {
            if (m_PropertyNameToCode.ContainsKey(iproperty.ID.Name.Name))
              serverProps[m_PropertyNameToCode[iproperty.ID.Name.Name]] = iproperty;
          }

          if (propertyValues[0].ResultID.Succeeded()) {
            for (int i = 0; i < aAttributeIDs.Length; ++i) {
              // An ID the server did not answer, including every unknown ID, is marked
              // E_INVALIDPID.
              if (serverProps.ContainsKey(aAttributeIDs[i])) {
                ItemProperty property = serverProps[aAttributeIDs[i]];
                aValues[i] = Converter.PropertyValue(property);
                // The result code is an HRESULT, so a negative value means failure and marks the
                // whole call as bad; success codes such as S_OK leave the return at 0.
                aErrors[i] = (int)Converter.HResult(property.ResultID);
                if (aErrors[i] < 0)
                  nbBadProperties = 1;
              }
              else {
                aErrors[i] = E_INVALIDPID;
                nbBadProperties = 1;
              }
            }
          }
          else {
            for (uint i = 0; i < aAttributeIDs.Length; ++i) {
              aErrors[i] = E_INVALIDPID;                   // Do not return detailed error,
              aValues[i] = new object();                   // server could fix problem later.
            }
            nbBadProperties = 1;
          }
          #endregion
        }
      }
      else {
        // No element matched, so the lookup error, E_INVALIDITEMID, becomes the return value.
        nbBadProperties = Errors[0];
      }
      return nbBadProperties;
    }

    /// <summary>
    /// L'élément peut appartenir à n'importe quelle branche.
    /// Explore toute l'arborescence ! (génère de nombreux appels au serveur)
    /// </summary>
    public CElement GlobalLookup(string runtimeName) {
      // The registry is tried first. A miss throws KeyNotFoundException, which is caught and
      // turned into a tree walk that may browse the server level by level. A null name throws
      // before the try, and an empty one means the root.
      CElement result;
      if (runtimeName.Length == 0) {
        result = this;
      }
      else {
        try {
          result = m_AllElements[runtimeName];
        }
        catch (Exception) {
          // Exceptions raised by LookupEx, such as a failed server browse, are not caught here and
          // reach the caller.
          result = LookupEx(runtimeName);
        }
      }
      return result;
    }

    /// <summary>
    /// Resolves each name either as a child of position or globally. Example: names {"A", "X"}
    /// where only A exists give validElements 1 and errors {S_OK, E_INVALIDITEMID}.
    /// </summary>
    public void GetElements(string[] elementNames, string position, out CElement[] elements, out uint validElements, out int[] ErrorsArray) {
      elements = new CElement[elementNames.Length];
      validElements = 0;
      ErrorsArray = new int[elementNames.Length];
      CBranch brwsPosition = null;

      if (position.Length != 0) {
        // The position is resolved once for all names. The cast throws if it names a leaf, and an
        // unknown position leaves null, so every name falls back to a global lookup.
        brwsPosition = (CBranch)this.GlobalLookup(position);
      }

      for (int i = 0; i < elementNames.Length; ++i) {
        if (brwsPosition != null) {
          // Relative names go straight to the branch's Lookup, without the GetChildren step that
          // LookupEx performs first.
          elements[i] = brwsPosition.Lookup(elementNames[i]);
        }
        else {
          elements[i] = GlobalLookup(elementNames[i]);
        }
        if (elements[i] != null) {
          ++validElements;
          ErrorsArray[i] = S_OK;
        }
        else {
          ErrorsArray[i] = E_INVALIDITEMID;
        }
      }
    }

    /// <summary>
    /// Same result layout as the overload above, but every name is resolved globally from the root.
    /// </summary>
    public void GetElements(string[] runtimeNames, out CElement[] elements, out uint validElements, out int[] ErrorsArray) {
      elements = new CElement[runtimeNames.Length];
      validElements = 0;
      ErrorsArray = new int[runtimeNames.Length];
      for (int i = 0; i < runtimeNames.Length; ++i) {
        elements[i] = this.GlobalLookup(runtimeNames[i]);
        if (elements[i] != null) {
          ++validElements;
          ErrorsArray[i] = S_OK;
        }
        else {
          ErrorsArray[i] = E_INVALIDITEMID;
        }
      }
    }

    /// <summary>
    /// Write-only; GetChildren and GetItemProperties call through this server, so it has to be set
    /// before the first browse or property request.
    /// </summary>
    public COpcDaServer Server {
      set { m_TheServer = value; }
    }

    /// <summary>
    /// Builds the element-name path by recursing up to the root, putting the prefix before the
    /// first non-empty part and the element delimiter between later parts. Example: with prefix
    /// "P:", delimiter '.' and a root whose name is empty, child B of A gives "P:A.B".
    /// </summary>
    public string ElemFullPath(CElement element) {
      string sPath = "";

      if (element.Parent != null) {
        sPath = ElemFullPath(element.Parent);
        if (sPath.Length == 0) {
          sPath += m_RtName_Prefix;
        }
        else {
          sPath += m_ElemName_Delimiter.ToString();
        }
      }
      sPath += element.Name;

      return sPath;
    }

    /// <summary>
    /// Joins the prefix, item path, runtime delimiter and item name; both branches give the same
    /// text, since an empty prefix adds nothing. Example: prefix "P:", delimiter "|", path "dev"
    /// and name "tag" give "P:dev|tag".
    /// </summary>
    public string ElemRuntimeName(CElement element) {
      string sRuntimeName;

      if (m_RtName_Prefix.Length > 0) {
        sRuntimeName = m_RtName_Prefix;
        sRuntimeName += element.ItemPath + m_RtName_Delimiter + element.ItemName;
      }
      else {
        sRuntimeName = element.ItemPath + m_RtName_Delimiter + element.ItemName;
      }
      return sRuntimeName;
    }

    /// <summary>
    /// Reverses ElemRuntimeName: "P:dev|tag" gives ItemPath "dev" and ItemName "tag". Fewer than
    /// two fields give null, and only the first two fields are used.
    /// </summary>
    public OpcXml.Da10.ItemIdentifier OpcItemIdentifier(string rtName) {
      OpcXml.Da10.ItemIdentifier itemIdentifier = null;
      if (m_RtName_Prefix.Length > 0) {
        // The prefix is cut by length without checking that the name starts with it; a name
        // shorter than the prefix throws ArgumentOutOfRangeException.
        string sNameNoPrefixes = rtName.Substring(m_RtName_Prefix.Length);
        // StringSplitOptions.None keeps empty fields, so "P:|tag" yields an empty ItemPath rather
        // than a single field.
        string[] fields = sNameNoPrefixes.Split(m_RtName_arDelimiterEx, StringSplitOptions.None);

        if (fields.Length >= 2) {
          itemIdentifier = new OpcXml.Da10.ItemIdentifier();
          itemIdentifier.ItemPath = fields[0];
          itemIdentifier.ItemName = fields[1];
        }
      }
      else {
        string[] fields = rtName.Split(m_RtName_arDelimiterEx, StringSplitOptions.None);

        if (fields.Length >= 2) {
          itemIdentifier = new OpcXml.Da10.ItemIdentifier();
          itemIdentifier.ItemPath = fields[0];
          itemIdentifier.ItemName = fields[1];
        }
      }
      return itemIdentifier;
    }

    /// <summary>
    /// Must run before names are built or parsed; the Split arrays are refreshed here together with
    /// the delimiters they mirror.
    /// </summary>
    public void InitializeRtNamesFormat(string prefix, char elemDelimiter, string rtDelimiter) {
      m_RtName_Prefix             = prefix;
      m_RtName_Delimiter          = rtDelimiter;
      m_RtName_arDelimiterEx[0]   = m_RtName_Delimiter;
      m_ElemName_Delimiter        = elemDelimiter;
      m_ElemName_arDelimiterEx[0] = m_ElemName_Delimiter;
    }

    /// <summary>
    /// Parses a runtime name and walks the tree from the root, browsing each branch before looking
    /// for the next child. The prefix is removed only when the name starts with it. The text is
    /// then cut at the first runtime delimiter into item path and item name, and each part is
    /// walked by element delimiter. Example: with "P:", "|" and '.', the name "P:a.b|c.d" becomes
    /// the steps a, b, c, d. A missing step, a leaf met too early or an empty item name gives null.
    /// </summary>
    private CElement LookupEx(string rtName) {
      CElement result = null;
      if (rtName.Length > 0) {
        string path = "";
        string sItemPath = "";
        string sItemName = "";
        string[] sNames = null;

        int startPath = 0;
        if (m_RtName_Prefix.Length > 0) {
          // IndexOf finds the prefix anywhere, but only a match at position 0 counts as a prefix
          // below.
          startPath = rtName.IndexOf(m_RtName_Prefix);
        }                
        if ((m_RtName_Prefix.Length > 0) && (startPath == 0)) {
          path = rtName.Substring(m_RtName_Prefix.Length);
        }
        else {
          path = rtName;
        }
        int pathSep = path.IndexOf(m_RtName_Delimiter);

        if (pathSep >= 0) {
          sItemPath = path.Substring(0, pathSep);
          // A delimiter at the very end leaves an empty item name, and hence a null result.
          sItemName = (path.Length > pathSep + m_RtName_Delimiter.Length) ? path.Substring(pathSep + m_RtName_Delimiter.Length) : "";
        }
        else {
          sItemName = path;
        }

        // Process items path
        CElement branch = this;

        if (sItemPath.Length > 0) {
          sNames = sItemPath.Split(this.m_ElemName_arDelimiterEx);

          for (int i = 0; (branch != null) && (i < sNames.Length); ++i) {
            CBranch b = branch as CBranch;
            if (b != null) {
              // GetChildren fills an unbrowsed branch from the server first, so a deep name may
              // cost one server browse per level not yet visited.
              GetChildren(b);
              branch = b.Lookup(sNames[i]);
            }
            else {
              branch = null;
            }
          }
        }

        // Process item names
        if (sItemName.Length > 0) {
          // The walk continues from the branch where the item path ended, so name segments are
          // looked up beneath it.
          sNames = sItemName.Split(m_ElemName_arDelimiterEx);
          for (int i = 0; (branch != null) && (i < sNames.Length); ++i) {
            CBranch b = branch as CBranch;
            if (b != null) {
              GetChildren(b);
              branch = b.Lookup(sNames[i]);
            }
            else {
              branch = null;
            }
          }
          result = branch;
        }
      }
      return result;
    }

    /// <summary>
    /// Cuts the prefix by length unconditionally and walks every element-delimited segment from the
    /// root, browsing as it goes; a name shorter than the prefix throws.
    /// </summary>
    private CElement LookupExOri(string pathEx) {
      CElement result = null;
      if (pathEx.Length > 0) {
        string relativePathEx = pathEx.Substring(m_RtName_Prefix.Length);
        string[] path = relativePathEx.Split(m_ElemName_arDelimiterEx);

        CElement element = this;
        for (int i = 0; (element != null) && (i < path.Length); ++i) {
          CBranch b = element as CBranch;
          if (b != null) {
            GetChildren(b);
            element = b.Lookup(path[i]);
          }
          else {
            element = null;
          }
        }
        result = element;
      }
      return result;
    }

    /// <summary>
    /// Registers the standard properties with the variant type of their values, storing each one
    /// under its code and its name; a later entry with the same code or name replaces the earlier
    /// one.
    /// </summary>
    private void CreateBaseProperties() {
      CProperty aProperty;
      // Store properties to quickly retrieve one by its name.
      aProperty = new CProperty(PropertyDescription.DATATYPE, VarEnum.VT_I2);
      // Both maps must stay in step, since property lookups go from name to code to entry.
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.VALUE, VarEnum.VT_EMPTY);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.QUALITY, VarEnum.VT_I2);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.TIMESTAMP, VarEnum.VT_DATE);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.ACCESSRIGHTS, VarEnum.VT_I4);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.SCANRATE, VarEnum.VT_R4);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.EUTYPE, VarEnum.VT_I4);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.EUINFO, VarEnum.VT_ARRAY | VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.ENGINEERINGUINTS, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.DESCRIPTION, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.HIGHEU, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.LOWEU, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.HIGHIR, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.LOWIR, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.CLOSELABEL, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.OPENLABEL, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.TIMEZONE, VarEnum.VT_I4);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      // DA Alarm and Events (A&E) properties

      aProperty = new CProperty(PropertyDescription.MINIMUM_VALUE, VarEnum.VT_R4);
      // Registered exactly like the standard properties, so they can be requested by code through
      // GetItemProperties.
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.MAXIMUM_VALUE, VarEnum.VT_R4);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.CONDITION_STATUS, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.ALARM_QUICK_HELP, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.ALARM_AREA_LIST, VarEnum.VT_ARRAY | VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.PRIMARY_ALARM_AREA, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.CONDITION_LOGIC, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.LIMIT_EXCEEDED, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.DEADBAND, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.HIHI_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.HI_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.LO_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.LOLO_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.RATE_CHANGE_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.DEVIATION_LIMIT, VarEnum.VT_R8);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;

      aProperty = new CProperty(PropertyDescription.SOUNDFILE, VarEnum.VT_BSTR);
      m_AllProperties[aProperty.Code] = aProperty;
      m_PropertyNameToCode[aProperty.Name] = aProperty.Code;
    }

    #region Browsing
    /// <summary>
    /// Fills a branch's children from the server once, and does nothing when IsBrowsed is already
    /// set. All elements are requested without limit. While the server reports more, further
    /// batches are fetched with the continuation point, which the server updates through ref.
    /// Server exceptions are traced and rethrown.
    /// </summary>
    public void GetChildren(CBranch brwsPosition) {
      if (brwsPosition.IsBrowsed == false) {
        // Get children.
        XmlQualifiedName[] PropertyNames = null;
        string LocaleID = "";
        string ClientRequestHandle = "";
        string continuationPoint = "";
        int MaxElementsReturned = 0; // all available
        OpcXml.Da10.browseFilter BrowseFilter = OpcXml.Da10.browseFilter.all;
        string sWildcard = "*";
        string sVendorFilter = "";
        bool bRetrieveAll = true;
        bool bReturnPropertyValues = false;
        bool bReturnErrorText = false;
        bool pMore = false;
        OpcXml.Da10.ReplyBase ppReply = null;
        OpcXml.Da10.BrowseElement[] browseElements = null;
        OpcXml.Da10.OPCError[] Errors = null;
        try {
          ppReply = m_TheServer.Browse(PropertyNames,
                                LocaleID,
                                ClientRequestHandle,
                                brwsPosition.ItemPath,
                                brwsPosition.ItemName,
                                ref continuationPoint,
                                MaxElementsReturned,
                                BrowseFilter,
                                sWildcard,
                                sVendorFilter,
                                bRetrieveAll,
                                bReturnPropertyValues,
                                bReturnErrorText,
                                out browseElements,
                                out Errors,
                                out pMore);
        } catch (Exception e) {
          Tracer.TraceError("CAddressSpace.GetChildren exception 0x{0:X} '{1}' in XmlServer.Browse", Marshal.GetExceptionCode(), e.Message);
          throw e;
        }

        // Child are children until a problem occurs.
        if (browseElements != null) {
          // Each pass adds the current batch under the lock; the finally clears the batch, so the
          // loop ends unless another batch is fetched below. A first reply with no elements skips
          // the loop and leaves IsBrowsed false.
          while (browseElements != null) {
            try {
              Monitor.Enter(this);  // Multiple COM thread could browse same element
              // Rechecked under the lock because another thread may have finished browsing this
              // branch in the meantime; this batch is then dropped.
              if (!brwsPosition.IsBrowsed) {
                brwsPosition.AddElements(browseElements, this);
                // browsed with the last part, under the lock: no other thread adds these children again
                brwsPosition.IsBrowsed = !pMore || (continuationPoint == null) || (continuationPoint.Length == 0);
              }
            }
            finally {
              Monitor.Exit(this);
              browseElements = null;
            }

            // A follow-up reply with no elements ends the loop with IsBrowsed still false, so a
            // later call browses the branch again from the start.
            if (pMore && (continuationPoint != null) && (continuationPoint.Length > 0)) {
              try {
                ppReply = m_TheServer.Browse(PropertyNames,
                     LocaleID,
                     ClientRequestHandle,
                     brwsPosition.ItemPath,
                     brwsPosition.ItemName,
                     ref continuationPoint,
                     MaxElementsReturned,
                     BrowseFilter,
                     sWildcard,
                     sVendorFilter,
                     bRetrieveAll,
                     bReturnPropertyValues,
                     bReturnErrorText,
                     out browseElements,
                     out Errors,
                     out pMore);
              } catch (Exception e) {
                Tracer.TraceError("CAddressSpace.GetChildren exception 0x{0:X} '{1}' in XmlServer.BrowseNext",
                                  Marshal.GetExceptionCode(), e.Message);
                throw e;
              }
            }
          }
        }
      }
    }
    #endregion
  }
}
