/*
 * Tests TestMain's probes: the synchronous Mul, MulAsyncPtr, which answers through a callback
 * after a delay, and PassKV3, which sends a decoded map back through a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NativeHost;
using xcorebridge;
using Xunit;

namespace xcorebridge.Tests
{
    public class TestMainTests
    {
        [Fact]
        public void ProbesMultiplyAndCallBack()
        {
            Assert.Equal(42, TestMain.Mul(6, 7));

            var product = (IntPtr.Zero, 0);
            var done = new SemaphoreSlim(0);
            // The stopwatch shows the callback came after a delay of at least 900 milliseconds.
            var watch = Stopwatch.StartNew();
            TestMain.MulAsyncPtr(6, 7, (IntPtr)8, HostMemory.FunctionPointer<ResponseDelegate>((promise, result) =>
            {
                product = (promise, result);
                done.Release();
            }));
            Assert.True(done.Wait(5000));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
            Assert.Equal(((IntPtr)8, 42), product);
            // With a zero callback pointer, a message goes to the console instead of a call.
            Assert.Contains("func Ptr is null", Host.CaptureConsole(() => TestMain.MulAsyncPtr(6, 7, IntPtr.Zero, IntPtr.Zero)));
        }

        [Fact]
        public void PassKV3SendsTheMapBackOrARejectedTableNamingTheException()
        {
            using var mem = new HostMemory();
            var answers = new List<(bool IsError, List<KeyValuePair<string, object>> Map)>();
            var respond = HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) =>
            {
                var read = HostMemory.ReadTable(table);
                answers.Add((read.IsError, HostMemory.ReadMap(read.Result)));
            });

            // The map mixes a string, an int, a bool, a double and a nested map holding an
            // unsigned value, and it comes back unchanged.
            TestMain.PassKV3(mem.Map(("name", "bridge"), ("n", 3), ("ok", true), ("half", 0.5), ("inner", new (string, object)[] { ("u", 4u) })), IntPtr.Zero, respond, false);
            // A value kind the reader rejects gives a rejected table whose only key is the
            // exception's type name.
            TestMain.PassKV3(mem.Map(("bad", (ValueKind)9)), IntPtr.Zero, respond, false);

            Assert.False(answers[0].IsError);
            Assert.Equal("{name: \"bridge\", n: 3, ok: True, half: 0.5, inner: {u: 4}}", HostMemory.Format(answers[0].Map));
            Assert.True(answers[1].IsError);
            Assert.Equal("NotSupportedException", Assert.Single(answers[1].Map).Key);
        }
    }
}
