/*
 * Turns a System.Type into an InfoType graph by reflection. GetInfoType first checks a shared
 * table of basic types, which stay member-less, and then the caller's TypeLookup. Otherwise it
 * builds a new entry, registers it in the lookup, and fills in public constructors, properties,
 * methods and events. Every parameter, property, return and event type is resolved by calling
 * GetInfoType again, so one call walks the whole reachable type graph and reflects each loadable
 * name once per lookup. Members sharing a name share an Oid, and each member gets an overload id
 * from its parameter types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using xcorebridge.Extensions;

namespace xcorebridge.Reflection
{
    internal static class Reflectifier
    {
        /// <summary>
        /// Built lazily on first use by GetDefaultCircularMap and shared by every lookup.
        /// </summary>
        private static Dictionary<string, InfoType> _defaultMap;
        /// <summary>
        /// Returns the existing entry for the type's loadable name when there is one, so identical
        /// types resolve to the same instance within one lookup. A null type yields null.
        /// </summary>
        public static InfoType GetInfoType(Type type, TypeLookup lookup)
        {

            if (type == null) return null;

            var info = type.GetTypeInfo();
            var displayName = type.ToStringEx(true);
            var loadableName = type.ToLoadableString(true);

            // Basic types from the default table are returned here before the lookup is consulted,
            // so they never get member lists.
            InfoType infoType = GetTypeByName(loadableName, lookup);
            if (infoType != null) return infoType;
            
            infoType = new InfoType(
                info.Namespace,
                info.Name,
                displayName,
                loadableName
                );
            infoType.Type = type;
            infoType.TypeCode = Type.GetTypeCode(type);
            infoType.IsDelegate = type.GetTypeInfo().IsSubclassOf(typeof(Delegate));
            // String is excluded even though it implements IEnumerable. Arrays, lists and
            // dictionaries all count.
            infoType.IsArrayOrCollection = type != typeof(String) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type);

            // Registration must come before the members are reflected. A type whose members
            // mention itself, such as a property of its own type, then finds this partly built
            // entry instead of recursing without end.
            lookup.Add(infoType);

            // Constructors - non static
            var constructors = info.GetConstructors(BindingFlags.Instance | BindingFlags.Public).ToArray();
            // Every instance constructor has the name .ctor, so all of them form one group and get
            // Oid 0. Only their OverloadId tells them apart.
            PopulateConstructors(infoType, areStatic: false, constructors: constructors, lookup: lookup);

            // Properties
            var startingOid = 0;

            // Instance and static properties share one running Oid counter, passed by ref, so
            // static ones continue the numbering. For example, instance A and B get 0 and 1, then
            // static C gets 2.
            var properties = info.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            PopulateProperties(infoType, areStatic: false, properties: properties, lookup: lookup, startingOid: ref startingOid);

            properties = info.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            PopulateProperties(infoType, areStatic: true, properties: properties, lookup: lookup, startingOid: ref startingOid);

            // Methods
            startingOid = 0;

            // IsSpecialName drops compiler-generated members such as get_/set_ and add_/remove_
            // accessors and operator methods. Accessors are already covered by the property and
            // event lists.
            var methods = info.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                .Where( m => !m.IsSpecialName)
                .ToArray();
            // Methods restart numbering at 0, and static groups continue after the instance
            // groups. The instance list includes inherited public methods such as ToString.
            PopulateMethods(infoType, areStatic: false, methods: methods, lookup: lookup, startingOid: ref startingOid);

            methods = info.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                .Where( m => !m.IsSpecialName)
                .ToArray();
            PopulateMethods(infoType, areStatic: true, methods: methods, lookup: lookup, startingOid: ref startingOid);

            // Events
            startingOid = 0;

            // Events get their own numbering from 0, again shared between the instance and static
            // groups.
            var events = info.GetEvents(BindingFlags.Instance | BindingFlags.Public| BindingFlags.FlattenHierarchy);
            PopulateEvents(infoType, areStatic: false, events: events, lookup: lookup, startingOid: ref startingOid);

            events = info.GetEvents(BindingFlags.Static | BindingFlags.Public| BindingFlags.FlattenHierarchy);
            PopulateEvents(infoType, areStatic: true, events: events, lookup: lookup, startingOid: ref startingOid);


            return infoType;
        }

        /// <summary>
        /// Creates the table once and keeps it. Every entry is member-less, comes from
        /// InfoType.CreateNoChildren, and is keyed by its loadable name.
        /// </summary>
        private static IDictionary<String, InfoType> GetDefaultCircularMap()
        {
            if (_defaultMap == null)
            {
                _defaultMap = new Dictionary<string, InfoType>();
                InfoType.AddInfoType(_defaultMap, typeof(object));
                InfoType.AddInfoType(_defaultMap, typeof(Type));
                InfoType.AddInfoType(_defaultMap, typeof(Enum));
                InfoType.AddInfoType(_defaultMap, typeof(bool));
                InfoType.AddInfoType(_defaultMap, typeof(string));
                InfoType.AddInfoType(_defaultMap, typeof(short));
                InfoType.AddInfoType(_defaultMap, typeof(ushort));
                InfoType.AddInfoType(_defaultMap, typeof(int));
                InfoType.AddInfoType(_defaultMap, typeof(uint));
                InfoType.AddInfoType(_defaultMap, typeof(long));
                InfoType.AddInfoType(_defaultMap, typeof(ulong));
                InfoType.AddInfoType(_defaultMap, typeof(float));
                InfoType.AddInfoType(_defaultMap, typeof(double));
                InfoType.AddInfoType(_defaultMap, typeof(Guid));
                InfoType.AddInfoType(_defaultMap, typeof(void));
                InfoType.AddInfoType(_defaultMap, typeof(decimal));
                InfoType.AddInfoType(_defaultMap, typeof(Type));
            }
            return _defaultMap;
        }

        /// <summary>
        /// The default table wins over the lookup, so a lookup entry under a basic type's loadable
        /// name is never returned.
        /// </summary>
        private static InfoType GetTypeByName(string name, TypeLookup lookup)
        {
            InfoType infoType;
            if (GetDefaultCircularMap().TryGetValue(name, out infoType)) return infoType;
            infoType = lookup.Get(name);
            return infoType;
        }

        /// <summary>
        /// Sorts by name and then groups, so overloads sit together and take one Oid per group.
        /// Parameters get 0-based Oids in declaration order, and their types are resolved
        /// recursively.
        /// </summary>
        private static void PopulateConstructors(InfoType infoType, bool areStatic, IEnumerable<ConstructorInfo> constructors, TypeLookup lookup)
        {
            var groupedConstructors = constructors
                .OrderBy(t => t.Name)
                .GroupBy(t => t.Name, t => t);

            var constructorsOid = 0;
            foreach (var itemGroup in groupedConstructors)
            {
                foreach (var item in itemGroup)
                {
                    // reflect info parameters
                    var constructor = new InfoConstructor()
                    {
                        Name = item.Name,
                        IsStatic = areStatic,
                        ConstructorInfo = item,
                        Oid = constructorsOid
                    };

                    var parameters = item.GetParameters();
                    var param_oids = 0;

                    foreach (var parameter in parameters)
                    {
                        var infoParameter = new InfoParameter()
                        {
                            Name = parameter.Name,
                            Type = GetInfoType(parameter.ParameterType, lookup),
                            ParameterInfo = parameter,
                            Oid = param_oids
                        };

                        constructor.Parameters.Add(infoParameter);
                        param_oids++;
                    }

                    // Computed only after all parameters are added, because the id is built from
                    // their TypeCodes in order.
                    constructor.OverloadId = V8Converters.CreateOverloadId(constructor.Parameters);

                    infoType.Constructors.Add(constructor);
                }
                // Incremented once per name group, not once per constructor.
                constructorsOid++;
            }
        }

        /// <summary>
        /// startingOid is passed by ref, so the caller's next call continues from where this one
        /// stops.
        /// </summary>
        private static void PopulateProperties(InfoType infoType, bool areStatic, IEnumerable<PropertyInfo> properties, TypeLookup lookup, ref int startingOid)
        {

            var groupedProperties = properties
                .OrderBy(t => t.Name)
                .GroupBy(t => t.Name, t => t);

            foreach (var itemGroup in groupedProperties)
            {
                foreach (var item in itemGroup)
                {
                    // reflect info parameters
                    var property = new InfoProperty()
                    {
                        Name = item.Name,
                        PropertyType = GetInfoType(item.PropertyType, lookup),
                        CanRead = item.CanRead,
                        CanWrite = item.CanWrite,
                        IsStatic = areStatic,
                        PropertyInfo = item,
                        Oid = startingOid
                    };

                    // Only indexers have index parameters. For an ordinary property the list stays
                    // empty, so its OverloadId is an empty string.
                    var indexers = item.GetIndexParameters();
                    if (indexers.Length > 0)
                    {
                        var param_oids = 0;

                        foreach (var parameter in indexers)
                        {
                            var infoParameter = new InfoParameter()
                            {
                                Name = parameter.Name,
                                Type = GetInfoType(parameter.ParameterType, lookup),
                                ParameterInfo = parameter,
                                Oid = param_oids
                            };

                            property.Parameters.Add(infoParameter);
                            param_oids++;
                        }
                    }

                    property.OverloadId = V8Converters.CreateOverloadId(property.Parameters);

                    infoType.Properties.Add(property);
                }
                // For example, indexers Item(int) and Item(string) sit in one group and both get
                // the same Oid. The next name gets the following number.
                startingOid++;
            }
        }

        /// <summary>
        /// CreateInfoMethod builds each entry, and the group's shared Oid is set afterward. For
        /// example, Add(int), Add(string) and Clear get 0, 0 and 1.
        /// </summary>
        private static void PopulateMethods(InfoType infoType, bool areStatic, IEnumerable<MethodInfo> methods, TypeLookup lookup, ref int startingOid)
        {
            var groupedMethods = methods
                .OrderBy(t => t.Name)
                .GroupBy(t => t.Name, t => t);

            foreach (var itemGroup in groupedMethods)
            {
                foreach (var item in itemGroup)
                {
                    var method = CreateInfoMethod(item, areStatic, lookup);
                    method.Oid = startingOid;
                    infoType.Methods.Add(method);
                }
                startingOid++;
            }
        }

        /// <summary>
        /// Builds one method entry; PopulateMethods and the event Invoke signature both use it.
        /// Parameter Oids count from 0, and the method's Oid is left at its default 0 for the
        /// caller to set.
        /// </summary>
        private static InfoMethod CreateInfoMethod(MethodInfo method, bool isStatic, TypeLookup lookup)
        {
            // reflect info parameters
            var m = new InfoMethod()
            {
                Name = method.Name,
                ReturnType = GetInfoType(method.ReturnType, lookup),
                MethodInfo = method,
                IsStatic = isStatic
            };

            var parameters = method.GetParameters();
            var param_oids = 0;

            foreach (var parameter in parameters)
            {
                var infoParameter = new InfoParameter()
                {
                    Name = parameter.Name,
                    Type = GetInfoType(parameter.ParameterType, lookup),
                    ParameterInfo = parameter,
                    Oid = param_oids
                };

                m.Parameters.Add(infoParameter);
                param_oids++;
            }

            // Any return type assignable to Task counts as async, including Task<T>, since it
            // derives from Task.
            m.IsAsync = typeof(System.Threading.Tasks.Task).IsAssignableFrom(method.ReturnType);
            m.AsyncReturnType = null;
            if (m.IsAsync)
            {
                // GenericTypeArguments reads the return type's own type arguments. Task<int>
                // yields [int], so AsyncReturnType is int. A plain Task yields none, which gives
                // void. Any other count leaves it null.
                var generics = method.ReturnType.GenericTypeArguments;

                if (generics.Length == 1)
                {
                    m.AsyncReturnType = GetInfoType(generics.Single(), lookup);
                }
                else if (generics.Length == 0)
                {
                    m.AsyncReturnType = GetInfoType(typeof(void), lookup);
                }
            }            
            m.OverloadId = V8Converters.CreateOverloadId(m.Parameters);
            return m;
        }

        /// <summary>
        /// Each event's handler delegate type supplies the invoke signature. For example, an
        /// EventHandler&lt;T&gt; event gets Invoke(object sender, T e) with a void return.
        /// </summary>
        private static void PopulateEvents(InfoType infoType, bool areStatic, IEnumerable<EventInfo> events, TypeLookup lookup, ref int startingOid)
        {
            var groupedEvents = events
                .OrderBy(t => t.Name)
                .GroupBy(t => t.Name, t => t);

            foreach (var itemGroup in groupedEvents)
            {
                foreach (var item in itemGroup)
                {
                    var infoEvent = new InfoEvent
                    {
                        Name = item.Name,
                        IsStatic = areStatic,
                        EventType = GetInfoType(item.EventHandlerType, lookup),
                        Oid = startingOid,
                        EventInfo = item
                    };

                    // GetMethod("Invoke") finds the delegate's Invoke by name. The resulting
                    // InvokeMethod carries the event's static flag, not the delegate's.
                    var invokeMethod = item.EventHandlerType.GetMethod("Invoke");
                    infoEvent.InvokeMethod = CreateInfoMethod(invokeMethod, areStatic, lookup);
                    infoType.Events.Add(infoEvent);
                }
                startingOid++;
            }
        }

    }
}
