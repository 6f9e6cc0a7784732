/*
 * Holds a subnet's name and GUID, both as strings.
 */
using System;

namespace Obrotro.Console.Common
{
    public class ADSubnetModel : MarshalByRefObject
    {
        public string Name { get; set; }
        public string Guid { get; set; }
    }
}
