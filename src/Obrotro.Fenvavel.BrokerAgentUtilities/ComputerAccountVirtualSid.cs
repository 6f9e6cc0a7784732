using System;

namespace Obrotro.Fenvavel.BrokerAgentUtilities
{
    /// <summary>The SID that stands for a machine that is in no domain, made from its instance id.</summary>
    public static class ComputerAccountVirtualSid
    {
        /// <summary>S-1-5-21- followed by the instance id's 16 bytes as four unsigned 32-bit sub-authorities.</summary>
        public static string ToSid(Guid instanceId)
        {
            byte[] b = instanceId.ToByteArray();
            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(b, 0), BitConverter.ToUInt32(b, 4), BitConverter.ToUInt32(b, 8), BitConverter.ToUInt32(b, 12));
        }
    }
}
