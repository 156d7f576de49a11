/*
 * Describes one method parameter or indexer argument: its name, reflected type, position-based Oid
 * and source ParameterInfo.
 */
using System;
using System.Reflection;

namespace xcorebridge.Reflection
{
    public class InfoParameter
    {
        public string Name { get; set; }

        public InfoType Type { get; set; }

        public int Oid { get; set; }

        public ParameterInfo ParameterInfo { get; set; }

        public override string ToString()
        {
            return $"{Type.ToShortString()} {Name}";
        }
    }
}
