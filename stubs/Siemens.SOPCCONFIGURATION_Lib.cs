// Stand-in for Siemens' COM interop library SOPCCONFIGURATION_Lib: the interfaces that
// ConfigServerClass (src/Siemens/SOPCCONFIGSRV_Lib) names. Nothing is called through them; the COM
// class itself can't be created on this platform, so CSettings keeps its defaults.
namespace Siemens.SOPCCONFIGURATION_Lib
{
    public interface IOPCConfiguration
    {
    }

    public interface ConfigServer
    {
    }

    public interface _IConfigParamEvents_Event
    {
    }

    public interface IOPCShutdownSettings
    {
    }

    public interface IOPCTraceSettings
    {
    }
}
