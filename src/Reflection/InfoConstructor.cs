/*
 * Holds reflected metadata for one public constructor: its parameters, the ConstructorInfo it came
 * from, and an overload id. ToString renders a signature such as Name(type a,type b) from each
 * parameter's short type string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace xcorebridge.Reflection
{
    public class InfoConstructor
    {
        public InfoConstructor()
        {
            Parameters = new List<InfoParameter>();
        }

        public string Name { get; set; }

        public int Oid { get; set; }

        public bool IsStatic { get; set; }

        public string OverloadId { get; set; }

        public IList<InfoParameter> Parameters { get; private set; }

        public ConstructorInfo ConstructorInfo { get; set; }

        public override string ToString()
        {
            return $@"{Name}({string.Join(",", Parameters.Select(p =>  p.Type.ToShortString() + " " + p.Name))})";
        }
    }
}
