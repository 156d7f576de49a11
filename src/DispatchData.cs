using System;

namespace xcorebridge
{
    /// <summary>
    /// A reference struct (Platform Invoke) that references a complete set of data about
    /// a JavaScript-level dispatch request, the assembly/type/method data as well as
    /// host-level memory and callback stubs/cookies.
    /// </summary>
    /// <remarks>
    /// These are actual memory pointers and handles and should not be moved
    /// or disposed while they are in use!
    /// </remarks>
    public struct DispatchData
    {
        /// <summary>
        /// Kinds are read from 64-bit slots and truncated to int.
        /// </summary>
        public ValueKind Input { get; set; }
        public ValueKind Output { get; set; }
        public string AssemblyName { get; set; }
        public string FullTypeName { get; set; }
        public string MethodName { get; set; }
        public IntPtr PromiseCookie { get; set; }
        public IntPtr PtrCallback { get; set; }
        /// <summary>
        /// Set only when the native slot holds exactly 1.
        /// </summary>
        public bool IsManualFree { get; set; }
        public IntPtr UserData1 { get; set; }
        public IntPtr UserData2 { get; set; }
        public Int64 Reserved { get; set; }
    }
}
