/*
 * Describes a CLR type for the bridge: its names, TypeCode, delegate and collection flags, the
 * System.Type itself, and lists of constructors, properties, methods and events. Instances start
 * with empty member lists. CreateNoChildren fills only the naming and type fields, while
 * Reflectifier fills the member lists. AddInfoType stores such a bare entry in a map under its
 * loadable name, the same key that lookups use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using xcorebridge.Extensions;
using System.Runtime.CompilerServices;

namespace xcorebridge.Reflection
{
    public class InfoType
    {
        public InfoType()
        {
            this.Constructors = new List<InfoConstructor>();
            this.Properties = new List<InfoProperty>();
            this.Methods = new List<InfoMethod>();
            this.Events = new List<InfoEvent>();
        }

        public InfoType(string @namespace, string name, string displayName, string loadableName) : this()
        {            
            Namespace = @namespace;
            Name = name;
            DisplayName = displayName;
            LoadableName = loadableName;
        }


        /// <summary>
        /// Builds a member-less description. LoadableName and DisplayName come from the extension
        /// methods with their flag set to true, so the key matches the names Reflectifier computes
        /// for fully reflected types.
        /// </summary>
        public static InfoType CreateNoChildren(Type type)
        {
            return new InfoType
            {
                Name = type.Name,
                Namespace = type.Namespace,
                DisplayName = type.ToStringEx(true),
                LoadableName = type.ToLoadableString(true),
                Type = type,
                TypeCode = Type.GetTypeCode(type)
            };
        }

        public static void AddInfoType(IDictionary<String, InfoType> map, Type type)
        {
            var val = CreateNoChildren(type);
            // Indexing rather than Add replaces any entry already stored under the same key
            // instead of throwing.
            map[type.ToLoadableString(true)] = val;
        }


        public string Namespace { get; set; }

        public string Name { get; set; }

        public string LoadableName { get; set; }

        public string DisplayName { get; set; }

        public TypeCode TypeCode { get; set; }

        public IList<InfoConstructor> Constructors { get; private set; }

        public IList<InfoProperty> Properties { get; private set; }

        public IList<InfoMethod> Methods { get; private set; }

        public IList<InfoEvent> Events { get; private set; }

        public bool IsDelegate { get; set; }

        public bool IsArrayOrCollection { get; set; }

        public Type Type { get; set; }

        /// <summary>
        /// Lists the short name, then each constructor, property and method on its own line,
        /// indented four spaces.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine(ToShortString());
            sb.AppendLine(string.Join("\r\n", Constructors.Select(p => "    " + p.ToString())));
            sb.AppendLine(string.Join("\r\n", Properties.Select(p => "    " + p.ToString())));
            sb.Append(string.Join("\r\n", Methods.Select(p => "    " + p.ToString())));            
            return sb.ToString();
        }

        public string ToShortString()
        {
            return $@"{DisplayName}";
        }
    }
}
