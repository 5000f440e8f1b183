/*
 * Binds a creatable COM configuration object to .NET, along with the event interface it raises and
 * a sink that turns those events into delegate calls. Callers choose a server, read parameters,
 * write them between modification calls, and get or set shutdown and trace settings, all through
 * calls that pass straight to the COM object. When that object raises an event, the sink's
 * matching method runs the assigned delegate, or does nothing if none is set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Siemens.SOPCCONFIGURATION_Lib;
namespace Siemens.SOPCCONFIGSRV_Lib
{
    /// <summary>
    /// Hidden from type library browsers, and with no generated class interface, so COM reaches the
    /// sink only through _IConfigParamEvents.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden),
    ClassInterface(ClassInterfaceType.None)]
    public sealed class _IConfigParamEvents_SinkHelper : _IConfigParamEvents
    {
        /// <summary>
        /// Stays null until a handler is assigned; OnTraceSettingsChange checks it, so events with
        /// no handler are dropped.
        /// </summary>
        public _IConfigParamEvents_OnTraceSettingsChangeEventHandler m_OnTraceSettingsChangeDelegate = null;

        public _IConfigParamEvents_OnShutdownSettingsChangeEventHandler m_OnShutdownSettingsChangeDelegate = null;

        /// <summary>
        /// Starts at 0; nothing in this class reads or changes it afterward.
        /// </summary>
        public int m_dwCookie = 0;

        /// <summary>
        /// Internal, so only code in this assembly can create a sink.
        /// </summary>
        internal _IConfigParamEvents_SinkHelper()
        {
        }

        public void OnTraceSettingsChange(int bTraceEnable, uint dwTraceLevel, int bFastTrace, int bSeparateFilePerClient, int bLowTimeResolution, uint dwTraceMaxBackFiles, uint dwMaxEntries)
        {
            if (this.m_OnTraceSettingsChangeDelegate != null)
            {
                this.m_OnTraceSettingsChangeDelegate(bTraceEnable, dwTraceLevel, bFastTrace, bSeparateFilePerClient, bLowTimeResolution, dwTraceMaxBackFiles, dwMaxEntries);
            }
        }

        /// <summary>
        /// Reason arrives already marshalled from a BSTR to a .NET string and is handed to the
        /// delegate unchanged.
        /// </summary>
        public void OnShutdownSettingsChange(int bForceShutdown, string Reason, uint dwDelay)
        {
            if (this.m_OnShutdownSettingsChangeDelegate != null)
            {
                this.m_OnShutdownSettingsChangeDelegate(bForceShutdown, Reason, dwDelay);
            }
        }
    }

    /// <summary>
    /// ComImport with this Guid makes constructing the class create the COM object with that CLSID.
    /// ComSourceInterfaces names the event interface in a list that ends with a double null.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate),
    Guid("E5ED4FEA-5456-4791-B6D5-806D8E4E4AA3"),
    ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("Siemens.SOPCCONFIGSRV_Lib._IConfigParamEvents\0\0")]
    public class ConfigServerClass : IOPCConfiguration, ConfigServer, _IConfigParamEvents_Event, IOPCShutdownSettings, IOPCTraceSettings
    {
        /// <summary>
        /// InternalCall with Runtime code type means there is no managed body, so each call is sent
        /// to the COM object. The DispId values are the dispatch identifiers the object expects.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetServer([MarshalAs(UnmanagedType.BStr), In] string ServerID);

        /// <summary>
        /// Returns a VARIANT converted to object, so the caller must cast it to the type the
        /// parameter really holds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern object ReadParam([MarshalAs(UnmanagedType.BStr), In] string Section, [MarshalAs(UnmanagedType.BStr)] string ParameterName);

        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void BeginModification();

        [DispId(4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void WriteParam([MarshalAs(UnmanagedType.BStr), In] string Section, [MarshalAs(UnmanagedType.BStr)] string ParameterName, [MarshalAs(UnmanagedType.Struct)] object vParameterValue);

        [DispId(5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void EndModification();

        [DispId(6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void AbortModification();

        /// <summary>
        /// Flag arguments here and in the trace methods are plain ints used as COM BOOL values, so
        /// any nonzero value reads as true.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Set([In] int bForceShutdown, [MarshalAs(UnmanagedType.BStr), In] string bstrReason, [In] uint dwDelay);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Get(out int pbForceShutdown, [MarshalAs(UnmanagedType.BStr)] out string pbstrReason, out uint pdwDelay);

        /// <summary>
        /// Both arguments are optional object variants, so a caller can change the enable state or
        /// the trace level alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetState([Optional, MarshalAs(UnmanagedType.Struct), In] object vEnable, [Optional, MarshalAs(UnmanagedType.Struct), In] object vTraceLevel);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetState(out int pbEnable, out uint pdwTraceLevel);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetFile([MarshalAs(UnmanagedType.BStr), In] string bstrTraceFile, [In] int bTraceAppend);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetFile([MarshalAs(UnmanagedType.BStr)] out string pbstrTraceFile, out int pbTraceAppend);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetProps([In] int bFastTrace, [In] int bSeparateFilePerClient, [In] int bLowTimeResolution, [In] uint dwMaxEntries, [In] uint dwMaxBackupFiles);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void GetProps(out int pbFastTrace, out int pbSeparateFilePerClient, out int pbLowTimeResolution, out uint pdwMaxEntries, out uint pdwMaxBackupFiles);
    }

    /// <summary>
    /// An IUnknown-based interface binds by vtable slot, so the method order here must match the
    /// COM declaration; reordering these methods would call the wrong slot.
    /// </summary>
    [Guid("EE1F1903-628E-4860-82EC-CC18EA0EEA14"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _IConfigParamEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void OnTraceSettingsChange([In] int bTraceEnable, [In] uint dwTraceLevel, [In] int bFastTrace, [In] int bSeparateFilePerClient, [In] int bLowTimeResolution, [In] uint dwTraceMaxBackFiles, [In] uint dwMaxEntries);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void OnShutdownSettingsChange([In] int bForceShutdown, [MarshalAs(UnmanagedType.BStr), In] string Reason, [In] uint dwDelay);
    }

    /// <summary>
    /// Kept out of COM's view; these delegate types exist only for the sink's handler fields.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IConfigParamEvents_OnShutdownSettingsChangeEventHandler([In] int bForceShutdown, [MarshalAs(UnmanagedType.BStr), In] string Reason, [In] uint dwDelay);

    [ComVisible(false)]
    public delegate void _IConfigParamEvents_OnTraceSettingsChangeEventHandler([In] int bTraceEnable, [In] uint dwTraceLevel, [In] int bFastTrace, [In] int bSeparateFilePerClient, [In] int bLowTimeResolution, [In] uint dwTraceMaxBackFiles, [In] uint dwMaxEntries);
}
