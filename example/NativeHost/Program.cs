// The example host. It stands in for the native Node.js add-on that loads xcorebridge, which is
// not rebuilt here: it lays out the unmanaged memory that the entry points read, passes native
// function pointers for the callbacks, and prints what comes back, once for every job.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using xcorebridge;

namespace NativeHost
{
    /// <summary>
    /// Main runs the sections below in a fixed order and returns 0 unless the process is ended by
    /// the crash thread in crash mode.
    /// </summary>
    static class Program
    {
        const string ClassName = "NativeHost.Counter";

        /// <summary>
        /// Starts at zero; the async callbacks Release it and Wait takes one count, so each Wait
        /// pairs with one expected callback.
        /// </summary>
        static readonly SemaphoreSlim _called = new SemaphoreSlim(0);

        static int Main(string[] args)
        {
            // Registered before the crash branch, so a child started with "crash" has the same
            // error callback and prints through it to its own standard output.
            Bridge.RegisterErrorDelegate(HostMemory.FunctionPointer<PostErrorDelegate>(
                error => Console.WriteLine($"error callback: {Marshal.PtrToStringUni(error)}")));
            if (args.Length == 1 && args[0] == "crash")
            {
                // Thrown on a separate thread so that nothing catches it; the main thread then
                // sleeps forever, which means the process can only end through that unhandled
                // exception.
                new Thread(() => throw new InvalidOperationException("nothing catches this")).Start();
                Thread.Sleep(Timeout.Infinite);
            }

            // Disposing frees every block HostMemory allocated, so all the pointers handed to
            // xcorebridge stay valid until every section has run.
            using (var mem = new HostMemory())
            {
                Errors();
                Log(mem);
                // Describe maps Counter and returns its rid, which Instances needs to add and
                // remove the Changed handler.
                var rid = Describe(mem);
                Instances(mem, rid);
                Dispatch(mem);
                Probes(mem);
            }
            return 0;
        }

        static void Wait()
        {
            // The 5000 ms limit keeps a callback that never comes from hanging the run; a missing
            // one only prints a note.
            if (!_called.Wait(5000))
                Console.WriteLine("  (no callback)");
        }

        static void PrintTable(string what, IntPtr table)
        {
            var read = HostMemory.ReadTable(table);
            // The table's result pointer is read as a map in xcorebridge's layout: a count, then
            // one pointer per entry.
            Console.WriteLine($"{what}: error={read.IsError} manualFree={read.ManualFree} {HostMemory.Format(HostMemory.ReadMap(read.Result))}");
        }

        static void Errors()
        {
            Console.WriteLine("== errors");
            Bridge.MarshalGlobalError("posted by MarshalGlobalError");
            // The test ErrorCallbackGetsTheTextAndNothingForAnEmptyMessage expects this empty
            // message to reach no callback.
            Bridge.MarshalGlobalError("");
            // An unhandled exception ends the process, so a second run of this host shows it.
            var start = new ProcessStartInfo(Environment.ProcessPath) { RedirectStandardOutput = true };
            // Under the dotnet launcher, ProcessPath is the launcher itself, so the assembly path
            // must come first, as in "dotnet NativeHost.dll crash"; an apphost needs only "crash".
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add("crash");
            using (var crash = Process.Start(start))
            {
                // Reading all of the output before WaitForExit keeps the child from blocking on a
                // full pipe.
                var output = crash.StandardOutput.ReadToEnd();
                crash.WaitForExit();
                // Only the first line of the child's output is shown.
                Console.WriteLine($"crashing host (exit code {crash.ExitCode}) said: {output.Split('\n').First()}");
            }
        }

        static void Log(HostMemory mem)
        {
            Console.WriteLine("== log");
            // The callback's value argument is a results table whose result points to one written
            // entry (key, kind, value), not to a map.
            var log = HostMemory.FunctionPointer<Mapper.InvokeServiceCall>((service, level, value) =>
            {
                var entry = HostMemory.ReadEntry(HostMemory.ReadTable(value).Result);
                Console.WriteLine($"log callback ({service}, {level}): {entry.Key} = {entry.Value}");
            });
            Console.WriteLine($"SetServiceCall: {Mapper.SetServiceCall((int)Mapper.Log.Debug, log)}");
            Mapper.InvokeLog(Mapper.Log.Debug, $"a log line at {Mapper.Log.Debug}");
            // Its own text says this Trace line is not meant to reach the callback once the level
            // is Debug.
            Mapper.InvokeLog(Mapper.Log.Trace, $"not sent: above the level");
            // Re-registers the same callback with Fail as the level for the rest of the run.
            Mapper.SetServiceCall((int)Mapper.Log.Fail, log);
        }

