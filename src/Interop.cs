using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace xcorebridge
{
    /// <summary>
    /// Encapsulates the low-level Interop (platform invoke) methods. This is
    /// the only place that should have raw low level marshaling code.
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// Represents the alignment size in bytes to be used for most calculations
        /// on allocations here.
        /// </summary>
        public static readonly Int32 Alignment;

#region Constructor and Marshaling Info

        /// <summary>
        /// Priming the marshaling with any critical data such as Alignment size.
        /// </summary>
        static Interop()
        {
            // Every field and slot in the native layouts is assumed to take 8 bytes, which matches
            // 64-bit pointers.
            Alignment = 8;
        }

#endregion

#region Read Methods

        /// <summary>
        /// Reads `boolean` value from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The pointer.</param>
        /// <returns>A managed value of `boolean` type.</returns>
        public static bool ReadBool(IntPtr ptr)
        {
            // Any non-zero byte counts as true.
            return Marshal.ReadByte(ptr) != 0;
        }

        /// <summary>
        /// Reads `integer` value from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The pointer.</param>
        /// <returns>A managed value of `integer` type.</returns>
        public static Int32 ReadInt32(IntPtr ptr)
        {
            return Marshal.ReadInt32(ptr);
        }

        /// <summary>
        /// Reads `unsigned integer` value from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr"> The ptr. </param>
        /// <returns> A managed value of `unsigned integer` type.</returns>
        public static UInt32 ReadUInt32(IntPtr ptr)
        {
            // Bits are reinterpreted without an overflow check, e.g. -1 reads as 4294967295.
            return unchecked((UInt32)Marshal.ReadInt32(ptr));
        }

        /// <summary>
        /// Reads `double` value from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The pointer.</param>
        /// <returns>A managed value of `double` type.</returns>
        public static double ReadNumber(IntPtr ptr)
        {
            // Copies 8 raw bytes; the address does not need to be aligned.
            double[] val = new double[1];
            Marshal.Copy(ptr, val, 0, 1);
            return val[0];
        }

        /// <summary>
        /// Reads `string` value from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The pointer.</param>
        /// <returns>A managed value of `string` type.</returns>
        public static string ReadString(IntPtr ptr)
        {
            // The string header is a 64-bit character count followed by a pointer to the UTF-16
            // characters, occupying two slots.
            var length = Marshal.ReadInt64(ptr);
            // The length is in UTF-16 code units, not bytes, and is truncated to Int32.
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, Alignment), (Int32)length);
        }

        /// <summary>
        /// Reads raw bytes as UTF16 string
        /// </summary>
        /// <param name="size">The size in characters of the string</param>
        /// <param name="ptr">The actual pointer to read</param>
        /// <returns>A managed value of `string` type</returns>
        public static string ReadRawStringW(Int32 size, IntPtr ptr)
        {
            return Marshal.PtrToStringUni(ptr, size);
        }

        /// <summary>
        /// Reads raw bytes as a null-terminated UTF16 string
        /// </summary>
        /// <param name="ptr">The actual pointer to read</param>
        /// <returns>A managed value of `string` type</returns>
        public static string ReadStringPlain(IntPtr ptr)
        {
            return Marshal.PtrToStringUni(ptr);
        }

        /// <summary>
        /// Reads raw bytes as ASCII/UTF8 (default .NET chooses based on platform) string
        /// </summary>
        /// <param name="ptr">The actual pointer to read</param>
        /// <returns>A managed value of `string` type</returns>
        public static string ReadStringPlainAnsi(IntPtr ptr)
        {
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Reads the worker-specific dispatch information from the the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The address of the structure within the unmanaged memory space</param>
        /// <returns>A managed structure that is the mapping of the unmanaged memory structure</returns>
        public static DispatchData ReadDispatchData(IntPtr ptr)
        {
            DispatchData data = new DispatchData();
            // Layout: two kind slots, three two-slot strings, then six single slots, for 14 slots
            // or 112 bytes.
            data.Input = (ValueKind)(int)Marshal.ReadInt64(ptr);
            ptr += Alignment;
            data.Output = (ValueKind)(int)Marshal.ReadInt64(ptr);
            ptr += Alignment;

            data.AssemblyName = ReadString(ptr);
            ptr += Alignment * 2;
            data.FullTypeName = ReadString(ptr);
            ptr += Alignment * 2;
            data.MethodName = ReadString(ptr);
            ptr += Alignment * 2;

            data.PromiseCookie = Marshal.ReadIntPtr(ptr);
            ptr += Alignment;
            data.PtrCallback = Marshal.ReadIntPtr(ptr);
            ptr += Alignment;
            // Only the exact value 1 counts as true; any other non-zero value is read as false.
            data.IsManualFree = (Marshal.ReadInt64(ptr) == 1);
            ptr += Alignment;
            data.UserData1 = Marshal.ReadIntPtr(ptr);
            ptr += Alignment;
            data.UserData2 = Marshal.ReadIntPtr(ptr);
            ptr += Alignment;
            data.Reserved = Marshal.ReadInt64(ptr);
            ptr += Alignment;
            return data;
        }


        /// <summary>
        /// Reads a map from the unmanaged memory space.
        /// </summary>
        /// <param name="ptr">The address of the memory structure in the unmanaged memory space</param>
        public static IEnumerable<KeyValuePair<string, object>> ReadMapAsObject(IntPtr ptr)
        {
            // The map header is a 64-bit count followed by a pointer to contiguous entries.
            var length = (int)Marshal.ReadInt64(ptr);
            var kvpPtr = Marshal.ReadIntPtr(ptr, Alignment);
            return ReadKvpAsObject(length, kvpPtr);
        }

        public static object[] ReadMapAsArray(IntPtr ptr)
        {
            var length = (int)Marshal.ReadInt64(ptr);
            var kvpPtr = Marshal.ReadIntPtr(ptr, Alignment);
            return ReadKvpAsArray(length, kvpPtr);
        }

        /// <summary>
        /// Recursive method to read a specific pointer that is an array of KVPs.
        /// </summary>
        /// <param name="count">The number of items in the sequence</param>
        /// <param name="ptr">The actual memory at the beginning of the sequence</param>
        /// <returns>A managed representation of the unmanaged memory, an Enumerable KVP  where Value could contain other IEnumerable<KVP>s</returns>
        public static IEnumerable<KeyValuePair<string, object>> ReadKvpAsObject(Int32 count, IntPtr ptr)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            for (Int32 i = 0; i < count; i++)
            {
                // read the key
                var key = ReadString(ptr); ptr += Alignment * 2;
                // read the value type
                var valueType = (ValueKind)Marshal.ReadInt32(ptr); ptr += Alignment;

                switch (valueType)
                {
                    case ValueKind.BoolKind:
                        // A repeated key overwrites its earlier value, so the map can end up with
                        // fewer entries than count.
                        map[key] = ReadBool(ptr);
                        break;
                    case ValueKind.Integer32Kind:
                        map[key] = ReadInt32(ptr);
                        break;
                    case ValueKind.Uinteger32Kind:
                        map[key] = ReadUInt32(ptr);
                        break;
                    case ValueKind.NumberKind:
                        map[key] = ReadNumber(ptr);
                        break;
                    case ValueKind.StringKind:
                        map[key] = ReadString(ptr);
                        break;
                    case ValueKind.ArrayKind:
                        // Nested containers are read inline from the value slot, which holds a
                        // count there, with the trailing slot holding the entry pointer.
                        map[key] = ReadMapAsArray(ptr);
                        break;
                    case ValueKind.ObjectKind:
                        map[key] = ReadMapAsObject(ptr);
                        break;
                    default:
                        // An unknown kind aborts the whole read, including any enclosing maps.
                        throw new NotSupportedException($"The kind {valueType} is not yet supported");
                }
                // value
                ptr += Alignment;
                // the value's second slot
                ptr += Alignment;
            }
            // The result is a Dictionary, so nested values can later be cast to ICollection and
            // written back out as maps.
            return map;
        }

        /// <summary>
        /// Recursive method to read a specific pointer that is an array of KVPs.
        /// </summary>
        /// <param name="count">The number of items in the sequence</param>
        /// <param name="ptr">The actual memory at the beginning of the sequence</param>
        /// <returns>A managed representation of the unmanaged memory, an Enumerable KVP  where Value could contain other IEnumerable<KVP>s</returns>
        public static object[] ReadKvpAsArray(Int32 count, IntPtr ptr)
        {
            object[] map = new object[count];
            for (Int32 i = 0; i < count; i++)
            {
                // skip the key (null plus length of 0)
                ptr += Alignment * 2;
                // read the value type
                var valueType = (ValueKind)Marshal.ReadInt32(ptr); ptr += Alignment;
                switch (valueType)
                {
                    case ValueKind.BoolKind:
                        map[i] = ReadBool(ptr);
                        break;
                    case ValueKind.Integer32Kind:
                        map[i] = ReadInt32(ptr);
                        break;
                    case ValueKind.Uinteger32Kind:
                        map[i] = ReadUInt32(ptr);
                        break;
                    case ValueKind.NumberKind:
                        map[i] = ReadNumber(ptr);
                        break;
                    case ValueKind.StringKind:
                        map[i] = ReadString(ptr);
                        break;
                    case ValueKind.ArrayKind:
                        map[i] = ReadMapAsArray(ptr);
                        break;
                    case ValueKind.ObjectKind:
                        map[i] = ReadMapAsObject(ptr);
                        break;
                    default:
                        throw new NotSupportedException($"The kind {valueType} is not yet supported");
                }
                // value
                ptr += Alignment;
                // skip the value's second slot
                ptr += Alignment;
            }
            return map;
        }

