/*
 * Loads the example's Counter through the bridge for the tests, as the host does, and captures
 * console output for the tests that check what the bridge prints. LoadAndMap depends on the
 * LoadAndMapEx callback running before the call returns, since it returns the captured pair right
 * away. NewCounter maps the class first, then calls the constructor and returns the cookie.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NativeHost;
using xcorebridge;
using Xunit;

// The tests share the dispatcher, the expression cache and the log callback.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace xcorebridge.Tests
{
    /// <summary>
    /// Loads the example's Counter through the bridge, as the host does, for the tests that call it.
    /// </summary>
    static class Host
    {
        public const string ClassName = "NativeHost.Counter";

        public static string AssemblyPath => typeof(Counter).Assembly.Location;

        public static (IntPtr Promise, IntPtr Table) LoadAndMap(HostMemory mem, string className)
        {
            // Stays (zero, zero) if the callback has not run by the time LoadAndMapEx returns.
            var answer = (IntPtr.Zero, IntPtr.Zero);
            Mapper.LoadAndMapEx(mem.Map(("path", Path.GetDirectoryName(AssemblyPath)), ("assemblyFile", Path.GetFileName(AssemblyPath)), ("className", className)),
                (IntPtr)5, HostMemory.FunctionPointer<ResponseDelegateVMap>((promise, table) => answer = (promise, table)));
            return answer;
        }

        public static List<KeyValuePair<string, object>> Describe(HostMemory mem)
        {
            return HostMemory.ReadMap(HostMemory.ReadTable(LoadAndMap(mem, ClassName).Table).Result);
        }

        public static int NewCounter(HostMemory mem, int start)
        {
            Describe(mem);
            // A null method with cookie 0 asks for a constructor; the pointer value returned is
            // the new instance's cookie.
            return (int)mem.InvokeMethod(0, ClassName, null, ".18", start);
        }

        public static string CaptureConsole(Action action)
        {
            var previous = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that an exception from the action cannot leave Console
                // redirected for later tests.
                Console.SetOut(previous);
            }
            return captured.ToString();
        }
    }
}
