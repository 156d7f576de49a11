/*
 * Drives the bridge's error, dispatch and results-table entry points the way the native host does,
 * using HostMemory for the unmanaged layout and the example's Counter as the target. One error
 * callback delegate is created once and kept alive through FunctionPointer; it appends each
 * message it gets to a static list, which every error test clears and re-registers before acting.
 * The unhandled-exception test finds Bridge's handlers through reflection and invokes them
 * directly instead of crashing the test process. The dispatch test passes each ValueKind and
 * checks what Counter.Received holds afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NativeHost;
using xcorebridge;
using Xunit;

namespace xcorebridge.Tests
{
    public class BridgeTests
    {
        static readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Static so the delegate and its function pointer stay valid across tests; each message is
        /// read as UTF-16 text.
        /// </summary>
        static readonly IntPtr _errorCallback = HostMemory.FunctionPointer<PostErrorDelegate>(error => _errors.Add(Marshal.PtrToStringUni(error)));

        [Fact]
        public void ErrorCallbackGetsTheTextAndNothingForAnEmptyMessage()
        {
            _errors.Clear();
            Bridge.RegisterErrorDelegate(_errorCallback);

            Bridge.MarshalGlobalError("the host should see this");
            Bridge.MarshalGlobalError("");

            Assert.Equal(new[] { "the host should see this" }, _errors);
        }

        [Fact]
        public void UnhandledExceptionReachesTheErrorCallbackOnce()
        {
            _errors.Clear();
            Bridge.RegisterErrorDelegate(_errorCallback);
            // Registered twice on purpose: the single message expected below shows that a repeat
            // registration does not add a second handler.
            Bridge.RegisterErrorDelegate(_errorCallback);

            // AppDomain.UnhandledException keeps its handlers in AppContext's static event field.
            var handlers = (UnhandledExceptionEventHandler)typeof(AppContext)
                .GetField("UnhandledException", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Only handlers declared by Bridge run, so the handlers the test runner has attached
            // are never invoked with this fake exception.
            foreach (var handler in handlers.GetInvocationList().Where(h => h.Method.DeclaringType == typeof(Bridge)))
                handler.DynamicInvoke(AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("nobody caught it"), true));

            Assert.Single(_errors);
            Assert.Contains("System.InvalidOperationException: nobody caught it", _errors[0]);
        }

        [Fact]
        public void DispatchRunsTheNamedMethodWithTheInputReadForItsKind()
        {
            using var mem = new HostMemory();
            object Dispatch(ValueKind kind, IntPtr data)
            {
                // Every call goes to Counter.Receive, and the value it stored is returned.
                Bridge.Dispatch(mem.DispatchData(kind, Host.AssemblyPath, Host.ClassName, "Receive"), data);
                return Counter.Received;
            }
            // A double is passed as a pointer to its 64-bit pattern, and a bool as a pointer to a
            // slot holding 1.
            var number = mem.Alloc(8);
            Marshal.WriteInt64(number, BitConverter.DoubleToInt64Bits(2.5));
            var flag = mem.Alloc(8);
            Marshal.WriteInt64(flag, 1);

            Assert.Equal("text", Dispatch(ValueKind.StringKind, mem.String("text")));
            Assert.Equal(true, Dispatch(ValueKind.BoolKind, flag));
            // Integer32 input travels in the pointer value itself, and the test expects it back as
            // a long: -7 gives -7L.
            Assert.Equal(-7L, Dispatch(ValueKind.Integer32Kind, (IntPtr)(-7)));
            // The pointer -1 has all bits set, and for Uinteger32 the test expects ulong.MaxValue.
            Assert.Equal(ulong.MaxValue, Dispatch(ValueKind.Uinteger32Kind, (IntPtr)(-1)));
            Assert.Equal(2.5, Dispatch(ValueKind.NumberKind, number));
            // A map whose entries have null keys is written as array elements, so it comes back as
            // an object array.
            Assert.Equal(new object[] { 1, "two" }, Dispatch(ValueKind.ArrayKind, mem.Map((null, 1), (null, "two"))));
            var map = (IDictionary<string, object>)Dispatch(ValueKind.ObjectKind, mem.Map(("a", 1), ("inner", new (string, object)[] { ("b", true) })));
            Assert.Equal(1, map["a"]);
            Assert.Equal(true, ((IDictionary<string, object>)map["inner"])["b"]);
            // VoidKind with a zero pointer is expected to give null.
            Assert.Null(Dispatch(ValueKind.VoidKind, IntPtr.Zero));
        }

        [Fact]
        public void FreeTableOfResultsFreesOnlyATableMarkedForManualFree()
        {
            using var mem = new HostMemory();
            // An Initialize table is expected to be marked for manual free, and freeing it should
            // print nothing.
            var marked = Mapper.Initialize(mem.Map(("path", ""), ("assemblyFile", Host.AssemblyPath), ("className", Host.ClassName), ("methodName", "Start")));
            Assert.True(HostMemory.ReadTable(marked).ManualFree);
            Assert.Equal("", Host.CaptureConsole(() => Bridge.FreeTableOfResults(marked)));

            var unmarked = "";
            var respond = HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) =>
                unmarked = Host.CaptureConsole(() => Bridge.FreeTableOfResults(table)));
            // PassKV3 with false hands the callback a table that FreeTableOfResults is expected to
            // refuse, writing "not required".
            TestMain.PassKV3(mem.Map(("a", 1)), IntPtr.Zero, respond, false);
            Assert.Contains("not required", unmarked);
        }
    }
}