        static int Describe(HostMemory mem)
        {
            Console.WriteLine("== describe");
            var assembly = typeof(Program).Assembly.Location;
            var path = Path.GetDirectoryName(assembly);
            var file = Path.GetFileName(assembly);

            // Naming methodName makes Initialize run Counter.Start, and the Counter.Started line
            // after it shows whether that happened.
            var started = Mapper.Initialize(mem.Map(("path", path), ("assemblyFile", file), ("className", ClassName), ("methodName", "Start")));
            PrintTable("Initialize", started);
            Bridge.FreeTableOfResults(started);
            Console.WriteLine($"Counter.Started: {Counter.Started}");

            // Set inside the LoadAndMapEx callback and returned right after the call, so the value
            // returned depends on that callback having run before LoadAndMapEx returns.
            var rid = 0;
            // The promise value 7 is just a tag that comes back as the callback's first argument.
            Mapper.LoadAndMapEx(mem.Map(("path", path), ("assemblyFile", file), ("className", ClassName)), (IntPtr)7,
                HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) =>
                {
                    var description = HostMemory.ReadMap(HostMemory.ReadTable(table).Result);
                    rid = (int)HostMemory.Find(description, "rid");
                    Console.WriteLine($"LoadAndMapEx callback, promise {promise}:");
                    foreach (var kvp in description)
                    {
                        // Entries whose values are maps list members, and each member is printed
                        // with its OverloadId; these ids are the ones the calls in Instances pass.
                        var members = kvp.Value as List<KeyValuePair<string, object>>;
                        Console.WriteLine(members == null ? $"  {kvp.Key}: {HostMemory.Format(kvp.Value)}"
                            : $"  {kvp.Key}: {string.Join(", ", members.Select(m => $"{m.Key}[{HostMemory.Find((List<KeyValuePair<string, object>>)m.Value, "OverloadId")}]"))}");
                    }
                    // The callback owns the table it receives and frees it after reading.
                    Bridge.FreeTableOfResults(table);
                }));

