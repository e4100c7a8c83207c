/*
 * Declares a raw COM interface for checking, reading and setting codec parameters, each identified
 * by a Guid. Its methods return an HRESULT rather than throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace TelriRio.Agent
{
    /// <summary>
    /// Member order must follow the interface's vtable slot order, because COM dispatches calls by
    /// position.
    /// </summary>
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICodecApiRaw
    {
        [PreserveSig] int IsSupported(ref Guid api);
        [PreserveSig] int IsModifiable(ref Guid api);
        [PreserveSig] int GetParameterRange(ref Guid api,
            [MarshalAs(UnmanagedType.Struct)] out object min,
            [MarshalAs(UnmanagedType.Struct)] out object max,
            [MarshalAs(UnmanagedType.Struct)] out object step);
        /// <summary>
        /// The list comes back as a raw pointer plus a count and is not marshalled.
        /// </summary>
        [PreserveSig] int GetParameterValues(ref Guid api, out nint values, out uint count);
        [PreserveSig] int GetDefaultValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int GetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
        /// <summary>
        /// With PreserveSig, a failure comes back as a nonzero int, so callers must check it.
        /// </summary>
        [PreserveSig] int SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
    }
}
