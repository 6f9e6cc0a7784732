/*
 * Kinds of entry passed to DebugLogger.instance.Emit.
 */
namespace Obrotro.HdxWebProxy
{
    public enum CdfMsgType
    {
        ENTRY,
        EXIT,
        MESSAGE,
        ERROR
    }
}
