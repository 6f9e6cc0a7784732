/*
 * Four plain enumerations numbered from zero, so each first member, Undefined or
 * Ctx_Shadow_Disable, is the default value.
 */
namespace Obrotro.Ica
{
    public enum Protocol
    {
        Undefined,
        Console,
        Ica,
        Rdp
    }

    public enum Session_State
    {
        Undefined,
        Connected,
        Active,
        Disconnected
    }

    /// <summary>
    /// The four members after Ctx_Shadow_Disable, numbered one to four, cover each pairing of the
    /// input and notify options.
    /// </summary>
    public enum Enum_CTX_Shadow
    {
        Ctx_Shadow_Disable,
        Ctx_Shadow_EnableInputNotify,
        Ctx_Shadow_EnableInputNoNotify,
        Ctx_Shadow_EnableNoInputNotify,
        Ctx_Shadow_EnableNoInputNoNotify
    }

    public enum Ip_Address_Family
    {
        Undefined,
        Ipv4,
        Ipv6
    }
}
