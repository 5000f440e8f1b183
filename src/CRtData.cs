/*
 * Bundles one batch of changed items with arrays of values, client handles, qualities, timestamps
 * and error codes, an update rate and a client callback; copies of this struct share the same
 * dictionary and arrays.
 */
namespace Rt2XmlCmnSvr {
  using Opc.Da;
  using Rt2XmlCmnSvr.OpcAddressSpace;
  using Rt2XmlCmnSvr.Utilities;
  using Siemens.MELBOURNE_Lib;
  using Siemens.SOPCCONFIGSRV_Lib;
  using System;
  using System.Collections.Generic;

  internal struct RtDataChanges {
    public uint                       m_UpdateRate;
    public Dictionary<CRtItem, CRtItem> m_ChangedItems;
    public object[]                   m_Values;
    public int[]                      m_ClientHandles;
    public short[]                    m_Qualities;
    public DateTime[]                 m_Timestamps;
    public long[]                     m_Errors;
    public IReadVarAsyncCallback2       m_ClientCallback;
  }
}
