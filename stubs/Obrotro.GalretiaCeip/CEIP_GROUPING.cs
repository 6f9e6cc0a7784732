// Stand-in for the CEIP telemetry provider's grouping values (only the one its callers name).
namespace Obrotro.GalretiaCeip
{
    public enum CEIP_GROUPING
    {
        CEIP_GROUP_BY_CLIENT_TYPE
    }
}
