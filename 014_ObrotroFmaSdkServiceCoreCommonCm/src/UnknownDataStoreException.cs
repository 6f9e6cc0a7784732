/*
 * Derives from InvalidOperationException so handlers for that type also catch it; carries no
 * message.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using System;

    public class UnknownDataStoreException : InvalidOperationException
    {
        public UnknownDataStoreException()
        {
        }
    }
}
