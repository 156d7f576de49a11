/*
 * Declares the bridge's value-kind tags and the callback signatures that pass native pointers.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Loader;

namespace xcorebridge {
    public enum ValueKind
    {
        VoidKind,
        BoolKind,
        Integer32Kind,
        Uinteger32Kind,
        NumberKind,
        StringKind,
        ArrayKind,
        ObjectKind,
    }
    public delegate void PostErrorDelegate(IntPtr error);
    
    /// <summary>
    /// Results arrive either as an int or as a pointer.
    /// </summary>
    public delegate void ResponseDelegate(IntPtr promise, int result);
    public delegate void ResponseDelegateVMap(IntPtr promise, IntPtr result);
}
