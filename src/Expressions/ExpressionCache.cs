/*
 * Turns reflected constructors, methods and properties of a bridged type into compiled delegates
 * and keeps them, so each expression tree is built and compiled once per key. Every getter follows
 * the same path: build a string key from the type's display name and member identifiers, return a
 * stored delegate on a hit, otherwise find the first matching member in the metadata, compile it
 * through ExpressionInterop and store it. All callers share the single Instance. Its five maps are
 * separate, so a method and a property with the same key never displace each other.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using xcorebridge.Reflection;

namespace xcorebridge.Expressions
{
	public class ExpressionCache
	{
		/// <summary>
		/// The constructor is private, so this field is the only instance and the only owner of the
		/// maps below.
		/// </summary>
		public static readonly ExpressionCache Instance = new ExpressionCache();

		/// <summary>
		/// Keyed by display name plus "#" plus overload id; values build a new object from an int
		/// and a pointer.
		/// </summary>
		private Dictionary<string, Func<int, IntPtr, object>> _constructorToDelegateMap;
		private Dictionary<string, Func<object, int, IntPtr, IntPtr>> _methodToDelegateMap;
		private Dictionary<string, Func<object, int, IntPtr, IntPtr, Task<IntPtr>>> _methodToDelegateAsyncMap;
		private Dictionary<string, Func<object, int, IntPtr, IntPtr>> _propertyGetToDelegateMap;
		private Dictionary<string, Func<object, int, IntPtr, IntPtr>> _propertySetToDelegateMap;

		private ExpressionCache()
		{
			_constructorToDelegateMap = new Dictionary<string, Func<int, IntPtr, object>>();
			_methodToDelegateMap = new Dictionary<string, Func<object, int, IntPtr, IntPtr>>();
			_methodToDelegateAsyncMap = new Dictionary<string, Func<object, int, IntPtr, IntPtr, Task<IntPtr>>>();
			_propertyGetToDelegateMap = new Dictionary<string, Func<object, int, IntPtr, IntPtr>>();
			_propertySetToDelegateMap = new Dictionary<string, Func<object, int, IntPtr, IntPtr>>();
		}

		public Func<int, IntPtr, object> GetConstructor(RuntimeInfo runtimeInfo, string overloadId)
		{
			Func<int, IntPtr, object> del;

			// For example, display name "Point" and overload id "1" give the key "Point#1".
			var key = runtimeInfo.Metadata.DisplayName + "#" + overloadId;

			if (_constructorToDelegateMap.TryGetValue(key, out del))
			{
				return del;
			}

			// Only the first constructor whose OverloadId matches is used.
			var ctorInfo = runtimeInfo.Metadata.Constructors.FirstOrDefault(m => m.OverloadId == overloadId);
			if (ctorInfo == null)
			{
				// A miss is not stored, so each later call with the same key scans the metadata
				// again and returns null again.
				return null;
			}

			// Compiling the expression tree is the costly step; once the delegate is stored, the
			// same key only costs a dictionary lookup.
			del = ExpressionInterop.BuildNewObject(ctorInfo.ConstructorInfo).Compile();
			_constructorToDelegateMap[key] = del;

			return del;
		}

		public Func<object, int, IntPtr, IntPtr> GetMethodDelegate(RuntimeInfo runtimeInfo, string method, string overloadId)
		{
			Func<object, int, IntPtr, IntPtr> del;

			// Member name and overload id are joined with no separator, so "Point", "Move" and "2"
			// give "Point#Move2".
			var key = runtimeInfo.Metadata.DisplayName + "#" + method + overloadId;

			if (_methodToDelegateMap.TryGetValue(key, out del))
			{
				return del;
			}

			var methodInfo = runtimeInfo.Metadata.Methods.FirstOrDefault(m => m.Name == method && m.OverloadId == overloadId);
			if (methodInfo == null)
			{
				return null;
			}

			del = ExpressionInterop.BuildCallMethod(methodInfo.MethodInfo).Compile();
			_methodToDelegateMap[key] = del;

			return del;
		}

		public Func<object, int, IntPtr, IntPtr, Task<IntPtr>> GetMethodDelegateAsync(RuntimeInfo runtimeInfo, string method, string overloadId)
		{
			Func<object, int, IntPtr, IntPtr, Task<IntPtr>> del;

			// Uses the same key shape as the sync lookup but a separate map, so sync and async
			// delegates for one method are kept apart.
			var key = runtimeInfo.Metadata.DisplayName + "#" + method + overloadId;

			if (_methodToDelegateAsyncMap.TryGetValue(key, out del))
			{
				return del;
			}

			var methodInfo = runtimeInfo.Metadata.Methods.FirstOrDefault(m => m.Name == method && m.OverloadId == overloadId);
			if (methodInfo == null)
			{
				return null;
			}

			// Needs AsyncReturnType on the matched method to build the Task-returning delegate; a
			// plain Task (void) is handed on as null, the builder's no-value path.
			var asyncReturnType = methodInfo.AsyncReturnType.Type == typeof(void) ? null : methodInfo.AsyncReturnType.Type;
			del = ExpressionInterop.BuildCallMethodAsync(methodInfo.MethodInfo, asyncReturnType).Compile();
			_methodToDelegateAsyncMap[key] = del;

			return del;
		}

		public Func<object, int, IntPtr, IntPtr> GetPropertyGetDelegate(RuntimeInfo runtimeInfo, string property, string overloadId)
		{
			Func<object, int, IntPtr, IntPtr> del;

			// Getter and setter lookups build identical keys and stay distinct only because each
			// has its own map.
			var key = runtimeInfo.Metadata.DisplayName + "#" + property + overloadId;

			if (_propertyGetToDelegateMap.TryGetValue(key, out del))
			{
				return del;
			}

			var propertyInfo = runtimeInfo.Metadata.Properties.FirstOrDefault(m => m.Name == property && m.OverloadId == overloadId);
			if (propertyInfo == null)
			{
				return null;
			}

			del = ExpressionInterop.BuildCallPropertyGet(propertyInfo.PropertyInfo).Compile();
			_propertyGetToDelegateMap[key] = del;

			return del;
		}

		public Func<object, int, IntPtr, IntPtr> GetPropertySetDelegate(RuntimeInfo runtimeInfo, string property, string overloadId)
		{
			Func<object, int, IntPtr, IntPtr> del;

			var key = runtimeInfo.Metadata.DisplayName + "#" + property + overloadId;

			if (_propertySetToDelegateMap.TryGetValue(key, out del))
			{
				return del;
			}

			var propertyInfo = runtimeInfo.Metadata.Properties.FirstOrDefault(m => m.Name == property && m.OverloadId == overloadId);
			if (propertyInfo == null)
			{
				return null;
			}

			// The setter delegate has the same shape as the getter delegate and also returns an
			// IntPtr.
			del = ExpressionInterop.BuildCallPropertySet(propertyInfo.PropertyInfo).Compile();
			_propertySetToDelegateMap[key] = del;

			return del;
		}
	}
}
