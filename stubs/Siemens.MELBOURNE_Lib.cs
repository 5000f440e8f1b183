// Stand-in for Siemens' COM interop library MELBOURNE_Lib (the WinCC runtime's INSInfo2 / IVar2
// interfaces), which no registry serves. Written from its callers in this project: CRtServer,
// CNSEntries2, CRtGroup and CItem; it holds only the members they implement or call.
using System;
using System.Collections;

namespace Siemens.MELBOURNE_Lib
{
    public enum tagNS2_MoveDirection
    {
        NS2_M_POSITION = 0,
        NS2_M_DOWN = 1,
        NS2_M_UP = 2
    }

    [Flags]
    public enum NS2_BrowseModeConstants
    {
        OPC_NS_BRANCHS = 0x01,
        OPC_NS_LEAFS = 0x02,
        OPC_NS_BRANCHS_AND_LEAFS = OPC_NS_BRANCHS | OPC_NS_LEAFS,
        OPC_NS_RELATIVE = 0x04,
        OPC_NS_SORTCRIT_NAME = 0x08,
        OPC_NS_SORTCRIT_DISPLAY_NAME = 0x10,
        OPC_NS_DESCENDING_ORDER = 0x20
    }

    // access rights of a variable
    public enum __MIDL___MIDL_itf_MelbReg_0216_0002
    {
        INS_ACCESSRIGHTS_NOTHING = 0,
        INS_ACCESSRIGHTS_READABLE = 1,
        INS_ACCESSRIGHTS_WRITEABLE = 2,
        INS_ACCESSRIGHTS_READWRITEABLE = 3,
        AR_IREAD = 4
    }

    // the host's callback for cyclic reads
    public interface IReadVarAsyncCallback2
    {
        void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities,
            object ServerInfos, object Errors);
    }

    public interface IWriteVarAsyncCallback2
    {
    }

    public interface IRegisterCallback2
    {
    }

    // the entries of a namespace position
    public interface INSEntries2
    {
        object AttributeIDs { get; set; }
        int Count { get; }
        object GetEnum();
        IEnumerator GetEnumerator();
        object this[int Index] { get; }
    }

    // browse the namespace
    public interface INSInfo2
    {
        int ChangePosition(string ElementName, object ID, tagNS2_MoveDirection Direction);
        int GetDescription(string ElementName, object ID, int FullName, object AttributeIDs,
            out object Attributes, out object Errors);
        int GetElementName(object RuntimeNames, out object ElementNames, out object IDs, out object Errors);
        INSEntries2 GetNSEntries(string Filter, NS2_BrowseModeConstants Ordering, object SpecType, int AttributeID);
        int GetPosition(string ElementName, object ID, out string FullPath);
        int GetRuntimeName(object ElementNames, object IDs, int FullName, out object RuntimeNames, out object Errors);
        int LookupVar(object ElementNames, object IDs, int FullName, out object ServerNames,
            out object AbsoluteAddresses, out object Errors);
        int QueryAttributeIDs(string ElementName, object ID, int FullName,
            out object AttributeIDs, out object VarTypes, out object Descriptions);
        int RegisterForRequest(string Prefix, IRegisterCallback2 pCB, object pDisp, out int Cookie);
        int UnregisterForRequest(int Cookie);
    }

    // look up, read, write and cyclically read variables
    public interface IVar2
    {
        int CalculateRequestRates(object RequestedUpdateRates, out object RevisedUpdateRates);
        int Cancel(int ReqID);
        int LookupVariables(ref object ServerHandles, ref object RuntimeNames, out object VarTypes,
            out object AccessRights, out object Errors);
        int ReadVar(object Names, object ServerHandles, short CacheDevice, out object Values, out object Errors,
            out object Qualities, out object ServerInfos, out object TimeStamps);
        int ReadVarAsync(object Names, object ServerHandles, object ClientHandles, short CacheDevice,
            IReadVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors);
        int ReadVarCyclic(object Names, object ServerHandles, object ClientHandles, IReadVarAsyncCallback2 clientCallback,
            object Disp, object Deadbands, object RequestedUpdateRates, out object RevisedUpdateRates,
            ref int ReqID, out object Errors, object CriticalValues);
        int Remove(object ServerHandles, out object Errors);
        int RemoveCyclicVariables(int ReqID, object Names, object ServerHandles, object ClientHandles, out object Errors);
        int Resume(int ReqID);
        int Suspend(int ReqID);
        int WriteVar(object Names, object ServerHandles, object Values, out object Errors);
        int WriteVarAsync(object Names, object ServerHandles, object ClientHandles, object Values,
            IWriteVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors);
    }
}
