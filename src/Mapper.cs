/*
 * Lets a native host create, call and free .NET objects, wire their events and load assemblies and
 * classes, all through flat pointer-and-length arguments. Each call decodes its strings, resolves
 * a RuntimeInfo from Dispatcher.Instance, finds the live object by its cookie, and runs a delegate
 * from ExpressionCache that reads the argument buffer and returns a result pointer. Class loading
 * reflects a type once, caches the metadata on its RuntimeInfo and returns it to the host as
 * nested key-value lists. SetServiceCall must run first for any logging to reach the host. Most
 * entry points catch every exception, log it and return zero or false.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using xcorebridge.Expressions;
using xcorebridge.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using System.Linq.Expressions;
using System.Globalization;

namespace xcorebridge
{
    public static class Mapper
    {
        /// <summary>
        /// Host callback that carries log messages. It stays null until SetServiceCall receives a
        /// nonzero pointer, and while it is null InvokeLog sends nothing.
        /// </summary>
        static InvokeServiceCall _serviceCall;
        /// <summary>
        /// Starts at Fail (0), the enum default, so only Fail messages would pass until
        /// SetServiceCall sets a level.
        /// </summary>
        static Log _logLevel;

        /// <summary>
        /// Service code passed as the first argument of the host callback when the payload is a log
        /// message.
        /// </summary>
        public static readonly int ServiceLevel_Log = 0;

        /// <summary>
        /// Ordered by verbosity. A message is sent when its level is at or below the configured
        /// level. With Debug (1) configured, Fail and Debug pass and Trace and All are dropped.
        /// Every message in this class uses All, so the host sees them only at level 3 or higher.
        /// </summary>
        public enum Log
        {
            Fail = 0,
            Debug = 1,
            Trace = 2,
            All = 3
        }

        /// <summary>
        /// Shape of the native function behind SetServiceCall's pointer: service code, log level
        /// and a pointer to a results table.
        /// </summary>
        public delegate void InvokeServiceCall(int serviceLevel, Log parameter, IntPtr value);
        /// <summary>
        /// Shape of the native completion callback. The promise handle is passed back unchanged,
        /// and one of the two result slots is zero depending on success.
        /// </summary>
        public delegate void InvokeMethodAsyncCallback(IntPtr promise, IntPtr resultSuccess, IntPtr resultError);

        /// <summary>
        /// Formats the message with the invariant culture, wraps it as the single entry keyed 0 in
        /// a results table, hands it to the host and frees it afterwards. Every exception is
        /// swallowed, so a logging failure never changes what the calling entry point returns.
        /// </summary>
        public static void InvokeLog(Log level, FormattableString message)
        {
            try
            {
                // Filtering happens before any allocation. With _logLevel at Debug (1), an All (3)
                // message returns here because 3 > 1.
                if (level > _logLevel)
                    return;

                if (_serviceCall != null)
                {
                    // Collects the native blocks allocated while the message is written, so they
                    // go to CreateTableOfResults together with the table.
                    var freeList = new List<IntPtr>();

                    var resultPtr = Interop.CreateTableOfResults(
                        Interop.WriteKvp(0, message.ToString(CultureInfo.InvariantCulture), freeList), freeList, false, false);

                    _serviceCall.Invoke(ServiceLevel_Log, level, resultPtr);

                    // Freed as soon as the synchronous host call returns, so the host must copy
                    // anything it needs during the call and must not keep the pointer.
                    Interop.FreeTableOfResults(resultPtr, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Synchronous call of a method or constructor. A zero method length selects the
        /// constructor path in InvokeMethodInternal. The result is whatever pointer the cached
        /// delegate produces, or zero after any exception.
        /// </summary>
        public static IntPtr InvokeMethod(
            int cookie,
            int lenType, IntPtr ptrType,
            int lenMethod, IntPtr ptrMethod,
            int lenOverloadId, IntPtr ptrOverloadId,
            int lenParams, IntPtr ptrParameters)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethod)} start");

                var type = Interop.ReadRawStringW(lenType, ptrType);
                // A null method, not an empty string, is what InvokeMethodInternal takes as the
                // constructor request.
                var method = lenMethod == 0 ? null : Interop.ReadRawStringW(lenMethod, ptrMethod);
                // An absent overload id becomes the empty string, never null, before it reaches
                // the ExpressionCache lookup.
                var overloadId = lenOverloadId == 0 ? "" : Interop.ReadRawStringW(lenOverloadId, ptrOverloadId);

                // Here the class is resolved by its name string. The event entry points resolve it
                // by the integer rid instead.
                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(type);
                return InvokeMethodInternal(runtimeInfo, cookie, type, method, overloadId, lenParams, ptrParameters);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethod)} end");

            }
        }

        /// <summary>
        /// Builds a handler that forwards the event to the native callback together with the
        /// payload pointer, compiles it and attaches it to the object found by cookie. The eventOid
        /// and hash pair identifies the subscription, and InvokeRemoveHandler needs the same pair
        /// to detach it.
        /// </summary>
        public static bool InvokeAddHandler(
            int cookie, int rid, int eventOid, int hash,
            IntPtr payload,
            IntPtr ptrCallback)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeAddHandler)} start");

                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(rid);

                var instanceInfo = runtimeInfo.GetInstance(cookie);

                var eventInfo = runtimeInfo.GetEventByOid(eventOid).EventInfo;

                var expr = ExpressionInterop.BuildEventInvoke(eventInfo, payload, ptrCallback);

                // The compiled delegate instance is the one kept in EventPayload. Detaching later
                // needs this exact instance, because a newly compiled copy would not match the
                // attached handler.
                var lambda = expr.Compile();

                var eventPayload = new EventPayload(hash, lambda);
                // The subscription is recorded before it is attached. If AddSubscription refuses
                // a duplicate eventOid and hash, nothing is attached, so the event never receives
                // an untracked handler.
                if (!instanceInfo.AddSubscription(eventOid, hash, eventPayload))
                    return false;

                eventInfo.AddEventHandler(instanceInfo.Instance, lambda);

                return true;
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return false;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeAddHandler)} end");
            }
        }

        /// <summary>
        /// Looks up the stored subscription by eventOid and hash and detaches the same delegate
        /// instance that InvokeAddHandler attached. RemoveSubscription runs before the detach. Any
        /// failure, such as an unknown cookie, rid or pair, returns false.
        /// </summary>
        public static bool InvokeRemoveHandler(
            int cookie, int rid, int eventOid, int hash)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeRemoveHandler)} start");

                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(rid);

                var instanceInfo = runtimeInfo.GetInstance(cookie);

                var eventInfo = runtimeInfo.GetEventByOid(eventOid).EventInfo;

                var eventPayload = instanceInfo.RemoveSubscription(eventOid, hash);

                eventInfo.RemoveEventHandler(instanceInfo.Instance, eventPayload.EventHandler);

                return true;
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return false;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeRemoveHandler)} end");
            }
        }

        /// <summary>
        /// Starts an asynchronous method call and returns at once. True means only that the call
        /// was started, and the result or error arrives later through the callback with the payload
        /// pointer. On a false return the callback is never called.
        /// </summary>
        public static bool InvokeMethodAsync(
            int cookie,
            int lenType, IntPtr ptrType,
            int lenMethod, IntPtr ptrMethod,
            int lenOverloadId, IntPtr ptrOverloadId,
            int lenParams, IntPtr ptrParameters,
            IntPtr payload,
            IntPtr ptrCallback)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodAsync)} start");

                var type = Interop.ReadRawStringW(lenType, ptrType);
                var method = lenMethod == 0 ? null : Interop.ReadRawStringW(lenMethod, ptrMethod);
                var overloadId = lenOverloadId == 0 ? "" : Interop.ReadRawStringW(lenOverloadId, ptrOverloadId);

                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(type);
                // A pointer that cannot be converted throws, and the catch below turns that into
                // false.
                var cb = Marshal.GetDelegateForFunctionPointer<InvokeMethodAsyncCallback>(ptrCallback);

                if (cb == null)
                    return false;

                if (cookie != 0 && method == null)
                    return false;

                // There is no constructor path here, so a call without a method name is refused.
                if (method == null)
                    return false;

                // Not awaited. InvokeMethodInternalAsync is async void, so this returns at the
                // first await, and any later failure is logged and sent to the callback.
                InvokeMethodInternalAsync(runtimeInfo, cookie, type, method, overloadId, lenParams, ptrParameters, payload, cb);
                return true;
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return false;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodAsync)} end");
            }
        }

        /// <summary>
        /// Runs on whatever context the awaited task resumes on, so the callback may fire on a
        /// thread other than the caller's. On failure the error goes to the log, and the callback
        /// gets a zero result and the exception text, as a string, in the error slot.
        /// </summary>
        public static async void InvokeMethodInternalAsync(RuntimeInfo runtimeInfo, int cookie, string type, string method, string overloadId, int lenParams, IntPtr ptrParameters, IntPtr payload, InvokeMethodAsyncCallback callback)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodInternalAsync)} start");

                // With cookie 0 no instance is looked up and null goes to the delegate as the
                // target, which is the static-member case.
                var instanceInfo = default(InstanceInfo);
                if (cookie != 0)
                    instanceInfo = runtimeInfo.GetInstance(cookie);

                // The cached asynchronous delegate also receives the payload pointer, and awaiting
                // it gives the result pointer that goes to the callback.
                var result = await ExpressionCache.Instance.GetMethodDelegateAsync(runtimeInfo, method, overloadId)
                            .Invoke(instanceInfo?.Instance, lenParams, ptrParameters, payload);

                // On success the error slot is always zero.
                callback(payload, result, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                // The exception text is written into a native string for the error slot, and the
                // result slot is zero.
                callback(payload, IntPtr.Zero, ExpressionInterop.WriteString($"{ex}"));
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodInternalAsync)} end");
            }
        }

        /// <summary>
        /// Reads a property value. A zero property length gives null, and InvokePropertyInternal
        /// then returns zero without touching the cache. The parameter buffer is forwarded for
        /// properties that take parameters, which the metadata lists under Parameters.
        /// </summary>
        public static IntPtr InvokePropertyGet(
            int cookie,
            int lenType, IntPtr ptrType,
            int lenProperty, IntPtr ptrProperty,
            int lenOverloadId, IntPtr ptrOverloadId,
            int lenParams, IntPtr ptrParameters)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertyGet)} start");

                var type = Interop.ReadRawStringW(lenType, ptrType);
                var property = lenProperty == 0 ? null : Interop.ReadRawStringW(lenProperty, ptrProperty);
                var overloadId = lenOverloadId == 0 ? "" : Interop.ReadRawStringW(lenOverloadId, ptrOverloadId);

                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(type);
                return InvokePropertyInternal(runtimeInfo, cookie, type, property, true, overloadId, lenParams, ptrParameters);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertyGet)} end");
            }
        }

        /// <summary>
        /// Same path as InvokePropertyGet with isGet false. The setter delegate takes only the
        /// instance and the parameter buffer, so the value to assign has to travel inside that
        /// buffer.
        /// </summary>
        public static IntPtr InvokePropertySet(
            int cookie,
            int lenType, IntPtr ptrType,
            int lenProperty, IntPtr ptrProperty,
            int lenOverloadId, IntPtr ptrOverloadId,
            int lenParams, IntPtr ptrParameters)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertySet)} start");

                var type = Interop.ReadRawStringW(lenType, ptrType);
                var property = lenProperty == 0 ? null : Interop.ReadRawStringW(lenProperty, ptrProperty);
                var overloadId = lenOverloadId == 0 ? "" : Interop.ReadRawStringW(lenOverloadId, ptrOverloadId);

                var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(type);
                return InvokePropertyInternal(runtimeInfo, cookie, type, property, false, overloadId, lenParams, ptrParameters);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertySet)} end");
            }
        }

        /// <summary>
        /// Shared by the property getter and setter. It resolves the instance from the cookie, or
        /// uses null for cookie 0, then calls the delegate that ExpressionCache keys by class,
        /// property name and overload id.
        /// </summary>
        public static IntPtr InvokePropertyInternal(RuntimeInfo runtimeInfo, int cookie, string type, string property, bool isGet, string overloadId, int lenParams, IntPtr ptrParameters)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertyInternal)} start");

                if (property == null)
                    return IntPtr.Zero;

                var instanceInfo = default(InstanceInfo);
                if (cookie != 0)
                    instanceInfo = runtimeInfo.GetInstance(cookie);

                // isGet picks the getter or the setter delegate, and both are called the same way.
                var computedFunction = isGet
                                        ? ExpressionCache.Instance.GetPropertyGetDelegate(runtimeInfo, property, overloadId)
                                        : ExpressionCache.Instance.GetPropertySetDelegate(runtimeInfo, property, overloadId);

                return computedFunction(instanceInfo?.Instance, lenParams, ptrParameters);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokePropertyInternal)} end");
            }
        }

        /// <summary>
        /// Handles three cases. A nonzero cookie without a method returns zero. A missing method
        /// constructs a new object. Otherwise the method runs on the cookie's instance, or on null
        /// for cookie 0. For example, cookie 0 with a null method and overload "" calls the
        /// constructor cached under ""; the new object is registered and its cookie comes back.
        /// </summary>
        public static IntPtr InvokeMethodInternal(
            RuntimeInfo runtimeInfo,
            int cookie, string type, string method, string overloadId,
            int lenParams, IntPtr ptrParameters)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodInternal)} start");

                if (cookie != 0 && method == null)
                    return IntPtr.Zero;


                if (method == null)
                {
                    var response = ExpressionCache.Instance.GetConstructor(runtimeInfo, overloadId).Invoke(lenParams, ptrParameters);
                    // The returned pointer is the cookie number itself, not a memory address. The
                    // host passes it back as cookie in later calls and to FreeObject.
                    return (IntPtr)runtimeInfo.AddOrUpdate(response);
                }

                var instanceInfo = default(InstanceInfo);
                if (cookie != 0)
                    instanceInfo = runtimeInfo.GetInstance(cookie);


                return ExpressionCache.Instance.GetMethodDelegate(runtimeInfo, method, overloadId)
                            .Invoke(instanceInfo?.Instance, lenParams, ptrParameters);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InvokeMethodInternal)} end");
            }

        }

        /// <summary>
        /// Releases the object registered under cookie for the named class. It returns what
        /// RemoveInstance reports, or false after an exception.
        /// </summary>
        public static bool FreeObject(
            int cookie,
            int lenType, IntPtr ptrType)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(FreeObject)} start");

                var type = Interop.ReadRawStringW(lenType, ptrType);

                return FreeObjectInternal(cookie, type);

            }
            catch(Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return false;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(FreeObject)} end");
            }
        }

        /// <summary>
        /// Has no exception handling of its own. Through FreeObject, failures become false, but
        /// direct callers get the exception.
        /// </summary>
        public static bool FreeObjectInternal(int cookie, string type)
        {
            var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(type);
            return runtimeInfo.RemoveInstance(cookie);
        }

        /// <summary>
        /// Ignores ptrData and completes the promise at once with a zero result, which gives the
        /// host a round trip through the callback with no real work.
        /// </summary>
        public static void Ping(IntPtr ptrData, IntPtr promise, IntPtr ptrCallback)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(Ping)} start");


                var cb = Marshal.GetDelegateForFunctionPointer<ResponseDelegateVMap>(ptrCallback);
                if (cb == null)
                    return;

                cb(promise, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(Ping)} end");
            }
        }

        /// <summary>
        /// Reads the start-up request and returns a results table. An unreadable map gives an error
        /// table, like an exception from the start-up itself.
        /// </summary>
        public static IntPtr Initialize(IntPtr ptrData)
        {
            // The log call is outside any try, but InvokeLog swallows its own failures.
            InvokeLog(Log.All, $"{nameof(Initialize)} start");

            var hasError = false;

            ICollection<KeyValuePair<string, object>> response;
            try
            {
                // Failures from InitializeInternal come back as an "error" entry in a normal
                // table. This catch covers reading the map, casting it to a collection and
                // anything else thrown from the call.
                response = InitializeInternal((ICollection<KeyValuePair<string, object>>)Interop.ReadMapAsObject(ptrData));
            }
            catch (Exception ex)
            {
                // The error table has one entry: the exception type name as key and the full
                // exception text as value. hasError marks the table so the host can tell it from a
                // normal response.
                response = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(ex.GetType().Name, ex.ToString()) };
                hasError = true;
            }

            var freeList = new List<IntPtr>();

            return Interop.CreateTableOfResults(Interop.WriteMap(response, freeList), freeList, true, hasError);
        }

        /// <summary>
        /// Installs the log and service callback. A zero pointer clears it and gives false. The log
        /// level is updated only when the pointer converts to a delegate, and on false it keeps its
        /// previous value.
        /// </summary>
        public static bool SetServiceCall(int logLevel, IntPtr serviceCallDelegate)
        {
            // A zero pointer gives null here without calling the marshaller.
            _serviceCall = serviceCallDelegate == IntPtr.Zero ? null :
                Marshal.GetDelegateForFunctionPointer<InvokeServiceCall>(serviceCallDelegate);

            if (_serviceCall == null)
                return false;

            // The integer is cast without a range check. A value of 5 lets every level through
            // because all levels are at most 3, and -1 blocks even Fail.
            _logLevel = (Log)logLevel;

            return true;
        }

        /// <summary>
        /// Loads the assembly at path plus assemblyFile into the default load context, finds
        /// className, and runs its public static methodName with no arguments, discarding any
        /// return value. Success gives an empty list, and each failure gives a single "error"
        /// entry. The outer catch, which returns an empty list, covers only the key lookups before
        /// the inner try.
        /// </summary>
        static ICollection<KeyValuePair<string, object>> InitializeInternal(ICollection<KeyValuePair<string, object>> input)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(InitializeInternal)} start");

                var pathKey = input.FirstOrDefault(kvp => kvp.Key == "path");
                var assemblyFileKey = input.FirstOrDefault(kvp => kvp.Key == "assemblyFile");
                var classNameKey = input.FirstOrDefault(kvp => kvp.Key == "className");
                var methodNameKey = input.FirstOrDefault(kvp => kvp.Key == "methodName");

                // A key that is missing or not mapped to a string gives null.
                string path = IsDefault(pathKey) ? null : pathKey.Value as string;
                string assemblyFile = IsDefault(assemblyFileKey) ? null : assemblyFileKey.Value as string;
                string className = IsDefault(classNameKey) ? null : classNameKey.Value as string;
                string methodName = IsDefault(methodNameKey) ? null : methodNameKey.Value as string;

                var output = new List<KeyValuePair<string, object>>();
                var errorKey = "error";

                try
                {
                    // A null path or file name makes Path.Combine throw, and the catch below turns
                    // that into an error entry.
                    var fileName = Path.Combine(path, assemblyFile);
                    var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(fileName);
                    if (assembly == null)
                    {
                        output.Add(new KeyValuePair<string, object>(errorKey, $"Cannot load the specified assembly"));
                        return output;
                    }

                    // Types are matched by namespace, a dot and the simple name. Class Foo in
                    // namespace A.B matches "A.B.Foo". A nested type matches under its own
                    // namespace and name, without the outer class, a type with no namespace needs
                    // a leading dot, as in ".Foo", and generic names carry their arity suffix, as
                    // in "List`1".
                    var type = assembly.GetTypes().Where(t => $"{t.Namespace}.{t.Name}" == className).FirstOrDefault();
                    if (type == null)
                    {
                        output.Add(new KeyValuePair<string, object>(errorKey, $"Cannot find the specified type"));
                        return output;
                    }
                    // Looking up by name alone throws AmbiguousMatchException when the method is
                    // overloaded, and that exception ends up as an error entry.
                    var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                    if (method == null)
                    {
                        output.Add(new KeyValuePair<string, object>(errorKey, $"Cannot find the specified static method"));
                        return output;
                    }

                    // A method that takes parameters makes Invoke throw a parameter-count error,
                    // which ends up as an error entry.
                    method.Invoke(null, new object[] { });
                }
                catch (Exception ex)
                {
                    // An exception thrown inside the invoked method arrives wrapped in a
                    // TargetInvocationException, and its full text, including the inner exception,
                    // is what the host receives.
                    output.Add(new KeyValuePair<string, object>(errorKey, $"{ex}"));
                    return output;
                }

                return output;
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return new List<KeyValuePair<string, object>>();
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(InitializeInternal)} end");
            }
        }

        /// <summary>
        /// Synchronous form of class loading. Unlike Initialize, a map that cannot be read gives a
        /// zero pointer rather than an error table. An exception from LoadInternal becomes a
        /// one-entry table flagged hasError.
        /// </summary>
        public static IntPtr LoadClass(IntPtr ptrData)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(LoadClass)} start");
                
                var dict = (ICollection<KeyValuePair<string, object>>)Interop.ReadMapAsObject(ptrData);

                var hasError = false;
                ICollection<KeyValuePair<string, object>> response;

                try
                {
                    response = LoadInternal(dict);
                }
                catch (Exception ex)
                {
                    response = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(ex.GetType().Name, ex.ToString()) };
                    hasError = true;
                }

                var freeList = new List<IntPtr>();

                return Interop.CreateTableOfResults(Interop.WriteMap(response, freeList), freeList, true, hasError);
            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                return IntPtr.Zero;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(LoadClass)} end");

            }
        }

        /// <summary>
        /// Finds the class either by an integer "rid" or by a "loadableName" string, with rid
        /// taking priority. The first load reflects the type and caches the metadata on the
        /// RuntimeInfo, and later loads reuse it. Expected failures return an "error" entry, and
        /// anything else is logged and rethrown.
        /// </summary>
        static ICollection<KeyValuePair<string, object>> LoadInternal(ICollection<KeyValuePair<string, object>> input)
        {
            try
            {
                InvokeLog(Log.All, $"{nameof(LoadInternal)} start");

                var errorKey = "error";

                string className;
                RuntimeInfo runtimeInfo;
                Type clrType;

                var ridKey = input.FirstOrDefault(kvp => kvp.Key == "rid");

                if (!IsDefault(ridKey))
                {
                    // This is an unboxing cast, so the value must be a boxed int exactly. A boxed
                    // long throws InvalidCastException, which is rethrown below and becomes
                    // LoadClass's error table.
                    var rid = (int)ridKey.Value;

                    runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(rid);

                    if (runtimeInfo == null)
                    {
                        var result = new List<KeyValuePair<string, object>>();
                        result.Add(new KeyValuePair<string, object>(errorKey, "The oid was not found"));
                        return result;
                    }

                    className = runtimeInfo.LoadableName;
                    clrType = runtimeInfo.ClrType;
                }
                else
                {

                    var classNameKey = input.FirstOrDefault(kvp => kvp.Key == "loadableName");
                    className = IsDefault(classNameKey) ? null : classNameKey.Value as string;

                    if (string.IsNullOrEmpty(className))
                    {
                        var result = new List<KeyValuePair<string, object>>();
                        result.Add(new KeyValuePair<string, object>(errorKey, "The class name is null or empty"));
                        return result;
                    }

                    // When no RuntimeInfo exists for the name, or it has no CLR type yet,
                    // Type.GetType is tried. For a name without an assembly, that searches only
                    // the calling assembly and the core library.
                    runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(className);

                    clrType = runtimeInfo?.ClrType;
                    if (clrType == null)
                        clrType = Type.GetType(className);
                }


                try
                {
                    if (clrType == null)
                    {
                        var error = new List<KeyValuePair<string, object>>();
                        error.Add(new KeyValuePair<string, object>(errorKey, $"Type.GetType could not load the specified type {className}"));
                        return error;
                    }

                    InfoType item;
                    // The cached metadata wins when present, and ClrType is assigned only on this
                    // first reflection.
                    if (runtimeInfo.Metadata == null)
                    {
                        var typeLookup = new TypeLookup();
                        // Each reflection starts with a new TypeLookup.
                        item = Reflectifier.GetInfoType(clrType, typeLookup);
                        runtimeInfo.Metadata = item;
                        runtimeInfo.ClrType = clrType;
                    }
                    else
                    {
                        item = runtimeInfo.Metadata;
                    }

                    return GetDictionaryFor(runtimeInfo, item, null);
                }
                catch (Exception ex)
                {
                    var error = new List<KeyValuePair<string, object>>();
                    error.Add(new KeyValuePair<string, object>(errorKey, $"{ex}"));
                    return error;
                }

            }
            catch (Exception ex)
            {
                InvokeLog(Log.All, $"{ex}");
                // The rethrow lets LoadClass build the flagged error table, and the finally still
                // logs the end.
                throw;
            }
            finally
            {
                InvokeLog(Log.All, $"{nameof(LoadInternal)} end");
            }
        }

        /// <summary>
        /// Callback form of assembly and class loading. It runs LoadAndMapInternal and calls the
        /// callback on the calling thread before returning.
        /// </summary>
        public static void LoadAndMapEx(IntPtr ptrData, IntPtr promise, IntPtr ptrCallback)
        {
            Dispatch(ptrData, promise, ptrCallback, LoadAndMapInternal);
        }

        /// <summary>
        /// Flattens reflected metadata into nested key-value lists. The top level holds scalar
        /// facts, then Constructors, Properties, Methods and Events, each keyed by member name.
        /// Lists are used rather than dictionaries, so overloads with the same name are all kept
        /// and are told apart by OverloadId, the value the Invoke entry points expect. Type codes
        /// are sent as ints.
        /// </summary>
        static IList<KeyValuePair<string, object>> GetDictionaryFor(RuntimeInfo runtimeInfo, InfoType item, TypeLookup lookup)
        {
            var result = new List<KeyValuePair<string, object>>();
            result.Add(new KeyValuePair<string, object>("Name", item.Name));
            result.Add(new KeyValuePair<string, object>("rid", runtimeInfo.Rid));
            result.Add(new KeyValuePair<string, object>("Namespace", item.Namespace));
            result.Add(new KeyValuePair<string, object>("LoadableName", item.LoadableName));
            result.Add(new KeyValuePair<string, object>("TypeCode", (int)item.TypeCode));
            result.Add(new KeyValuePair<string, object>("IsDelegate", item.IsDelegate));
            result.Add(new KeyValuePair<string, object>("IsArrayOrCollection", item.IsArrayOrCollection));

            var constructors = new List<KeyValuePair<string, object>>();
            // Each constructor entry has the same parameter shape that FillWithMethod produces for
            // methods.
            foreach (var c in item.Constructors)
            {
                var infoConstructor = new List<KeyValuePair<string, object>>();
                infoConstructor.Add(new KeyValuePair<string, object>("Name", c.Name));
                infoConstructor.Add(new KeyValuePair<string, object>("oid", c.Oid));
                infoConstructor.Add(new KeyValuePair<string, object>("OverloadId", c.OverloadId));

                var cParameters = new List<KeyValuePair<string, object>>();

                foreach (var p in c.Parameters)
                {
                    var param = new List<KeyValuePair<string, object>>();
                    param.Add(new KeyValuePair<string, object>("Name", p.Name));
                    param.Add(new KeyValuePair<string, object>("oid", p.Oid));
                    param.Add(new KeyValuePair<string, object>("LoadableName", p.Type.LoadableName));
                    param.Add(new KeyValuePair<string, object>("TypeCode", (int)p.Type.TypeCode));
                    param.Add(new KeyValuePair<string, object>("IsDelegate", p.Type.IsDelegate));
                    param.Add(new KeyValuePair<string, object>("IsArrayOrCollection", p.Type.IsArrayOrCollection));
                    // Parameters are keyed by their own names, and their order in the list follows
                    // the metadata.
                    cParameters.Add(new KeyValuePair<string, object>(p.Name, param));
                }

                infoConstructor.Add(new KeyValuePair<string, object>("Parameters", cParameters));
                infoConstructor.Add(new KeyValuePair<string, object>("IsStatic", c.IsStatic));
                constructors.Add(new KeyValuePair<string, object>(c.Name, infoConstructor));
            }

            var properties = new List<KeyValuePair<string, object>>();
            foreach (var p in item.Properties)
            {
                var infoProp = new List<KeyValuePair<string, object>>();
                infoProp.Add(new KeyValuePair<string, object>("Name", p.Name));
                infoProp.Add(new KeyValuePair<string, object>("oid", p.Oid));
                infoProp.Add(new KeyValuePair<string, object>("LoadableName", p.PropertyType.LoadableName));
                infoProp.Add(new KeyValuePair<string, object>("TypeCode", (int)p.PropertyType.TypeCode));
                infoProp.Add(new KeyValuePair<string, object>("IsDelegate", p.PropertyType.IsDelegate));
                infoProp.Add(new KeyValuePair<string, object>("IsArrayOrCollection", p.PropertyType.IsArrayOrCollection));
                infoProp.Add(new KeyValuePair<string, object>("IsStatic", p.IsStatic));
                infoProp.Add(new KeyValuePair<string, object>("CanRead", p.CanRead));
                infoProp.Add(new KeyValuePair<string, object>("CanWrite", p.CanWrite));
                infoProp.Add(new KeyValuePair<string, object>("OverloadId", p.OverloadId));

                var pParameters = new List<KeyValuePair<string, object>>();

                // Property parameters use the same six-field shape as method parameters.
                foreach (var pp in p.Parameters)
                {
                    var param = new List<KeyValuePair<string, object>>();
                    param.Add(new KeyValuePair<string, object>("Name", pp.Name));
                    param.Add(new KeyValuePair<string, object>("oid", pp.Oid));
                    param.Add(new KeyValuePair<string, object>("LoadableName", pp.Type.LoadableName));
                    param.Add(new KeyValuePair<string, object>("TypeCode", (int)pp.Type.TypeCode));
                    param.Add(new KeyValuePair<string, object>("IsDelegate", pp.Type.IsDelegate));
                    param.Add(new KeyValuePair<string, object>("IsArrayOrCollection", pp.Type.IsArrayOrCollection));
                    pParameters.Add(new KeyValuePair<string, object>(pp.Name, param));
                }

                infoProp.Add(new KeyValuePair<string, object>("Parameters", pParameters));

                properties.Add(new KeyValuePair<string, object>(p.Name, infoProp));
            }

            var methods = new List<KeyValuePair<string, object>>();
            foreach (var m in item.Methods)
            {
                var mtd = FillWithMethod(m);
                methods.Add(new KeyValuePair<string, object>(m.Name, mtd));
            }

            var events = new List<KeyValuePair<string, object>>();

            foreach (var e in item.Events)
            {
                var info = new List<KeyValuePair<string, object>>();
                info.Add(new KeyValuePair<string, object>("Name", e.Name));
                info.Add(new KeyValuePair<string, object>("oid", e.Oid));
                info.Add(new KeyValuePair<string, object>("IsStatic", e.IsStatic));
                // The event's invoke method is described like any other method, which tells the
                // host the signature its handler will receive.
                var mtd = FillWithMethod(e.InvokeMethod);
                info.Add(new KeyValuePair<string, object>("InvokeMethod", mtd));
                events.Add(new KeyValuePair<string, object>(e.Name, info));
            }

            result.Add(new KeyValuePair<string, object>("Constructors", constructors));
            result.Add(new KeyValuePair<string, object>("Properties", properties));
            result.Add(new KeyValuePair<string, object>("Methods", methods));
            result.Add(new KeyValuePair<string, object>("Events", events));

            return result;
        }

        /// <summary>
        /// Builds one method entry: identity, overload id, async flag, return type facts and
        /// parameters. It is shared by the Methods and Events sections.
        /// </summary>
        private static List<KeyValuePair<string, object>> FillWithMethod(InfoMethod mtd)
        {
            var infoMtd = new List<KeyValuePair<string, object>>();
            infoMtd.Add(new KeyValuePair<string, object>("Name", mtd.Name));
            infoMtd.Add(new KeyValuePair<string, object>("oid", mtd.Oid));
            infoMtd.Add(new KeyValuePair<string, object>("OverloadId", mtd.OverloadId));
            infoMtd.Add(new KeyValuePair<string, object>("IsAsync", mtd.IsAsync));
            infoMtd.Add(new KeyValuePair<string, object>("LoadableName", mtd.ReturnType.LoadableName));

            // The async keys appear only when an async return type is known, so hosts must handle
            // their absence.
            if (mtd.AsyncReturnType != null)
            {
                infoMtd.Add(new KeyValuePair<string, object>("AsyncLoadableName", mtd.AsyncReturnType.LoadableName));
                infoMtd.Add(new KeyValuePair<string, object>("AsyncTypeCode", (int)mtd.AsyncReturnType.TypeCode));
            }

            infoMtd.Add(new KeyValuePair<string, object>("TypeCode", (int)mtd.ReturnType.TypeCode));
            infoMtd.Add(new KeyValuePair<string, object>("IsDelegate", mtd.ReturnType.IsDelegate));
            infoMtd.Add(new KeyValuePair<string, object>("IsArrayOrCollection", mtd.ReturnType.IsArrayOrCollection));

            var mParameters = new List<KeyValuePair<string, object>>();

            foreach (var p in mtd.Parameters)
            {
                var infoMtdParam = new List<KeyValuePair<string, object>>();
                infoMtdParam.Add(new KeyValuePair<string, object>("Name", p.Name));
                infoMtdParam.Add(new KeyValuePair<string, object>("oid", p.Oid));
                infoMtdParam.Add(new KeyValuePair<string, object>("LoadableName", p.Type.LoadableName));
                infoMtdParam.Add(new KeyValuePair<string, object>("TypeCode", (int)p.Type.TypeCode));
                infoMtdParam.Add(new KeyValuePair<string, object>("IsDelegate", p.Type.IsDelegate));
                infoMtdParam.Add(new KeyValuePair<string, object>("IsArrayOrCollection", p.Type.IsArrayOrCollection));

                mParameters.Add(new KeyValuePair<string, object>(p.Name, infoMtdParam));
            }

            infoMtd.Add(new KeyValuePair<string, object>("Parameters", mParameters));
            infoMtd.Add(new KeyValuePair<string, object>("IsStatic", mtd.IsStatic));
            return infoMtd;
        }

        /// <summary>
        /// Shared shape for callback-based requests: read the map, run exec and complete the
        /// promise with the table. When the callback pointer is zero, exec is never run.
        /// </summary>
        static void Dispatch(IntPtr ptrData, IntPtr promise, IntPtr ptrCallback, Func<ICollection<KeyValuePair<string, object>>, ICollection<KeyValuePair<string, object>>> exec)
        {
            // A zero pointer skips the marshaller. With no callback the request is dropped
            // silently and exec is never run.
            var cb = ptrCallback == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<ResponseDelegateVMap>(ptrCallback);

            if (cb == null)
                return;

            var hasError = false;
            var freeList = new List<IntPtr>();
            IntPtr resultMap;

            ICollection<KeyValuePair<string, object>> response;
            try
            {
                response = exec((ICollection<KeyValuePair<string, object>>)Interop.ReadMapAsObject(ptrData));
                resultMap = Interop.WriteMap(response, freeList);
            }
            catch (Exception ex)
            {
                // Reading the map, exec and writing its result all end here, and the error table
                // holds only this single entry. Blocks a failed write made stay in freeList and are
                // freed with the table.
                response = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(ex.GetType().Name, ex.ToString()) };
                hasError = true;
                resultMap = Interop.WriteMap(response, freeList);
            }

            // The error table and the normal table use the same freeList, with hasError telling
            // the host which one it is.
            var resultPtr = Interop.CreateTableOfResults(resultMap, freeList, true, hasError);

            cb(promise, resultPtr);
        }

        /// <summary>
        /// Always reflects the type again and overwrites the Metadata and ClrType on the
        /// RuntimeInfo registered under className, unlike LoadInternal, which reuses the cache. It
        /// has no exception handling, so every failure here reaches Dispatch's catch.
        /// </summary>
        public static ICollection<KeyValuePair<string, object>> LoadAndMapInternal(ICollection<KeyValuePair<string, object>> input)
        {
            var pathKey = input.FirstOrDefault(kvp => kvp.Key == "path");
            var assemblyFileKey = input.FirstOrDefault(kvp => kvp.Key == "assemblyFile");
            var classNameKey = input.FirstOrDefault(kvp => kvp.Key == "className");

            string path = IsDefault(pathKey) ? null : pathKey.Value as string;
            string assemblyFile = IsDefault(assemblyFileKey) ? null : assemblyFileKey.Value as string;
            string className = IsDefault(classNameKey) ? null : classNameKey.Value as string;

            var fileName = Path.Combine(path, assemblyFile);
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(fileName);

            // Uses the same namespace-dot-name matching as InitializeInternal. When nothing
            // matches, the null type goes on to GetInfoType.
            var type = assembly.GetTypes().Where(t => $"{t.Namespace}.{t.Name}" == className).FirstOrDefault();

            var typeLookup = new TypeLookup();

            var item = Reflectifier.GetInfoType(type, typeLookup);

            // The class is registered under the requested className string, which is the key that
            // the name-based lookups in the Invoke entry points use later.
            var runtimeInfo = Dispatcher.Instance.GetRuntimeInfo(className);
            runtimeInfo.Metadata = item;
            runtimeInfo.ClrType = type;

            // Unlike LoadInternal, this passes the TypeLookup filled during reflection.
            return GetDictionaryFor(runtimeInfo, item, typeLookup);
        }

        /// <summary>
        /// FirstOrDefault on key-value pairs returns a pair with a null key and a null value when
        /// nothing matches, and this detects that pair. A present key whose value is null is not
        /// default, because its key is not null.
        /// </summary>
        private static bool IsDefault<T>(T instance)
        {
            return EqualityComparer<T>.Default.Equals(instance, default(T));
        }
    }
}
