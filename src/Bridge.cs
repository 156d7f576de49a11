using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Collections.Generic;

namespace xcorebridge
{
    /// <summary>
    /// Static entry points a native host calls to register an error callback, dispatch managed
    /// calls and free result tables.
    /// </summary>
    public static class Bridge
    {
        /// <summary>
        /// Null until RegisterErrorDelegate runs; until then errors passed to MarshalGlobalError
        /// are dropped.
        /// </summary>
        private static PostErrorDelegate _errorDelegate;

        public static void RegisterErrorDelegate(IntPtr errorDelegate)
        {
            // Replaces any earlier callback; the native function pointer must stay valid for as
            // long as errors may be posted.
            _errorDelegate = Marshal.GetDelegateForFunctionPointer<PostErrorDelegate>(errorDelegate);
            // Removed first so that a second registration does not add the handler twice.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Forwards the unhandled exception text through the registered error callback.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MarshalGlobalError(e.ExceptionObject.ToString());
        }

        public static void MarshalGlobalError(Exception err)
        {
            MarshalGlobalError(err.ToString());
        }

        public static void MarshalGlobalError(string error)
        {
            // Empty messages and calls made before a callback is registered are ignored.
            if (!string.IsNullOrEmpty(error) && _errorDelegate != null)
            {
                // The string is copied to a UTF-16 buffer that exists only for the duration of the
                // callback; the native side must copy it if it needs to keep it.
                var c = Marshal.StringToHGlobalUni(error);
                _errorDelegate(c);
                // Freed right after the callback returns, so the native pointer is dangling after
                // the call.
                Marshal.FreeHGlobal(c);
            }
        }

        /// <summary>
        /// Frees the memory in the specified table pointer. Only used
        /// when the IsManuallyFree flag is set to 1.
        /// </summary>
        /// <param name="table">The table of results to be freed</param>
        public static void FreeTableOfResults(IntPtr table)
        {
            // Passing false means a table whose manual-free flag is 0 is left untouched.
            Interop.FreeTableOfResults(table, false);
        }

        /// <summary>
        /// The primary dispatch interface from the C++ code.
        /// </summary>
        /// <param name="ptrDispatchData">The dispatch data structure</param>
        /// <param name="ptrData">The input data parameters that will be provided to the method</param>
        public static void Dispatch(IntPtr ptrDispatchData, IntPtr ptrData)
        {
            // The input kind in the dispatch data decides how ptrData is read: scalar integers
            // arrive in the pointer value itself, other kinds arrive as an address.
            DispatchData dispatchData = Interop.ReadDispatchData(ptrDispatchData);

            object input = null;
            if (dispatchData.Input != ValueKind.VoidKind)
            {
                if (dispatchData.Input == ValueKind.BoolKind)
                {
                    input = Interop.ReadBool(ptrData);
                }
                else if (dispatchData.Input == ValueKind.Integer32Kind)
                {
                    // The 32-bit kinds are carried in the pointer value and are boxed as Int64 or
                    // UInt64, not as Int32.
                    input = ptrData.ToInt64();
                }
                else if (dispatchData.Input == ValueKind.Uinteger32Kind)
                {
                    // A negative pointer value reinterprets to a large unsigned number, e.g. -1
                    // becomes 18446744073709551615.
                    input = (UInt64)ptrData.ToInt64();
                }
                else if (dispatchData.Input == ValueKind.NumberKind)
                {
                    input = Interop.ReadNumber(ptrData);
                }
                else if (dispatchData.Input == ValueKind.StringKind)
                {
                    input = Interop.ReadString(ptrData);
                }
                else if (dispatchData.Input == ValueKind.ArrayKind)
                {
                    input = Interop.ReadMapAsArray(ptrData);
                }
                else if (dispatchData.Input == ValueKind.ObjectKind)
                {
                    input = Interop.ReadMapAsObject(ptrData);
                }
            }

            // The target must be static and take exactly one parameter compatible with the boxed
            // input; VoidKind and unmatched kinds still pass null.
            MethodInfo method = GetMethod(dispatchData);
            // A null method from a failed lookup throws here, as does any exception from the
            // invoked method, which is wrapped by reflection.
            method.Invoke(null, new object[1] { input });
        }

        /// <summary>
        /// A cache of MethodInfo references by loadableAssemblyName-type-method fullname
        /// </summary>
        private static Dictionary<string, MethodInfo> _methodCache = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Retrieves a specific MethodInfo reference from reflection based on simple
        /// string names of assembly, type and method. This function caches results for fast lookup
        /// on future reads.
        /// </summary>
        /// <param name="data">The dispatch data holding the assembly, type and method names</param>
        /// <returns>A MethodInfo reference (can be null if lookup fails)</returns>
        private static MethodInfo GetMethod(DispatchData data)
        {
            MethodInfo method;
            // Names are joined with no separator, so different splits of the same text share one
            // cache entry.
            string key = data.AssemblyName + data.FullTypeName + data.MethodName;
            // The cache is a plain Dictionary with no locking, so concurrent dispatches can
            // corrupt it.
            if (_methodCache.TryGetValue(key, out method))
            {
                return method;
            }

            Assembly assembly = LoadAssembly(data.AssemblyName);
            if (assembly == null)
                return null;

            Type type = assembly.GetType(data.FullTypeName);
            if (type == null)
                return null;

            // Looks up public members by name only; an overloaded name throws an ambiguity
            // exception.
            method = type.GetMethod(data.MethodName);
            if (method == null)
            {
                // Failed lookups are not cached, so each retry reloads and searches again.
                return null;
            }

            _methodCache[key] = method;
            return method;
        }

        private static Assembly LoadAssembly(string assemblyName)
        {
            try
            {
                var assemblyLoadContext = AssemblyLoadContext.Default;
                // The assembly name is treated as a file path; any load failure is sent to the
                // error callback and becomes null.
                return assemblyLoadContext.LoadFromAssemblyPath(assemblyName);
            }
            catch (Exception ex)
            {
                MarshalGlobalError(ex);
                return null;
            }
        }
    }
}
