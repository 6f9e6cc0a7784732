/*
 * Holds one queried class instance: a timestamp, class id, primary key and a list of id/value
 * properties whose values are untyped objects.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class ClassInstanceQueryResult
    {
        public DateTime T { get; set; }

        public int ClassId { get; set; }

        public List<ClassProperty> Properties { get; set; }

        public string PrimaryKey { get; set; }
    }

    public class ClassProperty
    {
        public int Id { get; set; }

        public object Val { get; set; }
    }
}
