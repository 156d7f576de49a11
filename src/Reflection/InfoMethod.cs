/*
 * Holds reflected metadata for one method: its return type, ordered parameters, overload id and
 * MethodInfo, plus whether the return type is a Task and, if so, the awaited result type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace xcorebridge.Reflection
{
    public class InfoMethod
    {
        public InfoMethod()
        {
            Parameters = new List<InfoParameter>();
        }

        public string Name { get; set; }

        public int Oid { get; set; }

        public InfoType ReturnType { get; set; }

        public IList<InfoParameter> Parameters { get; private set; }

        public bool IsStatic { get; set; }

        public string OverloadId { get; set; }

        public bool IsAsync { get; set; }

        /// <summary>
        /// Set only when IsAsync is true: it is the T of a Task type with one generic argument, or
        /// void when the Task type has none.
        /// </summary>
        public InfoType AsyncReturnType { get; set; }

        public MethodInfo MethodInfo { get; set; }

        public override string ToString()
        {
            return $@"{ReturnType.ToShortString()} {Name}({string.Join(",", Parameters.Select(p => p.Type.ToShortString() + " " + p.Name))})";
        }
    }
}
