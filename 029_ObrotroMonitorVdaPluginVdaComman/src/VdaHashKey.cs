/*
 * Carries a hash key for one machine, tagged as covering hotfixes or products. HashKeyType is
 * nullable, so a key can be sent with no type.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public enum HashType
    {
        Hotfix = 1,
        Product = 2
    }
    public class VdaHashKey : VdaEventPayload
    {
        public String HashKey
        {
            get;
            set;
        }

        public Nullable<HashType> HashKeyType
        {
            get;
            set;
        }

        public String MachineDnsName
        {
            get;
            set;
        }
    }
}
