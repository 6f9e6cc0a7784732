/*
 * Forms one node of a directory tree, linked upward through Parent and downward through Children,
 * with flags about holding computers and a free Tag.
 */
using System.Collections.Generic;

namespace Obrotro.Console.Common
{
    public sealed class ADDirectoryEntryModel
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Forest { get; set; }
        public object Tag { get; set; }
        public bool CanContainComputer { get; set; }
        public bool CanIndirectlyContainComputer { get; set; }
        public ADDirectoryEntryModel Parent { get; set; }
        public IEnumerable<ADDirectoryEntryModel> Children { get; set; }
        /// <summary>
        /// Returns Name, which is null when it is unset.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
