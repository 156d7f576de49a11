/*
 * Static test entry points that take raw native pointers. They cover a plain call, a multiply,
 * callbacks through native function pointers that receive a promise handle, reading marshaled
 * key/value data, and generic get/set calls that log their arguments. Async results go back only
 * through the callbacks. The only memory these methods free is the result table in PassKV3.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace xcorebridge
{
	public static class TestMain
	{

        public static void Print()
		{
			Console.WriteLine($"Print [{DateTime.Now.Ticks}]");
		}

		public static int Mul(int a, int b)
		{
			return a * b;
		}

		/// <summary>
		/// Returns at once. The product reaches the native side about one second later on a
		/// continuation, passed along with the same promise handle; for example, a=6 and b=7 call
		/// the callback with 42.
		/// </summary>
		public static void MulAsyncPtr(int a, int b, IntPtr promise, IntPtr ptr)
        {
			Console.WriteLine($"MulAsync start");
            // Marshal our unmanaged function pointer as the delegate refererence (null, if the pointer is Zero)
            var funcResult = ptr == IntPtr.Zero
                ? null
                : System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<ResponseDelegate>(ptr);

            if (funcResult == null)
            {
				Console.WriteLine($"func Ptr is null");
                return;
            }

			Task.Delay(1000).ContinueWith((x) =>
			{
             	funcResult(promise, a * b);
			});

            
        }

        /// <summary>
        /// Reads count structs laid out back to back from ptr, stepping by the marshaled struct
        /// size. If that size were 16 and count were 3, the reads would happen at ptr, ptr+16 and
        /// ptr+32.
        /// </summary>
        public static void PassKV(int count, IntPtr ptr)
        {
			Console.WriteLine($"PassKV");
			var list = new List<KeyValueStrings>();
			var size = System.Runtime.InteropServices.Marshal.SizeOf<KeyValueStrings>(); 
            for(int i=0;i<count;++i)
            {
                list.Add(System.Runtime.InteropServices.Marshal.PtrToStructure<KeyValueStrings>(ptr));
				ptr+=size; // advance the pointer to next struct
            }            
        }

		public static void PassKV2(IntPtr ptr)
		{
			Console.WriteLine($"PassKV2");
			Interop.ReadMapAsObject(ptr);
        }

		/// <summary>
		/// Passes the result table to the callback. When manualFree is false, the table is freed as
		/// soon as the callback returns, so its data is not usable after that.
		/// </summary>
		public static void PassKV3(IntPtr ptrData, IntPtr promise, IntPtr ptrCallback, bool manualFree)
        {
			var allocations = new List<IntPtr>();

			Console.WriteLine($"PassKV3");
			var funcResult = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<ResponseDelegateVMap>(ptrCallback);

			var rejected = true;
			ICollection<KeyValuePair<String,Object>> result;
			try
			{
				result = Interop.ReadMapAsObject(ptrData) as ICollection<KeyValuePair<String,Object>>;
				rejected = false;
			}
			catch(Exception ex)
			{
				// On any read failure the callback still gets a map, holding one entry from the
				// exception's type name to its full text, with the rejected flag set.
				rejected = true;
				result = new Dictionary<string, object>();
				result.Add(new KeyValuePair<string, object>(ex.GetType().Name, ex.ToString()));
			}

			var mapToPass = Interop.WriteMap(result, allocations);		
			// allocations collects the blocks allocated while writing the map, so they are freed
			// together with the table.
			var dataPtr = Interop.CreateTableOfResults(mapToPass, allocations, manualFree, rejected);
			funcResult(promise, dataPtr);

			if (!manualFree)
			{
				Interop.FreeTableOfResults(dataPtr, true);
			}
		}


		public static void CallSet<T>(IntPtr userData, T input)
		{
			// Logs the user data pointer in hexadecimal and the input with its runtime type name.
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
        }

		public static T CallGet<T>(IntPtr userData)
		{
			Console.WriteLine($"CallGet({userData.ToInt64().ToString("x")})");
			throw new NotImplementedException(); 
		}

		public static T CallGetSetSame<T>(IntPtr userData, T input)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
			throw new NotImplementedException(); 
		}

		public static K CallGetSetDual<T,K>(IntPtr userData, T input)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
			throw new NotImplementedException(); 
		}


		/// <summary>
		/// Only logs and returns an already completed task.
		/// </summary>
		public static Task CallSetAsync<T>(IntPtr userData, T input)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
			return Task.CompletedTask;
        }

		public static Task<T> CallGetAsync<T>(IntPtr userData)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")})");
			throw new NotImplementedException(); 
		}

		public static Task<T> CallGetSetSameAsync<T>(IntPtr userData, T input)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
			throw new NotImplementedException(); 
		}

		public static Task<K> CallGetSetDualAsync<T,K>(IntPtr userData, T input)
		{
			Console.WriteLine($"CallSet({userData.ToInt64().ToString("x")}, {input} [{input.GetType().Name}])");
			throw new NotImplementedException(); 
		}		
    }
}