#endregion

#region Write Methods

        public static IntPtr WriteMap(ICollection<KeyValuePair<string, object>> map, List<IntPtr> allocations)
        {
            var sizeOfMapItem = Alignment;
            // One count slot plus one pointer slot per entry, e.g. 3 entries take 32 bytes.
            var sizeOfMap = sizeOfMapItem + map.Count * Alignment;

            IntPtr ptr = Marshal.AllocHGlobal(sizeOfMap);
            // Each block is recorded so the result table can free it; the list owns everything
            // written here.
            allocations.Add(ptr);
            WriteMapInPlace(ptr, map, allocations);
            return ptr;
        }

        public static IntPtr WriteMap(object[] map, List<IntPtr> allocations)
        {
            var sizeOfMapItem = Alignment;
            var sizeOfMap = sizeOfMapItem + map.Length * Alignment;

            IntPtr ptr = Marshal.AllocHGlobal(sizeOfMap);
            allocations.Add(ptr);
            WriteMapInPlace(ptr, map, allocations);
            return ptr;
        }

        public static void WriteMapInPlace(IntPtr ptr, ICollection<KeyValuePair<string, object>> map, List<IntPtr> allocations)
        {
            // Writes a pointer-per-entry list, unlike the inline contiguous entries that
            // ReadKvpAsObject expects.
            Marshal.WriteInt64(ptr, map.Count);
            ptr += Alignment;

            foreach (var kvp in map)
            {
                IntPtr kvpAlloc = WriteKvp(kvp, allocations);
                Marshal.WriteIntPtr(ptr, kvpAlloc);
                ptr += Alignment;
            }
        }

        public static void WriteMapInPlace(IntPtr ptr, object[] map, List<IntPtr> allocations)
        {
            Marshal.WriteInt64(ptr, map.Length);
            ptr += Alignment;

            int i = 0;
            foreach (var item in map)
            {
                IntPtr kvpAlloc = WriteKvp(i, item, allocations);
                i++;
                Marshal.WriteIntPtr(ptr, kvpAlloc);
                ptr += Alignment;
            }
        }

        public static IntPtr WriteKvp(KeyValuePair<string, object> kvp, List<IntPtr> allocations)
        {
            // A Dictionary also matches here, so maps are checked before arrays and scalars.
            var asMap = kvp.Value as ICollection<KeyValuePair<string, object>>;
            var asArray = kvp.Value as object[];

            int sizeOfKvp;
            if (asMap != null)
            {
                // Four slots for key and kind plus the nested map written in place, e.g. 2 entries
                // give 32 + 8 + 16 = 56 bytes.
                sizeOfKvp = Alignment * 4 + asMap.Count * Alignment;
            }
            else if (asArray != null)
            {
                sizeOfKvp = Alignment * 4 + asArray.Length * Alignment;
            }
            else
            {
                // Five slots cover key length, key pointer, kind, value and the string
                // length/pointer pair.
                sizeOfKvp = Alignment * 5;
            }

            IntPtr ptr = Marshal.AllocHGlobal(sizeOfKvp);
            allocations.Add(ptr);

            var startPtr = ptr;
            // write out the key
            Marshal.WriteInt64(ptr, kvp.Key.Length);
            ptr += Alignment;
            Marshal.WriteIntPtr(ptr, WriteString(kvp.Key, allocations));
            ptr += Alignment;

            if (asMap != null)
            {
                // Maps write ObjectKind and arrays ArrayKind, as in the index-keyed overload.
                Marshal.WriteInt64(ptr, (long)ValueKind.ObjectKind); ptr += Alignment;
                WriteMapInPlace(ptr, asMap, allocations);
            }
            else if (asArray != null)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.ArrayKind); ptr += Alignment;
                WriteMapInPlace(ptr, asArray, allocations);
            }
            else if (kvp.Value is bool)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.BoolKind); ptr += Alignment;
                WriteBoolean(ptr, (bool)kvp.Value);
                // Pads scalars to match the five-slot layout used by strings.
                ptr += Alignment * 2;
            }
            else if (kvp.Value is int)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.Integer32Kind); ptr += Alignment;
                WriteInteger(ptr, (int)kvp.Value);
                ptr += Alignment * 2;
            }
            else if (kvp.Value is uint)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.Uinteger32Kind); ptr += Alignment;
                WriteUInteger(ptr, (uint)kvp.Value);
                ptr += Alignment * 2;
            }
            else if (kvp.Value is double)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.NumberKind); ptr += Alignment;
                WriteNumber(ptr, (double)kvp.Value);
                ptr += Alignment * 2;
            }
            else if (kvp.Value is string)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.StringKind); ptr += Alignment;
                var value = (string)kvp.Value;
                // String values take two slots for length and pointer, filling the fifth slot.
                Marshal.WriteInt64(ptr, value.Length); ptr += Alignment;
                Marshal.WriteIntPtr(ptr, WriteString(value, allocations));
                ptr += Alignment;
            }
            else
            {
                Console.WriteLine($"The type {kvp.Value.GetType().Name} is not yet supported");
                // Thrown after allocation, so blocks already in allocations stay recorded and must
                // still be freed by the caller.
                throw new NotSupportedException($"The type {kvp.Value.GetType().Name} is not yet supported");
            }

            return startPtr;
        }
        public static IntPtr WriteKvp(Int32 index, object item, List<IntPtr> allocations)
        {
            var asMap = item as ICollection<KeyValuePair<string, object>>;
            var asArray = item as object[];

            int sizeOfKvp;
            if (asMap != null)
            {
                sizeOfKvp = Alignment * 4 + asMap.Count * Alignment;
            }
            else if (asArray != null)
            {
                sizeOfKvp = Alignment * 4 + asArray.Length * Alignment;
            }
            else
            {
                sizeOfKvp = Alignment * 5;
            }

            // Array elements get their index as decimal text for the key, e.g. element 12 gets key
            // "12".
            string key = index.ToString();
            IntPtr ptr = Marshal.AllocHGlobal(sizeOfKvp);
            allocations.Add(ptr);

            var startPtr = ptr;
            // write out the key
            Marshal.WriteInt64(ptr, key.Length);
            ptr += Alignment;
            Marshal.WriteIntPtr(ptr, WriteString(key, allocations));
            ptr += Alignment;

            if (asMap != null)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.ObjectKind); ptr += Alignment;
                WriteMapInPlace(ptr, asMap, allocations);
            }
            else if (asArray != null)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.ArrayKind); ptr += Alignment;
                WriteMapInPlace(ptr, asArray, allocations);
            }
            else if (item is bool)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.BoolKind); ptr += Alignment;
                WriteBoolean(ptr, (bool)item);
                ptr += Alignment * 2;
            }
            else if (item is int)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.Integer32Kind); ptr += Alignment;
                WriteInteger(ptr, (int)item);
                ptr += Alignment * 2;
            }
            else if (item is uint)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.Uinteger32Kind); ptr += Alignment;
                WriteUInteger(ptr, (uint)item);
                ptr += Alignment * 2;
            }
            else if (item is double)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.NumberKind); ptr += Alignment;
                WriteNumber(ptr, (double)item);
                ptr += Alignment * 2;
            }
            else if (item is string)
            {
                Marshal.WriteInt64(ptr, (long)ValueKind.StringKind); ptr += Alignment;
                var value = (string)item;
                Marshal.WriteInt64(ptr, value.Length); ptr += Alignment;
                Marshal.WriteIntPtr(ptr, WriteString(value, allocations));
                ptr += Alignment;
            }
            else
            {
                Console.WriteLine($"The type {item.GetType().Name} is not yet supported");
                throw new NotSupportedException($"The type {item.GetType().Name} is not yet supported");
            }

            return startPtr;
        }

        public static void WriteBoolean(IntPtr ptr, bool val)
        {
            Marshal.WriteByte(ptr, (byte)(val ? 1 : 0));
        }

        public static void WriteInteger(IntPtr ptr, int val)
        {
            Marshal.WriteInt32(ptr, val);
        }

        public static void WriteUInteger(IntPtr ptr, uint val)
        {
            // Bits are stored unchanged, e.g. 4294967295 is written as -1.
            Marshal.WriteInt32(ptr, (int)val);
        }

        public static void WriteNumber(IntPtr ptr, double val)
        {
            double[] value = { val };
            Marshal.Copy(value, 0, ptr, 1);
        }

        public static IntPtr WriteString(string str, List<IntPtr> allocations)
        {
            // The string is null-terminated UTF-16; the caller frees it through the allocations
            // list.
            var ptr = Marshal.StringToHGlobalUni(str);
            allocations.Add(ptr);
            return ptr;
        }

