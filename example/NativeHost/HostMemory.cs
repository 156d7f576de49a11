using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using xcorebridge;

namespace NativeHost
{
    /// <summary>
    /// The memory helpers of the example host, which stands in for the native Node.js add-on that
    /// loads xcorebridge. They lay out unmanaged memory the way that add-on does (8-byte slots,
    /// strings as a 64-bit length and a UTF-16 pointer, maps as a count and a pointer to contiguous
    /// 5-slot entries) and read back the results tables xcorebridge returns. The tests use them too.
    /// </summary>
    public sealed class HostMemory : IDisposable
    {
        const int Slot = 8;

        /// <summary>
        /// Delegates handed out as native function pointers stay referenced for the whole process,
        /// since xcorebridge may call them at any later time.
        /// </summary>
        static readonly List<Delegate> _keptAlive = new List<Delegate>();

        readonly List<IntPtr> _blocks = new List<IntPtr>();

        public static IntPtr FunctionPointer<T>(T callback) where T : Delegate
        {
            lock (_keptAlive)
                _keptAlive.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }

        public IntPtr Alloc(int bytes)
        {
            var ptr = Marshal.AllocHGlobal(bytes);
            _blocks.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// Bare UTF-16 characters, for the (length, pointer) argument pairs of the Mapper entries.
        /// </summary>
        public IntPtr Chars(string text)
        {
            if (text == null)
                return IntPtr.Zero;
            var ptr = Marshal.StringToHGlobalUni(text);
            _blocks.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// A string header: a 64-bit length in UTF-16 code units, then a pointer to the characters.
        /// </summary>
        public IntPtr String(string text)
        {
            var ptr = Alloc(2 * Slot);
            WriteString(ptr, text);
            return ptr;
        }

        /// <summary>
        /// A map with its entries in order. A value may be bool, int, uint, double, string, an
        /// object[] (written as an array) or a (string, object)[] (written as a nested map); a bare
        /// ValueKind writes that kind with an empty value.
        /// </summary>
        public IntPtr Map(params (string Key, object Value)[] entries)
        {
            var ptr = Alloc(2 * Slot);
            WriteMap(ptr, entries);
            return ptr;
        }

        /// <summary>
        /// An argument block: one slot per argument, each pointing to the value (an int, bool or
        /// double in a slot of its own, a string as a string header).
        /// </summary>
        public IntPtr Args(params object[] values)
        {
            var block = Alloc(Math.Max(1, values.Length) * Slot);
            for (int i = 0; i < values.Length; i++)
            {
                IntPtr value;
                if (values[i] is string text)
                {
                    value = String(text);
                }
                else
                {
                    value = Alloc(Slot);
                    WriteScalar(value, values[i]);
                }
                Marshal.WriteIntPtr(block, i * Slot, value);
            }
            return block;
        }

        /// <summary>
        /// The 112-byte dispatch data that Bridge.Dispatch reads.
        /// </summary>
        public IntPtr DispatchData(ValueKind input, string assemblyPath, string fullTypeName, string methodName)
        {
            var ptr = Alloc(14 * Slot);
            for (int i = 0; i < 14; i++)
                Marshal.WriteInt64(ptr, i * Slot, 0);
            Marshal.WriteInt64(ptr, 0, (long)input);
            Marshal.WriteInt64(ptr, Slot, (long)ValueKind.VoidKind);
            WriteString(ptr + 2 * Slot, assemblyPath);
            WriteString(ptr + 4 * Slot, fullTypeName);
            WriteString(ptr + 6 * Slot, methodName);
            return ptr;
        }

        /// <summary>
        /// Mapper.InvokeMethod with each name as a (length, characters) pair and the arguments as
        /// an argument block; a null method asks for a constructor.
        /// </summary>
        public IntPtr InvokeMethod(int cookie, string type, string method, string overloadId, params object[] args)
        {
            return Mapper.InvokeMethod(cookie, type.Length, Chars(type), method?.Length ?? 0, Chars(method),
                overloadId.Length, Chars(overloadId), args.Length, Args(args));
        }

        public bool InvokeMethodAsync(int cookie, string type, string method, string overloadId, IntPtr promise, IntPtr callback, params object[] args)
        {
            return Mapper.InvokeMethodAsync(cookie, type.Length, Chars(type), method?.Length ?? 0, Chars(method),
                overloadId.Length, Chars(overloadId), args.Length, Args(args), promise, callback);
        }

        public IntPtr PropertyGet(int cookie, string type, string property, string overloadId, params object[] args)
        {
            return Mapper.InvokePropertyGet(cookie, type.Length, Chars(type), property.Length, Chars(property),
                overloadId.Length, Chars(overloadId), args.Length, Args(args));
        }

        /// <summary>
        /// The value to store goes last, after any index arguments.
        /// </summary>
        public IntPtr PropertySet(int cookie, string type, string property, string overloadId, params object[] args)
        {
            return Mapper.InvokePropertySet(cookie, type.Length, Chars(type), property.Length, Chars(property),
                overloadId.Length, Chars(overloadId), args.Length, Args(args));
        }

        public bool FreeObject(int cookie, string type)
        {
            return Mapper.FreeObject(cookie, type.Length, Chars(type));
        }

        void WriteString(IntPtr at, string text)
        {
            Marshal.WriteInt64(at, text.Length);
            Marshal.WriteIntPtr(at, Slot, Chars(text));
        }

        void WriteMap(IntPtr at, (string Key, object Value)[] entries)
        {
            var block = Alloc(Math.Max(1, entries.Length) * 5 * Slot);
            Marshal.WriteInt64(at, entries.Length);
            Marshal.WriteIntPtr(at, Slot, block);
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = block + i * 5 * Slot;
                var value = entry + 3 * Slot;
                // Array elements carry no key: a zero length and a null pointer.
                Marshal.WriteInt64(entry, 0);
                Marshal.WriteIntPtr(entry, Slot, IntPtr.Zero);
                if (entries[i].Key != null)
                    WriteString(entry, entries[i].Key);
                Marshal.WriteInt64(value, 0);
                Marshal.WriteInt64(value, Slot, 0);

                ValueKind kind;
                switch (entries[i].Value)
                {
                    case ValueKind bare: kind = bare; break;
                    case object[] items: kind = ValueKind.ArrayKind; WriteMap(value, items.Select(v => ((string)null, v)).ToArray()); break;
                    case (string, object)[] map: kind = ValueKind.ObjectKind; WriteMap(value, map); break;
                    case string text: kind = ValueKind.StringKind; WriteString(value, text); break;
                    case bool _: kind = ValueKind.BoolKind; WriteScalar(value, entries[i].Value); break;
                    case int _: kind = ValueKind.Integer32Kind; WriteScalar(value, entries[i].Value); break;
                    case uint _: kind = ValueKind.Uinteger32Kind; WriteScalar(value, entries[i].Value); break;
                    default: kind = ValueKind.NumberKind; WriteScalar(value, entries[i].Value); break;
                }
                Marshal.WriteInt64(entry, 2 * Slot, (long)kind);
            }
        }

        static void WriteScalar(IntPtr at, object value)
        {
            switch (value)
            {
                case bool flag: Marshal.WriteInt64(at, flag ? 1 : 0); break;
                case int number: Marshal.WriteInt64(at, number); break;
                case uint number: Marshal.WriteInt64(at, number); break;
                case double number: Marshal.WriteInt64(at, BitConverter.DoubleToInt64Bits(number)); break;
                default: throw new NotSupportedException(value?.GetType().Name);
            }
        }

        /// <summary>
        /// A results table: the result pointer, the manual-free and error flags, and the number of
        /// allocations listed after them.
        /// </summary>
        public static (IntPtr Result, bool ManualFree, bool IsError, long Allocations) ReadTable(IntPtr table)
        {
            return (Marshal.ReadIntPtr(table), Marshal.ReadInt64(table, Slot) == 1,
                Marshal.ReadInt64(table, 2 * Slot) == 1, Marshal.ReadInt64(table, 3 * Slot));
        }

        /// <summary>
        /// A map as xcorebridge writes it: a count, then one pointer per entry.
        /// </summary>
        public static List<KeyValuePair<string, object>> ReadMap(IntPtr map)
        {
            var count = Marshal.ReadInt64(map);
            var result = new List<KeyValuePair<string, object>>();
            for (int i = 0; i < count; i++)
                result.Add(ReadEntry(Marshal.ReadIntPtr(map, (i + 1) * Slot)));
            return result;
        }

        /// <summary>
        /// One written entry: key length, key, kind, then the value (nested maps and arrays in
        /// place, as a count and one pointer per entry).
        /// </summary>
        public static KeyValuePair<string, object> ReadEntry(IntPtr entry)
        {
            var key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry, Slot), (int)Marshal.ReadInt64(entry));
            var value = entry + 3 * Slot;
            object read;
            switch ((ValueKind)Marshal.ReadInt64(entry, 2 * Slot))
            {
                case ValueKind.BoolKind: read = Marshal.ReadByte(value) != 0; break;
                case ValueKind.Integer32Kind: read = Marshal.ReadInt32(value); break;
                case ValueKind.Uinteger32Kind: read = unchecked((uint)Marshal.ReadInt32(value)); break;
                case ValueKind.NumberKind: read = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)); break;
                case ValueKind.StringKind: read = ReadString(value); break;
                default: read = ReadMap(value); break;
            }
            return new KeyValuePair<string, object>(key, read);
        }

        /// <summary>
        /// A string header written by xcorebridge: length, then the UTF-16 pointer (null for null).
        /// </summary>
        public static string ReadString(IntPtr header)
        {
            var chars = Marshal.ReadIntPtr(header, Slot);
            return chars == IntPtr.Zero ? null : Marshal.PtrToStringUni(chars, (int)Marshal.ReadInt64(header));
        }

        /// <summary>
        /// A registered reference: the instance cookie, then the rid, as two 32-bit integers.
        /// </summary>
        public static (int Cookie, int Rid) ReadReference(IntPtr value)
        {
            return (Marshal.ReadInt32(value), Marshal.ReadInt32(value, 4));
        }

        public static object Find(List<KeyValuePair<string, object>> map, string key)
        {
            return map.FirstOrDefault(kvp => kvp.Key == key).Value;
        }

        public static string Format(object value)
        {
            if (value is List<KeyValuePair<string, object>> map)
                return "{" + string.Join(", ", map.Select(kvp => $"{kvp.Key}: {Format(kvp.Value)}")) + "}";
            return value is string text ? $"\"{text}\"" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            foreach (var block in _blocks)
                Marshal.FreeHGlobal(block);
            _blocks.Clear();
        }
    }
}