            var byName = Mapper.LoadClass(mem.Map(("loadableName", ClassName)));
            var read = HostMemory.ReadMap(HostMemory.ReadTable(byName).Result);
            Console.WriteLine($"LoadClass by name: Name={HostMemory.Find(read, "Name")} rid={HostMemory.Find(read, "rid")}");
            Bridge.FreeTableOfResults(byName);
            // Looks the class up again by the rid that the LoadAndMapEx callback recorded.
            var byRid = Mapper.LoadClass(mem.Map(("rid", rid)));
            read = HostMemory.ReadMap(HostMemory.ReadTable(byRid).Result);
            Console.WriteLine($"LoadClass by rid {rid}: Name={HostMemory.Find(read, "Name")} LoadableName={HostMemory.Find(read, "LoadableName")}");
            Bridge.FreeTableOfResults(byRid);
            // A class that is not in this assembly, to show a lookup by name in the core library.
            var core = Mapper.LoadClass(mem.Map(("loadableName", "System.Text.StringBuilder")));
            read = HostMemory.ReadMap(HostMemory.ReadTable(core).Result);
            Console.WriteLine($"LoadClass from the core library: Name={HostMemory.Find(read, "Name")} rid={HostMemory.Find(read, "rid")}");
            Bridge.FreeTableOfResults(core);
            // An unknown rid prints its error flag and whatever map the table holds.
            PrintTable("LoadClass with an unknown rid", Mapper.LoadClass(mem.Map(("rid", 9999))));
            return rid;
        }

        static void Instances(HostMemory mem, int rid)
        {
            Console.WriteLine("== instances");
            // A null method name asks for a constructor, and cookie 0 means no instance yet; the
            // returned pointer value itself is the new instance's cookie.
            var cookie = (int)mem.InvokeMethod(0, ClassName, null, ".18", 5);
            Console.WriteLine($"new Counter(5): cookie {cookie}");
            Console.WriteLine($"constructor with a cookie: {mem.InvokeMethod(cookie, ClassName, null, ".18", 5)}");

            // Results come back as pointers to the value: Add(3) on 5 gives 8, read as a 32-bit
            // integer.
            Console.WriteLine($"Add(3): {Marshal.ReadInt32(mem.InvokeMethod(cookie, ClassName, "Add", ".18", 3))}");
            // A bool result is read as one byte; with Value 8 the byte is nonzero.
            Console.WriteLine($"IsEven(): {Marshal.ReadByte(mem.InvokeMethod(cookie, ClassName, "IsEven", ""))}");
            // Cookie 0 calls the static method; the double comes back as its 64-bit pattern, so
            // 5.0 prints 2.5.
            Console.WriteLine($"static Half(5.0): {BitConverter.Int64BitsToDouble(Marshal.ReadInt64(mem.InvokeMethod(0, ClassName, "Half", ".26", 5.0)))}");
            // The string result is a string header; with the default Unit this reads "counter is
            // at 8 steps".
            Console.WriteLine($"Describe(\"counter\"): {HostMemory.ReadString(mem.InvokeMethod(cookie, ClassName, "Describe", ".35", "counter"))}");
            // An object result is a registered reference, a cookie and a rid, rather than the
            // object's data.
            var copy = HostMemory.ReadReference(mem.InvokeMethod(cookie, ClassName, "Copy", ""));
            Console.WriteLine($"Copy(): reference cookie {copy.Cookie}, rid {copy.Rid}");
            Console.WriteLine($"Reset(): {mem.InvokeMethod(cookie, ClassName, "Reset", "")}");

            // For Wait, whose Task has no value, the result pointer may be zero, which prints
            // "zero" rather than being read.
            var callback = HostMemory.FunctionPointer<Mapper.InvokeMethodAsyncCallback>((promise, result, error) =>
            {
                Console.WriteLine($"async callback, promise {promise}: {(result == IntPtr.Zero ? "zero" : Marshal.ReadInt32(result).ToString())}");
                _called.Release();
            });
            // Reset set Value to 0, so AddLater(4) should report 4 once the 20 ms delay is over.
            Console.WriteLine($"InvokeMethodAsync AddLater(4): {mem.InvokeMethodAsync(cookie, ClassName, "AddLater", ".18", (IntPtr)11, callback, 4)}");
            Wait();
            Console.WriteLine($"InvokeMethodAsync Wait(50): {mem.InvokeMethodAsync(cookie, ClassName, "Wait", ".18", (IntPtr)12, callback, 50)}");
            Wait();
            Console.WriteLine($"InvokeMethodAsync with no method: {mem.InvokeMethodAsync(cookie, ClassName, null, "", (IntPtr)13, callback)}");

            // PropertySet takes the new value as the last argument.
            mem.PropertySet(cookie, ClassName, "Value", "", 10);
            Console.WriteLine($"Value after set 10: {Marshal.ReadInt32(mem.PropertyGet(cookie, ClassName, "Value", ""))}");
            // Cookie 0 reaches the static Unit property, which Describe uses afterwards.
            mem.PropertySet(0, ClassName, "Unit", "", "laps");
            Console.WriteLine($"static Unit after set: {HostMemory.ReadString(mem.PropertyGet(0, ClassName, "Unit", ""))}");
            // The indexer is the property "Item"; the index 2 comes before the value, and the
            // overload id picks the int index.
            mem.PropertySet(cookie, ClassName, "Item", ".18", 2, "two");
            Console.WriteLine($"this[2] after set: {HostMemory.ReadString(mem.PropertyGet(cookie, ClassName, "Item", ".18", 2))}");

            // The event callback uses the same signature as the async callback: the payload given
            // when the handler was added, then a block whose first slot points to the int that
            // Changed passed.
            var changed = HostMemory.FunctionPointer<Mapper.InvokeMethodAsyncCallback>((payload, slots, none) =>
                Console.WriteLine($"event callback, payload {payload}: {Marshal.ReadInt32(Marshal.ReadIntPtr(slots))}"));
            Console.WriteLine($"InvokeAddHandler: {Mapper.InvokeAddHandler(cookie, rid, 0, 1, (IntPtr)55, changed)}");
            Console.WriteLine($"InvokeAddHandler again, same oid and hash: {Mapper.InvokeAddHandler(cookie, rid, 0, 1, (IntPtr)56, changed)}");
            // With the handler added, Add(1) on 10 raises Changed with 11.
            mem.InvokeMethod(cookie, ClassName, "Add", ".18", 1);
            Console.WriteLine($"InvokeRemoveHandler: {Mapper.InvokeRemoveHandler(cookie, rid, 0, 1)}");
            // After the handler is removed, this Add(1) takes Value to 12.
            mem.InvokeMethod(cookie, ClassName, "Add", ".18", 1);

            // A returned reference is registered under its type's loadable name.
            var copyType = $"{ClassName}, {typeof(Counter).Assembly.GetName().Name}";
            // The second FreeObject shows the result for a cookie that has already been freed.
            Console.WriteLine($"FreeObject(copy): {mem.FreeObject(copy.Cookie, copyType)}, again: {mem.FreeObject(copy.Cookie, copyType)}");

            Mapper.Ping(IntPtr.Zero, (IntPtr)21, HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, result) =>
                Console.WriteLine($"Ping callback, promise {promise}: {result}")));
        }

        static void Dispatch(HostMemory mem)
        {
            Console.WriteLine("== dispatch");
            var assembly = typeof(Program).Assembly.Location;
            // A string input is passed as a pointer to a string header.
            Bridge.Dispatch(mem.DispatchData(ValueKind.StringKind, assembly, ClassName, "Receive"), mem.String("a string"));
            Console.WriteLine($"Dispatch string: {Counter.Received}");
            // A 32-bit integer input travels in the pointer value itself, not in memory it points
            // to.
            Bridge.Dispatch(mem.DispatchData(ValueKind.Integer32Kind, assembly, ClassName, "Receive"), (IntPtr)42);
            Console.WriteLine($"Dispatch 32-bit integer in the pointer: {Counter.Received} ({Counter.Received.GetType().Name})");
            // The object map holds a nested array; Receive stores a dictionary whose keys are
            // printed.
            Bridge.Dispatch(mem.DispatchData(ValueKind.ObjectKind, assembly, ClassName, "Receive"), mem.Map(("n", 1), ("list", new object[] { "x", true })));
            Console.WriteLine($"Dispatch object map: {string.Join(", ", ((IDictionary<string, object>)Counter.Received).Keys)}");
        }

        static void Probes(HostMemory mem)
        {
            Console.WriteLine("== TestMain probes");
            TestMain.Print();
            Console.WriteLine($"Mul(6, 7): {TestMain.Mul(6, 7)}");
            TestMain.MulAsyncPtr(6, 7, (IntPtr)31, HostMemory.FunctionPointer<ResponseDelegate>((promise, product) =>
            {
                Console.WriteLine($"MulAsyncPtr callback, promise {promise}: {product}");
                _called.Release();
            }));
            Wait();
            // A zero callback pointer, so no Wait follows this call.
            TestMain.MulAsyncPtr(6, 7, (IntPtr)32, IntPtr.Zero);

            // Two KeyValueStrings structs, each a pair of pointers to UTF-8 strings.
            var pairs = mem.Alloc(4 * 8);
            // UTF-8 copies in CoTaskMem, freed right after PassKV returns, so they are only valid
            // for the duration of that call.
            var texts = new[] { "k1", "v1", "k2", "v2" }.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
            for (int i = 0; i < texts.Length; i++)
                Marshal.WriteIntPtr(pairs, i * 8, texts[i]);
            TestMain.PassKV(2, pairs);
            foreach (var text in texts)
                Marshal.FreeCoTaskMem(text);
            TestMain.PassKV2(mem.Map(("a", 1)));

            // FreeTableOfResults is called on every table, whether or not it is marked for manual
            // free.
            var respond = HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) =>
            {
                PrintTable($"PassKV3 callback, promise {promise}", table);
                // Left alone unless the table is marked for manual free.
                Bridge.FreeTableOfResults(table);
            });
            // The values cover a string, an int, a bool, a double and a nested map holding a uint;
            // the test passes false for the last argument and expects FreeTableOfResults to report
            // the table as not needing to be freed.
            TestMain.PassKV3(mem.Map(("name", "bridge"), ("n", 3), ("ok", true), ("half", 0.5), ("inner", new (string, object)[] { ("x", 1u) })), (IntPtr)41, respond, true);
            // A bare kind cast from 9 writes an entry with that kind and zeroed value slots; its
            // table is printed the same way as the first one.
            TestMain.PassKV3(mem.Map(("bad", (ValueKind)9)), (IntPtr)42, respond, false);
            TestMain.CallSet(IntPtr.Zero, 42);
            // The returned Task is waited on synchronously so that the call finishes before
            // HostMemory is disposed.
            TestMain.CallSetAsync(IntPtr.Zero, "text").Wait();
        }
    }
}
