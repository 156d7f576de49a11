/*
 * Holds reflected metadata for one property or indexer, with its readability, writability and
 * static flags. Index parameters go in Parameters, which stays empty for ordinary properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace xcorebridge.Reflection
{
    public class InfoProperty
    {
        public InfoProperty()
        {
            Parameters = new List<InfoParameter>();
        }

        public string Name { get; set; }

        public int Oid { get; set; }

        public InfoType PropertyType { get; set; }

        public bool CanRead { get; set; }

        public bool CanWrite { get; set; }

        public bool IsStatic { get; set; }

        public string OverloadId { get; set; }

        public IList<InfoParameter> Parameters { get; private set; }

        public PropertyInfo PropertyInfo { get; set; }

        public override string ToString()
        {
            var get = CanRead ? "get;" : "";
            var set = CanWrite ? "set;" : "";

            // A plain property omits the parentheses. For example, a read-only one renders as "T
            // Name{ get;  }", where the empty set slot leaves two spaces. An indexer adds "(type
            // name,...)" after the name.
            if (Parameters.Count == 0)
            {
                return $@"{PropertyType.ToShortString()} {Name}{{ {get} {set} }}";
            }

            return $@"{PropertyType.ToShortString()} {Name}({string.Join(",", Parameters.Select(p => p.Type.ToShortString() + " " + p.Name))}){{ {get} {set} }}";
        }
    }
}