#endregion

        /// <summary>
        /// Visits leaf values depth first; level counts the nesting of containers above the leaf.
        /// </summary>
        public static void Navigate(IEnumerable<KeyValuePair<string, object>> dict, Action<string, object, Int32> func, Int32 level = 0)
        {
            foreach (var kvp in dict)
            {
                var asMap = kvp.Value as IEnumerable<KeyValuePair<string, object>>;
                var asArray = kvp.Value as object[];
                if (asMap != null)
                {
                    // Containers themselves are never passed to func, only their leaves.
                    Navigate(asMap, func, level + 1);
                }
                else if (asArray != null)
                {
                    Navigate(asArray, func, level + 1);
                }
                else
                {
                    func(kvp.Key, kvp.Value, level);
                }
            }
        }

        public static void Navigate(object[] items, Action<string, object, Int32> func, Int32 level = 0)
        {
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var asMap = item as IEnumerable<KeyValuePair<string, object>>;
                var asArray = item as object[];
                if (asMap != null)
                {
                    Navigate(asMap, func, level + 1);
                }
                else if (asArray != null)
                {
                    Navigate(asArray, func, level + 1);
                }
                else
                {
                    // Array leaves are reported with their index as text for the key.
                    func(i.ToString(), item, level);
                }
            }
        }

        public static void DumpList(IEnumerable<KeyValuePair<string, object>> dict, Int32 indent = 0)
        {
            foreach (var kvp in dict)
            {
                var asMap = kvp.Value as IEnumerable<KeyValuePair<string, object>>;
                var asArray = kvp.Value as object[];
                if (asMap != null)
                {
                    Console.WriteLine($"Sub [{kvp.Key}]");
                    DumpList(asMap, indent + 1);
                }
                else if (asArray != null)
                {
                    Console.WriteLine($"Arr [{kvp.Key}]");
                    DumpList(asArray, indent + 1);
                }
                else
                {
                    // A null leaf value throws here because GetType is called on it.
                    Console.WriteLine($"{new string(' ', indent * 2)}{kvp.Key} ==> {kvp.Value} ==> {kvp.Value.GetType().Name}");
                }
            }
        }

        public static void DumpList(object[] items, Int32 indent = 0)
        {
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var asMap = item as IEnumerable<KeyValuePair<string, object>>;
                var asArray = item as object[];
                if (asMap != null)
                {
                    Console.WriteLine($"Sub [{i}]");
                    DumpList(asMap, indent + 1);
                }
                else if (asArray != null)
                {
                    Console.WriteLine($"Arr [{i}]");
                    DumpList(asArray, indent + 1);
                }
                else
                {
                    Console.WriteLine($"{new string(' ', indent * 2)}{i} ==> {item} ==> {item.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// Creates the unmanaged structure that describes the data as expected in the JS
        /// code for return values.
        /// </summary>
        /// <param name="result">The pointer to the results structure</param>
        /// <param name="allocations">The allocations recorded for the result structure data</param>
        /// <param name="isManualFreeRequired">true if the underlying result memory needs to be deallocated via
        /// a client call (the native code must not free the memory).</param>
        /// <param name="isError">true if the result is an error result</param>
        /// <returns>A pointer to a new unmanaged structure that represents the dispatch return information</returns>
        public static IntPtr CreateTableOfResults(IntPtr result, IList<IntPtr> allocations, bool isManualFreeRequired, bool isError)
        {
            // The header has four slots, followed by one pointer slot per allocation, e.g. 3
            // allocations need 56 bytes.
            int preallocSize = 4; // result, isManualFreeRequired, isError, allocations.count
            IntPtr table = Marshal.AllocHGlobal(Alignment * (preallocSize + allocations.Count));
            // The result pointer is stored as given and is not added to the freed list.
            Marshal.WriteIntPtr(table, 0, result);
            Marshal.WriteInt64(table, Alignment, isManualFreeRequired ? 1 : 0);
            Marshal.WriteInt64(table, Alignment * 2, isError ? 1 : 0);
            Marshal.WriteInt64(table, Alignment * 3, allocations.Count);
            for (int i = 0; i < allocations.Count; i++)
            {
                Marshal.WriteIntPtr(table, (i + preallocSize) * Alignment, allocations[i]);
            }
            return table;
        }

        /// <summary>
        /// Creates an error-based table of results, a specialization invoking CreateTableOfResults
        /// </summary>
        /// <param name="result">Base result data</param>
        /// <param name="errorMessage">The custom error message to include</param>
        /// <param name="isManualFreeRequired">
        /// Whether the memory in result must include a call from JS to the Bridge to free it
        /// </param>
        /// <returns>The table of results</returns>
        public static IntPtr CreateErrorTableOfResults(IntPtr result, string errorMessage, bool isManualFreeRequired)
        {
            IList<IntPtr> allocations = new List<IntPtr>();
            // The message buffer becomes the only listed allocation, so freeing the table also
            // frees it.
            allocations.Add(Marshal.StringToHGlobalUni(errorMessage));
            return CreateTableOfResults(result, allocations, isManualFreeRequired, true);
        }

        internal static void FreeTableOfResults(IntPtr table, bool forceDeallocation)
        {
            long isManual = Marshal.ReadInt64(table, Alignment);
            // Tables without the manual flag are left to the native side unless deallocation is
            // forced.
            if (!forceDeallocation && isManual == 0)
            {
                Console.WriteLine("FreeTableOfResults: exiting because it was not required");
                return;
            }
            long allocCount = Marshal.ReadInt64(table, Alignment * 3);
            for (int i = 0; i < allocCount; i++)
            {
                // Frees each recorded block and then the table itself; the table must not be used
                // afterwards.
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(table, Alignment * (4 + i)));
            }
            Marshal.FreeHGlobal(table);
        }
    }
}
