/*
 * Exposes a COM object that lets clients browse an OPC DA address space (INSInfo2) and read, write
 * and cyclically monitor its items (IVar2), forwarding the work to the COpcDaServer that
 * COpcServerMgt returns for m_sOpcServerID. The server is bound lazily: the first ChangePosition
 * call, or the first use of MyServer, runs Initialize. A "PREFIX=" call sets the runtime-name
 * prefix, and it must come before the call that binds the server, because the prefix is applied
 * only once, at binding. Shared state is the browse cursor m_ActualPosition, the handle-to-item
 * map m_Items and the request-to-group map m_Groups. The maps are guarded by locking on this, and
 * CollectAndSendDataChanges takes the same monitor. Most methods accept either one value or an
 * array and give back the same shape.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using Siemens.MELBOURNE_Lib;
using CstMelb = Siemens.MELBOURNE_Lib.__MIDL___MIDL_itf_MelbReg_0216_0002;
using System.Collections.Generic;
using Rt2XmlCmnSvr.OpcRtCache;
using Rt2XmlCmnSvr.Utilities;
using Siemens.SOPCCONFIGSRV_Lib;
using Rt2XmlCmnSvr.OpcAddressSpace;

namespace Rt2XmlCmnSvr
{
    /// <summary>
    /// COM clients create and find this class by this ProgId and Guid, so changing either breaks
    /// existing registrations.
    /// </summary>
    [ProgId("OPC.Rt2XmlCmnSvr")]
    [Guid("D9D4F47F-ABFC-4767-A61C-F862F3E6C99D")]
    public class CRtServer : INSInfo2, IVar2
    {
        /// <summary>
        /// Key passed to COpcServerMgt.GetServer; Initialize assigns it only while it is still
        /// null, so the first non-empty, non-prefix string wins.
        /// </summary>
        string m_sOpcServerID;
        /// <summary>
        /// Holds the text after "PREFIX=" with a colon appended when it is non-empty, e.g.
        /// "PREFIX=Line1" gives "Line1:"; "PREFIX=" leaves it empty.
        /// </summary>
        string m_sPrefix = string.Empty;
        /// <summary>
        /// Becomes true only after the root of the address space has been browsed successfully;
        /// until then every MyServer access retries Initialize.
        /// </summary>
        bool m_bInitialized = false;
        /// <summary>
        /// Current browse position: the empty string is the root, otherwise an address-space ID
        /// that GlobalLookup resolves to the current branch; relative lookups in this class start
        /// here.
        /// </summary>
        string m_ActualPosition = "";
        /// <summary>
        /// Server handles given to clients by LookupVariables, mapped to their items; entries are
        /// added in CreateServerHandles and removed in RemoveServerHandles, both under the monitor
        /// of this.
        /// </summary>
        Dictionary<int, CItem> m_Items = new Dictionary<int, CItem>();
        /// <summary>
        /// Cyclic-read groups keyed by the request ID that ReadVarCyclic hands back to the client.
        /// </summary>
        Dictionary<int, CRtGroup> m_Groups = new Dictionary<int, CRtGroup>();
        /// <summary>
        /// Last handle issued; NextServerHandle moves it forward and wraps it, so handle 0 is never
        /// issued and stays the "no handle" marker.
        /// </summary>
        int m_NextServerHandle = 0;
        int m_NextGroupID = 0;

        public CRtServer()
        {
            Tracer.Trace0("ct CRtServer");
        }
        /// <summary>
        /// Clears the group map when the object is finalized; this runs on the finalizer thread,
        /// not under the monitor of this.
        /// </summary>
        ~CRtServer()
        {
            m_Groups.Clear();
            Tracer.Trace0("dt CRtServer");
        }

        #region INSInfo2 interface implementation

        /// <summary>
        /// Until the server is bound, every call is treated as Initialize(ElementName), whatever
        /// Direction is, and returns 0 unless that throws. A "PREFIX=" call does not bind, so the
        /// next call still goes to Initialize.
        /// </summary>
        int INSInfo2.ChangePosition(string ElementName, object ID, tagNS2_MoveDirection Direction)
        {
            Tracer.ToplevelCall_In("CRtServer.ChangePosition");
            int hr = 0;
            try
            {
                if (m_bInitialized)
                {
                    CAddressSpace AddressSpace = MyAddressSpace;
                    switch (Direction)
                    {
                        case tagNS2_MoveDirection.NS2_M_POSITION:
                            Tracer.TraceInfo("GoTo Position '{0}'", ElementName);
                            // An empty name moves the cursor back to the root without consulting
                            // the address space.
                            if (ElementName.Length == 0)
                                m_ActualPosition = "";
                            else
                            {
                                // An absolute move stores ElementName as given, whereas DOWN and
                                // UP store the ID of the branch they find.
                                CBranch branch = AddressSpace.Browse(ElementName);
                                if (branch != null)
                                    m_ActualPosition = ElementName;
                                else
                                    hr = -1073446655; //= NS2_E_NAME_NOT_FOUND
                            }
                            break;
                        case tagNS2_MoveDirection.NS2_M_DOWN:
                            Tracer.TraceInfo("Down from Position '{0}' to '{1}'", m_ActualPosition, ElementName);
                            // Moves one level down from the current position to the child named
                            // ElementName.
                            CBranch DownBranch = AddressSpace.BrowseDown(m_ActualPosition, ElementName);
                            if (DownBranch != null)
                                m_ActualPosition = DownBranch.ID;
                            else
                                hr = -1073446655; //= NS2_E_NAME_NOT_FOUND
                            break;
                        case tagNS2_MoveDirection.NS2_M_UP:
                            if (m_ActualPosition == "")
                                Tracer.TraceInfo("ChangePosition Up from Root Position");
                            else
                                Tracer.TraceInfo("Up from Position '{0}'", m_ActualPosition);
                            // From the root the cursor is "", and the result depends on BrowseUp;
                            // a null branch leaves the position unchanged and reports
                            // name-not-found.
                            CBranch UpBranch = AddressSpace.BrowseUp(m_ActualPosition);
                            if (UpBranch != null)
                                m_ActualPosition = UpBranch.ID;
                            else
                                hr = -1073446655; //= NS2_E_NAME_NOT_FOUND
                            break;
                    }
                }
                else
                    Initialize(ElementName);
            }
            catch (Exception exc)
            {
                // Turns the exception being handled into its HRESULT so the COM caller gets a
                // failure code instead of an exception.
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.ChangePosition Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.ChangePosition", hr); }
            return hr;
        }

        /// <summary>
        /// FullName == 0 makes ElementName relative to the current position. With no AttributeIDs
        /// nothing is looked up, and the method returns 0 with null outputs.
        /// </summary>
        int INSInfo2.GetDescription(string ElementName, object ID, int FullName,
            object AttributeIDs, out object Attributes, out object Errors)
        {
            Tracer.ToplevelCall_In("CRtServer.GetDescription element '{0}'", ElementName);
            int hr = 0;
            Attributes = Errors = null;
            try
            {
                string Path = "";
                if (FullName == 0) //if the given names are relative
                    Path = m_ActualPosition;
                if (AttributeIDs != null)
                {
                    // Per-attribute error codes come back in OPC form and are rewritten to
                    // INSInfo2 codes before they are returned.
                    hr = MyAddressSpace.
                        GetItemProperties(ElementName, Path, AttributeIDs, out Attributes, out Errors);
                    //set right HRESULT
                    Converter.HResult_Opc2INSInfo2(ref Errors);
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.GetDescription Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.GetDescription", hr); }
            return hr;
        }

        /// <summary>
        /// Does the reverse of GetRuntimeName: runtime names go in, and the full element paths
        /// found by GetElements come out. A missing element gives "" and sets hr to 1 while the
        /// other names are still resolved.
        /// </summary>
        int INSInfo2.GetElementName(Object RuntimeNames, out object ElementNames, out Object IDs, out object Errors)
        {
            Tracer.ToplevelCall_In("CRtServer.GetElementName");
            int hr = 0; ElementNames = IDs = Errors = null;
            try
            {
                ElementNames = IDs = Errors = null;

                CAddressSpace AddressSpace = MyAddressSpace;

                String[] saRuntimeNames = null;
                String[] saNames = null;
                CElement[] ElemArray = null;
                Int32[] Errors1 = null;
                UInt32 ulFound = 0;
                //
                if (RuntimeNames.GetType().IsArray)
                {
                    // Only a string array is accepted as the array form; any other array type
                    // throws InvalidCastException, and the catch turns it into hr.
                    saRuntimeNames = (String[])RuntimeNames;
                    saNames = new String[saRuntimeNames.Length];
                }
                else
                {
                    saRuntimeNames = new String[1];
                    saRuntimeNames[0] = (String)RuntimeNames;
                    saNames = new String[1];
                }
                //
                AddressSpace.GetElements(saRuntimeNames, out ElemArray, out ulFound, out Errors1);
                //
                for (int i = 0; i < saRuntimeNames.Length; i++)
                {
                    // Relies on GetElements returning one entry per input name, in the same order.
                    if (ElemArray[i] != null)
                    {
                        saNames[i] = ElemArray[i].FullPath;
                        Tracer.TraceInfo("rtName '{0}' -> elemName '{1}'", saRuntimeNames[i], saNames[i]);
                    }
                    else
                    {
                        saNames[i] = "";
                        hr = 1;
                        Tracer.TraceInfo("rtName '{0}' -> elemName '???'", saRuntimeNames[i]);
                    }
                }
                //
                if (RuntimeNames.GetType().IsArray)
                {
                    // The output shape follows the input: an array request gets arrays, and a
                    // single string gets element 0 of each array.
                    ElementNames = saNames;
                    Errors = Errors1;
                }
                else
                {
                    ElementNames = saNames[0];
                    Errors = Errors1[0];
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.GetElementName Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.GetElementName", hr); }
            return hr;
        }

        /// <summary>
        /// Wraps the current branch in a CNSEntries2 enumerator with the caller's filter, ordering
        /// and attribute choice. It returns null when the position does not resolve. There is no
        /// catch, so exceptions leave the method rather than being turned into hr.
        /// </summary>
        INSEntries2 INSInfo2.GetNSEntries(string Filter, NS2_BrowseModeConstants Ordering, object SpecType, int AttributeID)
        {
            Tracer.ToplevelCall_In("CRtServer.GetNSEntries");
            int hr = 0;
            CNSEntries2 NSEntries = null;
            try
            {
                CAddressSpace AddressSpace = MyAddressSpace;

                // The cast relies on m_ActualPosition naming a branch, which holds because
                // ChangePosition only stores names or IDs of branches.
                CBranch Branch = (CBranch)AddressSpace.GlobalLookup(m_ActualPosition);
                if (Branch != null)
                    NSEntries = new CNSEntries2(Branch, Filter, Ordering, SpecType, AttributeID);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.GetNSEntries", hr); }
            return NSEntries;
        }

        /// <summary>
        /// An empty ElementName returns the ID of the current branch, otherwise the ID of that
        /// child. If the current position itself does not resolve, FullPath stays "" and hr stays
        /// 0.
        /// </summary>
        int INSInfo2.GetPosition(string ElementName, object ID, out string FullPath)
        {
            Tracer.ToplevelCall_In("CRtServer.GetPosition");
            int hr = 0;
            FullPath = "";
            try
            {
                CAddressSpace AddressSpace = MyAddressSpace;

                CBranch Branch = (CBranch)AddressSpace.GlobalLookup(m_ActualPosition);
                if (Branch != null)
                {
                    CElement Element;
                    if (ElementName.Length > 0)
                        Element = Branch.Lookup(ElementName);
                    else
                        Element = Branch;
                    if (Element != null)
                        FullPath = Element.ID;
                    else
                        hr = -1073446655; //= NS2_E_NAME_NOT_FOUND
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.GetPosition Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.GetPosition pos '{0}', hr {1}", FullPath, hr); }
            return hr;
        }

        /// <summary>
        /// Delegates to the private GetRuntimeName, which has the same shape handling.
        /// </summary>
        int INSInfo2.GetRuntimeName(object ElementNames, object IDs, int FullName, out object RuntimeNames, out object Errors)
        {
            return GetRuntimeName(ElementNames, IDs, FullName, out RuntimeNames, out Errors);
        }

        /// <summary>
        /// Translates element names to address-space IDs, returned in AbsoluteAddresses;
        /// ServerNames is never filled by the array path. FullName &gt; 0 looks names up globally,
        /// otherwise in the current branch. Any miss sets hr to 1 and marks only that entry.
        /// </summary>
        int INSInfo2.LookupVar(Object ElementNames, object IDs, int FullName, out object ServerNames,
            out object AbsoluteAddresses, out object Errors)
        {
            Tracer.ToplevelCall_In("CRtServer.LookupVar");
            int hr = 0;
            ServerNames = AbsoluteAddresses = Errors = null;
            try
            {
                CAddressSpace AddressSpace = MyAddressSpace;
                // The current branch is resolved once, before the loop, so every relative name in
                // one call is looked up against the same branch.
                CBranch CurrentBranch = CurrentOpcBranch;
                if (ElementNames.GetType().IsArray)
                {
                    String[] arElementNames = (string[])ElementNames;
                    int[] Errs = new int[arElementNames.Length];
                    string[] arAddrs = new string[arElementNames.Length];
                    int i = 0;
                    foreach (string sElemName in arElementNames)
                    {
                        CElement elem = null;
                        if (FullName > 0)
                            elem = AddressSpace.GlobalLookup(arElementNames[i]);  //full path element name
                        else
                            elem = CurrentBranch.Lookup(arElementNames[i]);  //element name in actual branch
                        if (elem != null)
                        {
                            arAddrs[i] = elem.ID;
                            Errs[i] = 0;
                            Tracer.TraceInfo("CRtServer.LookupVar elem '{0}' addr '{1}'", arElementNames[i], arAddrs[i]);
                        }
                        else
                        {
                            Errs[i] = -1073446655; //= NS2_E_NAME_NOT_FOUND
                            hr = 1;
                            Tracer.TraceInfo("CRtServer.LookupVar elem '{0}' NS2_E_NAME_NOT_FOUND", arElementNames[i]);
                        }
                        i++;
                    }
                    AbsoluteAddresses = arAddrs;
                    Errors = Errs;
                }
                else
                {   // one element name: look it up as an array of one
                    object Addrs, Errs;
                    // The single-name form reuses the array path with a one-element array and
                    // unwraps element 0 of each result.
                    hr = (this as INSInfo2).LookupVar(new string[] { (string)ElementNames }, IDs, FullName,
                        out ServerNames, out Addrs, out Errs);
                    AbsoluteAddresses = ((string[])Addrs)[0];
                    Errors = ((int[])Errs)[0];
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.LookupVar Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.LookupVar", hr); }
            return hr;
        }

        /// <summary>
        /// With FullName &gt; 0 the name is first translated as an element name to its runtime name
        /// and looked up. If that fails, ElementName itself is tried as a global ID, so both name
        /// styles are accepted. Relative names are looked up in the current branch.
        /// </summary>
        int INSInfo2.QueryAttributeIDs(string ElementName, object ID, int FullName,
            out object AttributeIDs, out object VarTypes, out object Descriptions)
        {
            Tracer.ToplevelCall_In("CRtServer.QueryAttributeIDs element '{0}'", ElementName);
            int hr = 0;
            AttributeIDs = VarTypes = Descriptions = null;
            try
            {
                CElement Element = null;
                if (FullName > 0)
                {
                    // The inner try keeps a failed translation from aborting the call; the error
                    // is only traced and the fallback lookup still runs.
                    try
                    {
                        // The second output receives the translation errors and is not used here.
                        object Names, ids;
                        (this as INSInfo2).GetRuntimeName(ElementName, 0, FullName, out Names, out ids);
                        Element = MyAddressSpace.GlobalLookup((string)Names);  //full path element name
                    }
                    catch (Exception exc)
                    {
                        Tracer.TraceError("CRtServer.QueryAttributeIDs Exception 0x{0:x8} '{1}'",
                            Marshal.GetExceptionCode(), exc.Message);
                    }
                    if (Element == null)
                        Element = MyAddressSpace.GlobalLookup(ElementName);  //full path element name
                }
                else
                {
                    CBranch Branch = CurrentOpcBranch;
                    Element = Branch.Lookup(ElementName);  //element name in actual branch
                }
                if (Element != null)
                    Element.GetPropertyTypes(out AttributeIDs, out VarTypes, out Descriptions);
                else
                    hr = -1073446655; //= NS2_E_NAME_NOT_FOUND
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.QueryAttributeIDs Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.QueryAttributeIDs", hr); }
            return hr;
        }

        /// <summary>
        /// Change callbacks are not supported; the cookie is always 0.
        /// </summary>
        int INSInfo2.RegisterForRequest(string Prefix, IRegisterCallback2 pCB, object pDisp, out int Cookie)
        {
            Cookie = 0;
            return ErrorCodes.E_NOTIMPL;
        }

        int INSInfo2.UnregisterForRequest(int Cookie)
        {
            return ErrorCodes.E_NOTIMPL;
        }

        #endregion

        #region IVar2 interface implementation

        /// <summary>
        /// Each requested rate is replaced by the rate the server would actually use; an int array
        /// gives an int array, and a single int gives a single value.
        /// </summary>
        int IVar2.CalculateRequestRates(object RequestedUpdateRates, out object RevisedUpdateRates)
        {
            int hr = 0; RevisedUpdateRates = null;
            try
            {
                COpcDaServer Server = MyServer;

                if (RequestedUpdateRates.GetType().IsArray)
                {
                    int[] arRequestedUpdateRates = (int[])RequestedUpdateRates;
                    int[] RevRates = new int[arRequestedUpdateRates.Length];
                    for (int i = 0; i < arRequestedUpdateRates.Length; i++)
                        RevRates[i] = Server.RevisedUpdateRate(arRequestedUpdateRates[i]);
                    RevisedUpdateRates = RevRates;
                }
                else
                    RevisedUpdateRates = Server.RevisedUpdateRate((int)RequestedUpdateRates);
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.CalculateRequestRates Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            return hr;
        }

        /// <summary>
        /// ReqID 0 is accepted as a no-op. Otherwise the group is first unregistered and disabled
        /// under the lock, then its items are removed from the server; an unknown ReqID returns
        /// E_FAIL.
        /// </summary>
        int IVar2.Cancel(int ReqID)
        {
            Tracer.ToplevelCall_In("CRtServer.Cancel requestID {0}", ReqID);
            int hr = 0;
            try
            {
                if (ReqID != 0) // If ReqID == 0 / no cyclic read request / nothing to do
                {
                    CRtGroup Group = RemoveGroup(ReqID);
                    if (Group != null)
                        Group.RemoveAllItems(MyServer);
                    else
                        hr = ErrorCodes.E_FAIL;
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.Cancel Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.Cancel", hr); }
            return hr;
        }

        // Returns data types and access rights for items and server handles for subsequent
        // fast reads and writes
        int IVar2.LookupVariables(ref object ServerHandles, ref object RuntimeNames, out object VarTypes,
            out object AccessRights, out object Errors)
        {
            // The incoming ServerHandles value is not read; it is overwritten with new handles. A
            // handle is issued only when the runtime name resolves to an item, so a handle of 0 in
            // the result marks an unknown name.
            Tracer.ToplevelCall_In("CRtServer.LookupVariables");
            int hr = 0;
            AccessRights = VarTypes = Errors = null;
            try
            {
                String[] ItemIdArray;
                if (RuntimeNames.GetType().IsArray)
                    ItemIdArray = (String[])RuntimeNames;
                else
                {
                    ItemIdArray = new string[1];
                    ItemIdArray[0] = (string)RuntimeNames;
                }
                // create output arrays
                int[] arServerHandles = new int[ItemIdArray.Length];
                // Access rights are returned in the Melbourne enumeration, aliased as CstMelb.
                CstMelb[] arAccessRights = new CstMelb[ItemIdArray.Length];
                int[] arErrors = new Int32[ItemIdArray.Length];
                Int16[] arVarTypes = new Int16[ItemIdArray.Length];

                COpcDaServer Server = MyServer;
                CItem[] rtItems = null;

                // Returns one entry per name, with null for names the server cannot resolve.
                Server.GetItems(ItemIdArray, out rtItems);
                // arErrors is freshly zeroed here, so CreateServerHandles skips only the null
                // items.
                CreateServerHandles(rtItems, ref arServerHandles, ref arErrors);

                for (uint i = 0; i < ItemIdArray.Length; i++)
                {
                    // Unknown items are reported as invalid with read access and data type 0 as
                    // placeholders, and hr becomes 1 while the other entries stay valid.
                    if (arServerHandles[i] != 0)
                    {
                        arAccessRights[i] = rtItems[i].AccessRights;
                        arVarTypes[i] = (Int16)rtItems[i].DataType;
                        arErrors[i] = 0;
                        Tracer.TraceInfo("item '{0}', handle {1}, accessRights {2}, dataType {3:X}, error {4:X}", ItemIdArray[i],
                            arServerHandles[i], arAccessRights[i], arVarTypes[i], arErrors[i]);
                    }
                    else
                    {
                        arErrors[i] = -1073446910; // IVAR2_E_INVALIDITEM
                        arAccessRights[i] = CstMelb.AR_IREAD;
                        arVarTypes[i] = 0;
                        hr = 1;
                        Tracer.TraceInfo("item '{0}' IVAR2_E_INVALIDITEM", ItemIdArray[i]);
                    }
                }
                // If array was passed as input -> array is output too
                if (RuntimeNames.GetType().IsArray)
                {
                    ServerHandles = arServerHandles;
                    VarTypes = arVarTypes;
                    AccessRights = arAccessRights;
                    Errors = arErrors;
                }
                else
                {
                    ServerHandles = arServerHandles[0];
                    VarTypes = arVarTypes[0];
                    AccessRights = arAccessRights[0];
                    Errors = arErrors[0];
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.LookupVariables Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.LookupVariables", hr); }
            return hr;
        }

        // Read an item's value. The item is identified either by its item ID or
        // its server handle. Synchronous
        int IVar2.ReadVar(object Names, object ServerHandles, short CacheDevice, out object Values, out object Errors,
            out object Qualities, out object ServerInfos, out object TimeStamps)
        {
            // When ServerHandles is an array it is used and Names is ignored; otherwise Names must
            // be a string array. Scalar forms of both return E_NOTIMPL. CacheDevice is not used,
            // and ServerInfos stays null.
            Tracer.ToplevelCall_In("CRtServer.ReadVar");
            int hr = 0;
            ServerInfos = Qualities = Errors = Values = null; TimeStamps = null;
            try
            {
                COpcDaServer Server = MyServer;
                CItem[] rtItems = null;
                object[] Vals;
                short[] Quals;
                DateTime[] TimeS;
                Int32[] Errors1 = null;
                // An omitted argument arrives as Missing.Value, which is not an array, so a call
                // that gives only names falls through to the name branch.
                if (ServerHandles.GetType().IsArray)
                {
                    int[] arServerHandles = (int[])ServerHandles;
                    Errors1 = new Int32[arServerHandles.Length];
                    // Unknown handles come back as null items, with IVAR2_E_INVALIDITEM already
                    // set in Errors1 before Read sees them.
                    rtItems = GetItems(arServerHandles, ref Errors1);
                    Server.Read(rtItems, ref Errors1, out Vals, out Quals, out TimeS);
                    Values = Vals;
                    Errors = Errors1;
                    // Read reports OPC error codes; they are rewritten in place to IVar2 codes.
                    Converter.HResult_Opc2IVar2(ref Errors);
                    Qualities = Quals;
                    TimeStamps = TimeS;
                }
                else
                    if (Names.GetType().IsArray)
                    {
                        String[] arNames = (String[])Names;
                        Errors1 = new Int32[arNames.Length];
                        Server.GetItems(arNames, out rtItems);
                        Server.Read(rtItems, ref Errors1, out Vals, out Quals, out TimeS);
                        Values = Vals;
                        Errors = Errors1;
                        Converter.HResult_Opc2IVar2(ref Errors);
                        Qualities = Quals;
                        TimeStamps = TimeS;
                    }
                    else
                        hr = ErrorCodes.E_NOTIMPL;
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.ReadVar Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.ReadVar", hr); }
            return hr;
        }

        /// <summary>
        /// Asynchronous reads are not supported; the request ID is 0.
        /// </summary>
        int IVar2.ReadVarAsync(object Names, object ServerHandles, object ClientHandles, short CacheDevice,
            IReadVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors)
        {
            pReqID = 0;
            pErrors = null;
            return ErrorCodes.E_NOTIMPL;
        }

        /// <summary>
        /// ReqID 0 creates a new group and returns its ID through ReqID; a non-zero ReqID adds the
        /// items to that existing group. ClientHandles and RequestedUpdateRates must be int arrays,
        /// and the ClientHandles length sizes every output array. Names take precedence over
        /// ServerHandles.
        /// </summary>
        int IVar2.ReadVarCyclic(object Names, object ServerHandles, object ClientHandles, IReadVarAsyncCallback2 clientCallback,
            object Disp, object Deadbands, object RequestedUpdateRates, out object RevisedUpdateRates,
            ref int ReqID, out object Errors, object CriticalValues)
        {
            Tracer.ToplevelCall_In("CRtServer.ReadVarCyclic requestID {0}", ReqID);
            int hr = 0;

            // This check runs before the try block, so the exception is not converted to an
            // HRESULT here.
            if (Names == System.Reflection.Missing.Value && ServerHandles == System.Reflection.Missing.Value)
                throw new ArgumentNullException();

            COpcDaServer Server = MyServer;
            CItem[] rtItems = null;
            int[] ClientHandleArray = (int[])ClientHandles;
            int[] RequestedRates = (int[])RequestedUpdateRates;
            int[] RevisedRates = new Int32[ClientHandleArray.Length];
            int[] Errs = new Int32[ClientHandleArray.Length];

            if (Names != System.Reflection.Missing.Value)
            { //If Names were passed as input -> convert to internal structures
                string[] ItemIdArray = (string[])Names;
                Server.GetItems(ItemIdArray, out rtItems);
            }
            else if (ServerHandles != System.Reflection.Missing.Value)
            {
                int[] ServerHandlesArray = (int[])ServerHandles;
                rtItems = GetItems(ServerHandlesArray, ref Errs);
            }
            //empty rtItems -> indicate these in Error output parameter
            for (int i = 0; i < Errs.Length; i++)
                if (rtItems == null || rtItems[i] == null)
                    Errs[i] = -1073446910; // IVAR2_E_INVALIDITEM
            //
            CRtGroup Group = GetGroup(ref ReqID, clientCallback);
            // An unknown non-zero ReqID gives a null group, so AddItems throws inside the try and
            // hr carries the exception code.
            CRtItem[] CyclicItems = null;
            try
            {
                // Takes the monitor that CollectAndSendDataChanges also takes, so a collection
                // pass never sees a group while items are being added.
                Monitor.Enter(this);
                // AddItems fills RevisedRates and Errs for each client handle, and only the items
                // it returns are subscribed at the server.
                CyclicItems = Group.AddItems(Server, rtItems, ref ClientHandleArray, ref RequestedRates, ref RevisedRates, ref Errs);
                //
                Server.Subscribe(CyclicItems);
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.ReadVarCyclic Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally
            {
                Monitor.Exit(this);
                // The outputs are assigned in finally, so the caller gets the rate and error
                // arrays even when adding or subscribing failed.
                RevisedUpdateRates = RevisedRates;
                Errors = Errs;
                Tracer.ToplevelCall_Out("CRtServer.ReadVarCyclic requestID {0}, hr = 0x{1:X}", ReqID, hr);
            }
            return hr;
        }

        // Release server handles after clients does not need them any longer
        int IVar2.Remove(object ServerHandles, out object Errors)
        {
            // Each handle found in m_Items is released and its error set to 0. An unknown handle
            // gets IVAR2_E_INVALIDITEM, and only non-zero unknown handles are traced as errors.
            Tracer.ToplevelCall_In("CRtServer.Remove");
            // Release server handles after clients does not need them any longer
            int hr = 0;
            Errors = null;
            try
            {
                int[] ServerHandlesArray, arErrors;
                if (ServerHandles.GetType().IsArray)
                {
                    ServerHandlesArray = (int[])ServerHandles;
                    arErrors = new Int32[ServerHandlesArray.Length];
                }
                else
                {
                    ServerHandlesArray = new Int32[1];
                    ServerHandlesArray[0] = (Int32)ServerHandles;
                    arErrors = new Int32[1];
                }
                RemoveServerHandles(ServerHandlesArray, ref arErrors);
                // If array was passed as input -> array is output too
                if (ServerHandles.GetType().IsArray)
                    Errors = arErrors;
                else
                    Errors = arErrors[0];
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.Remove Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.Remove", hr); }
            return hr;
        }

        // Remove cyclic reading for data items, remove the subscription
        int IVar2.RemoveCyclicVariables(int ReqID, object Names, object ServerHandles, object ClientHandles, out object Errors)
        {
            // Items can be removed only by client handle; passing Names or ServerHandles raises
            // NotSupportedException, which is returned as hr.
            Tracer.ToplevelCall_In("CRtServer.RemoveCyclicVariables");
            int hr = 0;
            Errors = null;
            try
            {
                if (Names != System.Reflection.Missing.Value || ServerHandles != System.Reflection.Missing.Value)
                    throw new NotSupportedException();
                COpcDaServer Server = MyServer;
                int[] ClientHandleArray = (int[])ClientHandles;
                int[] Errs = new Int32[ClientHandleArray.Length];
                CRtGroup Group = GetGroup(ref ReqID, null);
                CRtItem[] CyclicItems = null;
                try
                {
                    // Items leave the group under the monitor; Unsubscribe runs after the monitor
                    // is released, and it runs even when RemoveItems throws, in which case
                    // CyclicItems is still null.
                    Monitor.Enter(this);
                    CyclicItems = Group.RemoveItems(Server, ref ClientHandleArray, ref Errs);
                }
                finally
                {
                    Monitor.Exit(this);
                    Errors = Errs;
                    Server.Unsubscribe(CyclicItems);
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.GetDescription Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.RemoveCyclicVariables", hr); }
            return hr;
        }

        /// <summary>
        /// Suspending and resuming cyclic requests is not supported.
        /// </summary>
        int IVar2.Resume(int ReqID)
        {
            return ErrorCodes.E_NOTIMPL;
        }

        int IVar2.Suspend(int ReqID)
        {
            return ErrorCodes.E_NOTIMPL;
        }

        // Write a value to an item. The item is identified either by its item
        // ID or its server handle. Synchronous write
        int IVar2.WriteVar(object Names, object ServerHandles, object Values, out object Errors)
        {
            // Uses the same dispatch as ReadVar: a ServerHandles array first, otherwise a Names
            // array, and E_NOTIMPL for scalar forms. Values must be an object array aligned with
            // the items.
            Tracer.ToplevelCall_In("CRtServer.WriteVar");
            int hr = 0;
            Errors = null;
            try
            {
                COpcDaServer Server = MyServer;
                CItem[] rtItems = null;
                int[] Errs;

                if (ServerHandles.GetType().IsArray)
                {
                    int[] arServerHandles = (int[])ServerHandles;
                    Errs = new Int32[arServerHandles.Length];
                    rtItems = GetItems(arServerHandles, ref Errs);
                    Object[] arValues = (Object[])Values;
                    // Each value is adjusted in place by Converter.AdjustValue before writing, so
                    // the caller's array holds the converted values afterwards.
                    for (int i = 0; i < arValues.Length; i++)
                        Converter.AdjustValue(ref arValues[i]);
                    Server.Write(rtItems, ref Errs, ref arValues);
                    Errors = Errs;
                    Converter.HResult_Opc2IVar2(ref Errors);
                }
                else
                {
                    if (Names.GetType().IsArray)
                    {
                        String[] arNames = (String[])Names;
                        Errs = new Int32[arNames.Length];
                        Server.GetItems(arNames, out rtItems);
                        Object[] arValues = (Object[])Values;
                        for (int i = 0; i < arValues.Length; i++)
                            Converter.AdjustValue(ref arValues[i]);
                        Server.Write(rtItems, ref Errs, ref arValues);
                        Errors = Errs;
                        Converter.HResult_Opc2IVar2(ref Errors);
                    }
                    else
                        hr = ErrorCodes.E_NOTIMPL;
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.WriteVar Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.WriteVar", hr); }
            return hr;
        }

        /// <summary>
        /// Asynchronous writes are not supported; the request ID is 0.
        /// </summary>
        int IVar2.WriteVarAsync(object Names, object ServerHandles, object ClientHandles, object Values,
            IWriteVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors)
        {
            pReqID = 0;
            pErrors = null;
            return ErrorCodes.E_NOTIMPL;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Goes through MyServer, so reading the address space triggers the same lazy
        /// initialization.
        /// </summary>
        CAddressSpace MyAddressSpace
        {
            get
            {
                return MyServer.AddressSpace;
            }
        }

        /// <summary>
        /// Calls Initialize with an empty string, which keeps any server ID stored by an earlier
        /// ChangePosition. If binding throws, the exception reaches the calling method's catch.
        /// </summary>
        COpcDaServer MyServer
        {
            get
            {
                COpcDaServer server = null;
                if (!m_bInitialized)
                    Initialize("");
                if (m_bInitialized)
                    server = COpcServerMgt.TheOpcServerMgt.GetServer(m_sOpcServerID);
                return server;
            }
        }


        /// <summary>
        /// "PREFIX=&lt;p&gt;" only stores the prefix and does not bind. Any other string binds: the
        /// first non-empty one becomes the server ID, the runtime-name format is set from the
        /// prefix and the configured delimiters, and the root is browsed to load the address space
        /// before the flag is set.
        /// </summary>
        private void Initialize(string sUrl)
        {
            if (sUrl.StartsWith("PREFIX="))
            {
                m_sPrefix = sUrl.Substring(7);
                if (m_sPrefix.Length > 0)
                    m_sPrefix += ":";
            }
            else
            {
                // A server ID already stored is kept, so later URLs are ignored.
                if (sUrl != null && sUrl.Length > 0 && m_sOpcServerID == null)
                    m_sOpcServerID = sUrl;
                COpcDaServer Server = COpcServerMgt.TheOpcServerMgt.GetServer(m_sOpcServerID);
                Server.InitializeRtNamesFormat(m_sPrefix,
                    CSettings.Settings.Configuration.ElemNameDelimiter, CSettings.Settings.Configuration.RtNameDelimiter);
                Server.AddressSpace.Browse(""); //don't catch possible Exceptions, class CRtGroup will handle this
                m_bInitialized = true;
            }
        }

        /// <summary>
        /// Resolves the cursor on each access, so it reflects the latest ChangePosition.
        /// </summary>
        private CBranch CurrentOpcBranch
        {
            get
            {
                return (CBranch)MyAddressSpace.GlobalLookup(m_ActualPosition);
            }
        }

        /// <summary>
        /// Assigns a fresh handle to each item that is non-null and has error 0, and records it in
        /// m_Items. Entries that are skipped keep their handle value, which is 0 when the array is
        /// new.
        /// </summary>
        private void CreateServerHandles(CItem[] rtItems, ref Int32[] ServerHandlesArray, ref Int32[] arErrors)
        {
            try
            {
                Monitor.Enter(this);
                for (uint i = 0; i < rtItems.Length; i++)
                {
                    if (rtItems[i] != null && arErrors[i] == 0)
                    {
                        Int32 ServerHandle = NextServerHandle(); // from pool
                        ServerHandlesArray[i] = ServerHandle;
                        // NextServerHandle returns only handles that are not in m_Items, so this
                        // assignment never replaces an existing entry.
                        m_Items[ServerHandle] = rtItems[i];
                        Tracer.TraceInfo("CRtServer.CreateServerHandles srvHandle {0}, item '{1}'", ServerHandle, rtItems[i].RuntimeName);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Runs under the monitor so handle release cannot interleave with CreateServerHandles or
        /// GetItems.
        /// </summary>
        private void RemoveServerHandles(Int32[] ServerHandlesArray, ref Int32[] arErrors)
        {
            try
            {
                Monitor.Enter(this);
                for (uint i = 0; i < ServerHandlesArray.Length; i++)
                {
                    Int32 ServerHandle = ServerHandlesArray[i];
                    if (m_Items.ContainsKey(ServerHandle))
                    {
                        CItem rtItem = m_Items[ServerHandle];
                        Tracer.TraceInfo("CRtServer.RemoveServerHandles srvHandle {0}, item '{1}'",
                            ServerHandle, rtItem.RuntimeName);
                        m_Items.Remove(ServerHandle);
                        arErrors[i] = 0;
                    }
                    else
                    {
                        arErrors[i] = -1073446910; // IVAR2_E_INVALIDITEM
                        if (ServerHandle != 0)
                            Tracer.TraceError("CRtServer.RemoveServerHandles srvHandle {0} IVAR2_E_INVALIDITEM", ServerHandle);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Moves forward from the last handle and skips any in use. At int.MaxValue it resets to 0
        /// and then increments, so 0 is never returned. Example: last 5, handles 6 and 7 in use,
        /// result 8. Callers hold the monitor of this.
        /// </summary>
        private int NextServerHandle()
        {
            if (m_NextServerHandle >= int.MaxValue)
                m_NextServerHandle = 0;
            ++m_NextServerHandle;
            while (m_Items.ContainsKey(m_NextServerHandle))
            {
                if (m_NextServerHandle >= int.MaxValue)
                    m_NextServerHandle = 0;
                ++m_NextServerHandle;
            }
            return m_NextServerHandle;
        }

        /// <summary>
        /// Uses the same wrap-and-skip scheme as NextServerHandle over m_Groups, so request ID 0
        /// stays free to mean "create a new group"; it is called only from GetGroup under the lock.
        /// </summary>
        private int NextGroupID()
        {
            if (m_NextGroupID >= int.MaxValue)
                m_NextGroupID = 0;
            ++m_NextGroupID;
            while (m_Groups.ContainsKey(m_NextGroupID))
            {
                if (m_NextGroupID >= int.MaxValue)
                    m_NextGroupID = 0;
                ++m_NextGroupID;
            }
            return m_NextGroupID;
        }

        /// <summary>
        /// Maps element names to address-space IDs. When FullName is 0 the names are resolved
        /// relative to m_ActualPosition. A missing element leaves its runtime name null and sets hr
        /// to 1, and the errors from GetElements are returned unchanged.
        /// </summary>
        private int GetRuntimeName(object ElementNames, object IDs, int FullName,
            out object RuntimeNames, out object Errors)
        {
            Tracer.ToplevelCall_In("CRtServer.GetRuntimeName");
            int hr = 0; RuntimeNames = Errors = null;
            try
            {
                CAddressSpace AddressSpace = MyAddressSpace;

                string Path = "";
                if (FullName == 0) //if the given Names are relative
                    Path = m_ActualPosition;

                string[] saNames = null;
                if (ElementNames.GetType().IsArray)
                    saNames = (String[])ElementNames;
                else
                {
                    saNames = new String[1];
                    saNames[0] = (String)ElementNames;
                }
                CElement[] Elements;
                uint ulFound = 0;
                int[] ErrArray;
                AddressSpace.GetElements(saNames, Path, out Elements, out ulFound, out ErrArray);

                string[] saRuntimeNames = new String[saNames.Length];

                for (int i = 0; i < saNames.Length; i++)
                {
                    if (Elements[i] != null)
                    {
                        saRuntimeNames[i] = Elements[i].ID;
                        Tracer.TraceInfo("elementName '{0}', rtName '{1}', error {2:X}", saNames[i], saRuntimeNames[i], ErrArray[i]);
                    }
                    else
                    {
                        Tracer.TraceInfo("elementName '{0}', rtName '???', error {1:X}", saNames[i], ErrArray[i]);
                        hr = 1;
                    }
                }
                if (ElementNames.GetType().IsArray)
                {
                    RuntimeNames = saRuntimeNames;
                    Errors = ErrArray;
                }
                else
                {
                    RuntimeNames = saRuntimeNames[0];
                    Errors = ErrArray[0];
                }
            }
            catch (Exception exc)
            {
                hr = Marshal.GetExceptionCode();
                Tracer.TraceError("CRtServer.GetRuntimeName Exception 0x{0:X} '{1}'", hr, exc.Message);
            }
            finally { Tracer.ToplevelCall_Out("CRtServer.GetRuntimeName", hr); }
            return hr;
        }

        /// <summary>
        /// requestID 0 allocates a new ID, creates and registers a group bound to clientCallback,
        /// and writes the ID back. Otherwise the existing group is returned, or null if the ID is
        /// unknown.
        /// </summary>
        private CRtGroup GetGroup(ref int requestID, IReadVarAsyncCallback2 clientCallback)
        {
            CRtGroup rtGroup = null;
            lock (this)
            {
                if (requestID == 0)
                {  // Add a new Subscription and return reference
                    requestID = NextGroupID();
                    rtGroup = new CRtGroup(this, clientCallback, requestID);
                    m_Groups[requestID] = rtGroup;
                }
                else
                {  // Return the existing Group
                    if (m_Groups.ContainsKey(requestID))
                        rtGroup = m_Groups[requestID];
                }
            }
            return rtGroup;
        }

        /// <summary>
        /// The group is disabled and removed from the map under the lock, so no later GetGroup can
        /// find it; the caller then removes its items from the server.
        /// </summary>
        private CRtGroup RemoveGroup(int requestID)
        {
            Tracer.TraceInfo("CRtServer.RemoveGroup requestID {0}", requestID);
            CRtGroup rtGroup = null;
            lock (this)
            {
                if (m_Groups.ContainsKey(requestID))
                {
                    rtGroup = m_Groups[requestID];
                    rtGroup.Disable();
                    m_Groups.Remove(requestID);
                }
                else
                    Tracer.TraceError("CRtServer.RemoveGroup requestID {0} not found", requestID);
            }
            return rtGroup;
        }

        /// <summary>
        /// Resolves each handle to its item under the lock. An unknown handle leaves a null entry
        /// and sets IVAR2_E_INVALIDITEM, and a known one resets its error to 0. arErrors must be at
        /// least as long as arServerHandles.
        /// </summary>
        private CItem[] GetItems(int[] arServerHandles, ref Int32[] arErrors)
        {
            CItem[] rtItems = new CItem[arServerHandles.Length];

            lock (this)
            {
                for (int i = 0; i < rtItems.Length; i++)
                {
                    if (m_Items.ContainsKey(arServerHandles[i]))
                    {
                        rtItems[i] = m_Items[arServerHandles[i]];
                        arErrors[i] = 0;
                        Tracer.TraceInfo("CRtServer.GetItems srvHandle {0}, item '{1}'",
                            arServerHandles[i], rtItems[i].RuntimeName);
                    }
                    else
                    {
                        arErrors[i] = -1073446910; // IVAR2_E_INVALIDITEM
                        Tracer.TraceInfo("CRtServer.GetItems srvHandle {0} IVAR2_E_INVALIDITEM",
                            arServerHandles[i]);
                    }
                }
            }
            return rtItems;
        }

        /// <summary>
        /// Takes the group and subgroup as plain objects and casts them. Changes are collected
        /// under the monitor of this and between BeginAccessItems and EndAccessItems. The client is
        /// notified only after both are released, and only when at least one client handle changed.
        /// </summary>
        public void CollectAndSendDataChanges(object oGroup, object oSubgroup)
        {
            COpcDaServer Server = MyServer;
            CRtGroup rtGroup = (CRtGroup) oGroup;
            CRtSubgroup rtSubgroup = (CRtSubgroup)oSubgroup;
            RtDataChanges rtData = new RtDataChanges();
            try
            {
                Monitor.Enter(this);
                Server.BeginAccessItems();
                rtGroup.CollectDataChanges(rtSubgroup, ref rtData);
            }
            finally
            {
                // EndAccessItems runs before the monitor is released, the reverse of acquisition
                // order, and it runs even when collecting throws.
                Server.EndAccessItems();
                Monitor.Exit(this);
                if (rtData.m_ClientHandles != null && rtData.m_ClientHandles.Length > 0)
                    rtGroup.SendDataChanges(rtData);
            }
        }

        #endregion
    }
}
