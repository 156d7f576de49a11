/*
 * Tests Mapper's exported entry points by building native key/value tables with HostMemory and
 * decoding the tables and pointers that come back. Host supplies the Counter test class and
 * helpers that load, describe and construct it. The tests cover the log callback, start-up, class
 * descriptions, constructors, methods, async calls, properties, indexers, events, freeing and
 * ping. The log callback and level set through SetServiceCall outlive a test, so the log tests put
 * the level back to Fail. Core library types are loaded with LoadClass before they are invoked by
 * class name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NativeHost;
using xcorebridge;
using Xunit;

namespace xcorebridge.Tests
{
    public class MapperTests
    {
        /// <summary>
        /// Decodes a result table into its key/value list and drops the error flag, so tests that
        /// check for rejection call ReadTable themselves.
        /// </summary>
        static List<KeyValuePair<string, object>> Read(IntPtr table)
        {
            return HostMemory.ReadMap(HostMemory.ReadTable(table).Result);
        }

        /// <summary>
        /// Finds a member list such as "Methods" in a class description, then the entry with the
        /// given name inside it; both values are cast as nested maps.
        /// </summary>
        static List<KeyValuePair<string, object>> Member(List<KeyValuePair<string, object>> description, string list, string name)
        {
            return (List<KeyValuePair<string, object>>)HostMemory.Find((List<KeyValuePair<string, object>>)HostMemory.Find(description, list), name);
        }

        [Fact]
        public void LogLinesAtOrBelowTheLevelReachTheCallbackAsAKeyZeroEntry()
        {
            // Each delivered log line is kept with its level and its single decoded entry.
            var lines = new List<(Mapper.Log Level, KeyValuePair<string, object> Entry)>();
            // FunctionPointer exposes the lambda as a native callback; the log text arrives as a
            // one-entry table.
            var log = HostMemory.FunctionPointer<Mapper.InvokeServiceCall>((service, level, value) =>
                lines.Add((level, HostMemory.ReadEntry(HostMemory.ReadTable(value).Result))));
            try
            {
                // Installing a callback returns true, and Debug becomes the threshold for what is
                // sent.
                Assert.True(Mapper.SetServiceCall((int)Mapper.Log.Debug, log));
                // The interpolated string is formatted before sending, so "step {1}" arrives as
                // "step 1" under key "0".
                Mapper.InvokeLog(Mapper.Log.Debug, $"step {1}");

                var line = Assert.Single(lines);
                Assert.Equal(Mapper.Log.Debug, line.Level);
                Assert.Equal(new KeyValuePair<string, object>("0", "step 1"), line.Entry);
                // Passing a zero pointer returns false and stops delivery, which the next two
                // lines confirm by the list still holding one line.
                Assert.False(Mapper.SetServiceCall((int)Mapper.Log.Debug, IntPtr.Zero));
                Mapper.InvokeLog(Mapper.Log.Debug, $"after clearing");
                Assert.Single(lines);
            }
            finally
            {
                // Resets the shared level to Fail even if an assertion failed, because the setting
                // outlives this test.
                Mapper.SetServiceCall((int)Mapper.Log.Fail, log);
            }
        }

        [Fact]
        public void LogLinesAboveTheLevelAreNotSent()
        {
            var sent = 0;
            // Only counts how often the callback runs.
            var log = HostMemory.FunctionPointer<Mapper.InvokeServiceCall>((service, level, value) => sent++);
            Mapper.SetServiceCall((int)Mapper.Log.Debug, log);
            // Trace is more detailed than the Debug threshold, so the callback is not called.
            Mapper.InvokeLog(Mapper.Log.Trace, $"too detailed");
            // The level is reset before the assertion so a failure cannot leave Debug in place.
            Mapper.SetServiceCall((int)Mapper.Log.Fail, log);

            Assert.Equal(0, sent);
        }

        [Fact]
        public void InitializeRunsTheStartUpMethod()
        {
            using var mem = new HostMemory();
            // Started is static, so it is cleared first to show that this call ran Start.
            Counter.Started = false;
            // Directory and file name are passed separately; a successful start-up returns a
            // non-error, empty table.
            var table = Mapper.Initialize(mem.Map(("path", Path.GetDirectoryName(Host.AssemblyPath)), ("assemblyFile", Path.GetFileName(Host.AssemblyPath)),
                ("className", Host.ClassName), ("methodName", "Start")));

            Assert.False(HostMemory.ReadTable(table).IsError);
            Assert.Empty(Read(table));
            Assert.True(Counter.Started);
        }

        [Fact]
        public void InitializeReportsAMissingTypeOrMethod()
        {
            using var mem = new HostMemory();
            // Passes the full assembly path as the file with an empty directory, so only the class
            // and method names vary.
            IntPtr Initialize(string className, string methodName) => Mapper.Initialize(mem.Map(("path", ""),
                ("assemblyFile", Host.AssemblyPath), ("className", className), ("methodName", methodName)));

            // A missing type and a missing method give different messages under the "error" key.
            Assert.Equal("Cannot find the specified type", HostMemory.Find(Read(Initialize("NativeHost.Missing", "Start")), "error"));
            Assert.Equal("Cannot find the specified static method", HostMemory.Find(Read(Initialize(Host.ClassName, "Missing")), "error"));
            // A value kind the reader rejects makes Initialize return an error table whose only
            // key is the exception's type name.
            var unreadable = HostMemory.ReadTable(Mapper.Initialize(mem.Map(("bad", (ValueKind)9))));
            Assert.True(unreadable.IsError);
            Assert.Equal("NotSupportedException", Assert.Single(HostMemory.ReadMap(unreadable.Result)).Key);
        }

        [Fact]
        public void LoadAndMapExDescribesTheClassToTheCallback()
        {
            using var mem = new HostMemory();
            // Host.LoadAndMap gives back the promise and the table that reached the callback; the
            // promise 5 must come back unchanged.
            var (promise, table) = Host.LoadAndMap(mem, Host.ClassName);
            var description = Read(table);

            Assert.Equal((IntPtr)5, promise);
            // The description keys appear in this fixed order.
            Assert.Equal(new[] { "Name", "rid", "Namespace", "LoadableName", "TypeCode", "IsDelegate", "IsArrayOrCollection", "Constructors", "Properties", "Methods", "Events" },
                description.Select(kvp => kvp.Key));
            Assert.Equal("Counter", HostMemory.Find(description, "Name"));
            var constructors = (List<KeyValuePair<string, object>>)HostMemory.Find(description, "Constructors");
            // The parameterless constructor has an empty overload id; the one-argument constructor
            // shares ".18" with Add, and that id is what later calls pass to pick those overloads.
            Assert.Equal(new[] { "", ".18" }, constructors.Select(c => HostMemory.Find((List<KeyValuePair<string, object>>)c.Value, "OverloadId")));
            var add = Member(description, "Methods", "Add");
            Assert.Equal(".18", HostMemory.Find(add, "OverloadId"));
            Assert.Equal("amount", ((List<KeyValuePair<string, object>>)HostMemory.Find(add, "Parameters")).Single().Key);
            Assert.NotNull(Member(description, "Events", "Changed"));
            // Reads the raw pointer at byte offset 64 of the table, then the 64-bit kind at offset
            // 16 of that entry, to check that a nested list is tagged ObjectKind.
            var constructorsEntry = Marshal.ReadIntPtr(HostMemory.ReadTable(table).Result, 8 * 8);
            Assert.Equal((long)ValueKind.ObjectKind, Marshal.ReadInt64(constructorsEntry, 2 * 8));
        }

        [Fact]
        public void LoadAndMapExGivesAnErrorTableForAnUnknownClass()
        {
            using var mem = new HostMemory();
            // An unknown class still answers through the callback, with an error table that is not
            // empty.
            var read = HostMemory.ReadTable(Host.LoadAndMap(mem, "NativeHost.Missing").Table);

            Assert.True(read.IsError);
            Assert.NotEmpty(HostMemory.ReadMap(read.Result));

            var unreadable = (Promise: IntPtr.Zero, Table: IntPtr.Zero);
            // Malformed input still reaches the callback with the caller's promise 6 and an error
            // table naming the exception, instead of throwing.
            Mapper.LoadAndMapEx(mem.Map(("bad", (ValueKind)9)), (IntPtr)6, HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) => unreadable = (promise, table)));
            Assert.Equal((IntPtr)6, unreadable.Promise);
            Assert.True(HostMemory.ReadTable(unreadable.Table).IsError);
            Assert.Equal("NotSupportedException", Assert.Single(Read(unreadable.Table)).Key);
            // With a zero callback pointer the call only has to return without crashing; nothing
            // is asserted.
            Mapper.LoadAndMapEx(mem.Map(("className", Host.ClassName)), (IntPtr)6, IntPtr.Zero);
        }

        [Fact]
        public void LoadClassDescribesAKnownClassByNameOrRidAndACoreLibraryClass()
        {
            using var mem = new HostMemory();
            // The rid from Counter's description is what lets a class be loaded again without its
            // name.
            var description = Host.Describe(mem);
            var rid = (int)HostMemory.Find(description, "rid");

            var byName = Read(Mapper.LoadClass(mem.Map(("loadableName", Host.ClassName))));
            var byRid = Read(Mapper.LoadClass(mem.Map(("rid", rid))));
            var core = Read(Mapper.LoadClass(mem.Map(("loadableName", "System.Text.StringBuilder"))));

            Assert.Equal(rid, HostMemory.Find(byName, "rid"));
            Assert.Equal("Counter", HostMemory.Find(byRid, "Name"));
            Assert.Equal("StringBuilder", HostMemory.Find(core, "Name"));
            Assert.NotNull(Member(core, "Methods", "Append"));
            // The LoadableName of AddLater's return type loads as the generic "Task`1", with its
            // arity suffix.
            var taskName = (string)HostMemory.Find(Member(description, "Methods", "AddLater"), "LoadableName");
            Assert.Equal("Task`1", HostMemory.Find(Read(Mapper.LoadClass(mem.Map(("loadableName", taskName)))), "Name"));
        }

        [Fact]
        public void LoadClassReportsAnEmptyNameOrAnUnknownRid()
        {
            using var mem = new HostMemory();

            // An empty name and an unknown rid each come back as an "error" entry.
            Assert.Equal("The class name is null or empty", HostMemory.Find(Read(Mapper.LoadClass(mem.Map(("loadableName", "")))), "error"));
            Assert.Equal("The oid was not found", HostMemory.Find(Read(Mapper.LoadClass(mem.Map(("rid", -1)))), "error"));
        }

        [Fact]
        public void ConstructorNamedByTheOverloadIdBuildsTheInstance()
        {
            using var mem = new HostMemory();
            // Host.NewCounter returns a nonzero cookie for a new Counter that starts at 5.
            var cookie = Host.NewCounter(mem, 5);

            Assert.NotEqual(0, cookie);
            Assert.Equal(5, Marshal.ReadInt32(mem.PropertyGet(cookie, Host.ClassName, "Value", "")));
            // With no method name, the overload id picks a constructor; called with an existing
            // cookie, the result is zero.
            Assert.Equal(IntPtr.Zero, mem.InvokeMethod(cookie, Host.ClassName, null, ".18", 1));
            Mapper.LoadClass(mem.Map(("loadableName", "System.TimeSpan")));
            // Cookie 0 builds a TimeSpan through its three-argument constructor, and a nonzero
            // pointer comes back.
            Assert.NotEqual(IntPtr.Zero, mem.InvokeMethod(0, "System.TimeSpan", null, ".18.18.18", 1, 2, 3));
        }

        [Fact]
        public void MethodsReturnValuesReferencesOrZero()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 5);

            // Add returns a pointer to the new int value: 5 plus 3 gives 8.
            Assert.Equal(8, Marshal.ReadInt32(mem.InvokeMethod(cookie, Host.ClassName, "Add", ".18", 3)));
            // A bool comes back as one byte; 8 is even, so it reads 1.
            Assert.Equal(1, Marshal.ReadByte(mem.InvokeMethod(cookie, Host.ClassName, "IsEven", "")));
            // Half is static, so the cookie is 0; the double comes back as 64 bits, and 5.0 halved
            // is 2.5.
            Assert.Equal(2.5, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(mem.InvokeMethod(0, Host.ClassName, "Half", ".26", 5.0))));
            Assert.StartsWith("c is at 8 ", HostMemory.ReadString(mem.InvokeMethod(cookie, Host.ClassName, "Describe", ".35", "c")));
            // An object result comes back as a reference whose Rid loads the class of the returned
            // value.
            var copy = HostMemory.ReadReference(mem.InvokeMethod(cookie, Host.ClassName, "Copy", ""));
            Assert.Equal("Counter", HostMemory.Find(Read(Mapper.LoadClass(mem.Map(("rid", copy.Rid)))), "Name"));
            Mapper.LoadClass(mem.Map(("loadableName", "System.TimeSpan")));
            // A TimeSpan result also comes back as a reference carrying a rid.
            var hours = HostMemory.ReadReference(mem.InvokeMethod(0, "System.TimeSpan", "FromHours", ".26", 2.0));
            Assert.Equal("TimeSpan", HostMemory.Find(Read(Mapper.LoadClass(mem.Map(("rid", hours.Rid)))), "Name"));
            // A void method returns zero, and Reset sets the value back to 0.
            Assert.Equal(IntPtr.Zero, mem.InvokeMethod(cookie, Host.ClassName, "Reset", ""));
            Assert.Equal(0, Marshal.ReadInt32(mem.PropertyGet(cookie, Host.ClassName, "Value", "")));
        }

        [Fact]
        public void AsyncMethodsCallBackWithTheAwaitedResult()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 1);
            var results = new List<(IntPtr Promise, int Value, string Error)>();
            var done = new SemaphoreSlim(0);
            // The callback gets the promise, a result pointer and an error string pointer; when
            // the error pointer is zero the int result is read.
            var callback = HostMemory.FunctionPointer<Mapper.InvokeMethodAsyncCallback>((promise, result, error) =>
            {
                results.Add(error == IntPtr.Zero ? (promise, Marshal.ReadInt32(result), null) : (promise, 0, HostMemory.ReadString(error)));
                done.Release();
            });

            // True only means the call was started; the answer comes later, so the test waits up
            // to five seconds on the semaphore. 1 plus 4 gives 5.
            Assert.True(mem.InvokeMethodAsync(cookie, Host.ClassName, "AddLater", ".18", (IntPtr)9, callback, 4));
            Assert.True(done.Wait(5000));
            Assert.Equal(((IntPtr)9, 5, (string)null), results.Single());
            // Cookie -1 names no instance, yet the call is accepted and the failure reaches the
            // callback as an error naming NullReferenceException.
            Assert.True(mem.InvokeMethodAsync(-1, Host.ClassName, "AddLater", ".18", (IntPtr)10, callback, 4));
            Assert.True(done.Wait(5000));
            Assert.Equal((IntPtr)10, results[1].Promise);
            Assert.Contains("NullReferenceException", results[1].Error);
            // A null method name with no arguments is refused at once with false.
            Assert.False(mem.InvokeMethodAsync(cookie, Host.ClassName, null, "", (IntPtr)9, callback));
        }

        [Fact]
        public void AsyncMethodReturningAPlainTaskCallsBackWithZeroOnceItsWorkIsDone()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 0);
            var results = new List<(IntPtr Result, bool Waited)>();
            var done = new SemaphoreSlim(0);
            var callback = HostMemory.FunctionPointer<Mapper.InvokeMethodAsyncCallback>((promise, result, error) =>
            {
                // Waited is read inside the callback to show the task had finished before the
                // callback ran.
                results.Add((result, Marshal.ReadByte(mem.PropertyGet(cookie, Host.ClassName, "Waited", "")) == 1));
                done.Release();
            });

            Assert.True(mem.InvokeMethodAsync(cookie, Host.ClassName, "Wait", ".18", (IntPtr)3, callback, 50));
            Assert.True(done.Wait(5000));
            // A Task with no result value calls back with a zero result pointer.
            Assert.Equal((IntPtr.Zero, true), results.Single());
        }

        [Fact]
        public void PropertiesAreReadAndWritten()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 0);

            // An instance property, a static one through cookie 0, and an indexer whose index
            // comes first and value last.
            mem.PropertySet(cookie, Host.ClassName, "Value", "", 12);
            mem.PropertySet(0, Host.ClassName, "Unit", "", "laps");
            mem.PropertySet(cookie, Host.ClassName, "Item", ".18", 2, "two");

            Assert.Equal(12, Marshal.ReadInt32(mem.PropertyGet(cookie, Host.ClassName, "Value", "")));
            Assert.Equal("laps", HostMemory.ReadString(mem.PropertyGet(0, Host.ClassName, "Unit", "")));
            Assert.Equal("two", HostMemory.ReadString(mem.PropertyGet(cookie, Host.ClassName, "Item", ".18", 2)));
            Mapper.LoadClass(mem.Map(("loadableName", "System.DateTime")));
            // DateTime must be loaded before its static Now is read by name.
            Assert.NotEqual(IntPtr.Zero, mem.PropertyGet(0, "System.DateTime", "Now", ""));
        }

        [Fact]
        public void IndexerWithTheWrongNumberOfArgumentsIsRefused()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 0);
            mem.PropertySet(cookie, Host.ClassName, "Item", ".18", 1, "one");

            // Reading the indexer without its index gives zero, and a set with an extra argument
            // leaves "one" in place.
            Assert.Equal(IntPtr.Zero, mem.PropertyGet(cookie, Host.ClassName, "Item", ".18"));
            mem.PropertySet(cookie, Host.ClassName, "Item", ".18", 1, "uno", "extra");
            Assert.Equal("one", HostMemory.ReadString(mem.PropertyGet(cookie, Host.ClassName, "Item", ".18", 1)));
        }

        [Fact]
        public void EventsCallBackWhileSubscribedAndADuplicateSubscriptionIsRefused()
        {
            using var mem = new HostMemory();
            var description = Host.Describe(mem);
            var rid = (int)HostMemory.Find(description, "rid");
            // The event's oid comes from its entry in the description and is used with the class
            // rid to subscribe.
            var oid = (int)HostMemory.Find(Member(description, "Events", "Changed"), "oid");
            // A constructor call with cookie 0 returns the new instance's cookie in the pointer
            // value itself.
            var cookie = (int)mem.InvokeMethod(0, Host.ClassName, null, ".18", 0);
            var raised = new List<(IntPtr Payload, int Value)>();
            // The event callback gets the subscriber's payload and a pointer to argument slots;
            // the first slot points to the int value.
            var callback = HostMemory.FunctionPointer<Mapper.InvokeMethodAsyncCallback>((payload, slots, none) =>
                raised.Add((payload, Marshal.ReadInt32(Marshal.ReadIntPtr(slots)))));

            // A second subscription under the same key 7 is refused even with a different payload.
            Assert.True(Mapper.InvokeAddHandler(cookie, rid, oid, 7, (IntPtr)55, callback));
            Assert.False(Mapper.InvokeAddHandler(cookie, rid, oid, 7, (IntPtr)56, callback));
            // Adding 2 to 0 raises Changed with 2; after removal the next Add raises nothing, so
            // one call is recorded.
            mem.InvokeMethod(cookie, Host.ClassName, "Add", ".18", 2);
            Assert.True(Mapper.InvokeRemoveHandler(cookie, rid, oid, 7));
            mem.InvokeMethod(cookie, Host.ClassName, "Add", ".18", 2);

            Assert.Equal(((IntPtr)55, 2), raised.Single());
        }

        [Fact]
        public void FreeObjectReleasesAnInstanceOnce()
        {
            using var mem = new HostMemory();
            var cookie = Host.NewCounter(mem, 0);

            Assert.True(mem.FreeObject(cookie, Host.ClassName));
            // A second free of the same cookie returns false.
            Assert.False(mem.FreeObject(cookie, Host.ClassName));
        }

        [Fact]
        public void PingCallsBackWithThePromiseAndZero()
        {
            // The result starts at 1 so the test can tell the callback really wrote zero.
            var answer = (IntPtr.Zero, (IntPtr)1);
            Mapper.Ping(IntPtr.Zero, (IntPtr)4, HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, result) => answer = (promise, result)));

            Assert.Equal(((IntPtr)4, IntPtr.Zero), answer);
        }
    }
}
