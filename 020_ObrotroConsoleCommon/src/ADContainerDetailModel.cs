/*
 * Adds a container's name, its container type, its bound DirectoryEntry and its fetched properties
 * to the base directory fields.
 */
using System;
using System.DirectoryServices;
namespace Obrotro.Console.Common
{
    public class ADContainerDetailModel : ADBaseModel
    {
        public String Name { get; set; }
        public ContainerType Type { get; set; }
        public DirectoryEntry DirectoryEntry { get; set; }
        public ContainerProperty PropertiesFetched { get; set; }
    }
}
