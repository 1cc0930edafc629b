/*
 * Declares, for COM interop, the vtable layouts of several Windows Runtime interfaces. They cover
 * the event arguments, control and information objects of a stream socket listener, the delegate
 * that reports an accepted connection, a uint-progress async operation with its progress and
 * completion delegates, a read-only map from uint keys to buffers, and boxed uint, 64-bit and
 * TimeSpan values. Each interface is declared IUnknown-based, so the runtime supplies
 * QueryInterface, AddRef and Release. The inspectable ones list GetIids, GetRuntimeClassName and
 * GetTrustLevel by hand before their own members. Every method uses PreserveSig, so it returns its
 * HRESULT as an int for the caller to check instead of throwing. The Invoke-only interfaces are
 * delegate shapes that managed code implements and hands to the runtime.
 */
using System;
using System.Runtime.InteropServices;
namespace wclCommon
{
    public static partial class wclWinRT
    {
        /// <summary>
        /// The Guid is the interface ID that QueryInterface is asked for, so it must match the
        /// runtime's IID exactly. The order of the methods below fixes the vtable slots, so members
        /// must not be reordered, inserted or removed.
        /// </summary>
        [Guid("0C472EA9-373F-447B-85B1-DDD4548803BA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IStreamSocketListenerConnectionReceivedEventArgs
        {
            /// <summary>
            /// First IInspectable slot: reports the interface IDs the object implements. The
            /// marshaller sizes the returned array from iidCount because SizeParamIndex points at
            /// parameter 0.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            /// <summary>
            /// Returns an HSTRING handle as a raw pointer, not a managed string, so the caller must
            /// turn it into text and release it with the Windows Runtime string functions.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            /// <summary>
            /// Third IInspectable slot; TrustLevel is marshalled as a 32-bit unsigned value to
            /// match the width of the native enum.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Hands back the socket for the accepted connection as an interface out parameter, so
            /// a runtime callable wrapper is created for it and held until it is collected or
            /// released with Marshal.ReleaseComObject.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Socket([MarshalAs(UnmanagedType.Interface)] out wclWinRT.IStreamSocket value);
        }

        // ------------ IStreamSocketListenerConnectionReceivedEventArgs -----------------

        [Guid("20D8C576-8D8A-4DBA-9722-A16C4D984980")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IStreamSocketListenerControl
        {
            /// <summary>
            /// These are the same three inspectable slots as in the other interfaces. They must
            /// stay first so the property accessors below land in the right vtable slots.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// A property is exposed as a get_ and put_ pair, getter first in the vtable, and the
            /// enum travels as a 32-bit value.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_QualityOfService([MarshalAs(UnmanagedType.U4)] out wclWinRT.SocketQualityOfService value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_QualityOfService([In()] [MarshalAs(UnmanagedType.U4)] wclWinRT.SocketQualityOfService value);
        }

        // ------------ IStreamSocketListenerControl -----------------

        [Guid("948BB665-2C3E-404B-B8B0-8EB249A2B0A1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IStreamSocketListenerControl2
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Booleans are marshalled as U1 because a Windows Runtime boolean is one byte; the
            /// default four-byte BOOL marshalling would read or write the wrong width.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_NoDelay([MarshalAs(UnmanagedType.U1)] out bool value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_NoDelay([In()] [MarshalAs(UnmanagedType.U1)] bool value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_KeepAlive([MarshalAs(UnmanagedType.U1)] out bool value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_KeepAlive([In()] [MarshalAs(UnmanagedType.U1)] bool value);

            /// <summary>
            /// Buffer sizes are unsigned 32-bit byte counts, so values above int.MaxValue fit here
            /// but need an explicit conversion from int in C#.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_OutboundBufferSizeInBytes([MarshalAs(UnmanagedType.U4)] out uint value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_OutboundBufferSizeInBytes([In()] [MarshalAs(UnmanagedType.U4)] uint value);

            /// <summary>
            /// The hop limit is a single byte, so the setter can only carry values from 0 to 255.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_OutboundUnicastHopLimit([MarshalAs(UnmanagedType.U1)] out byte value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_OutboundUnicastHopLimit([In()] [MarshalAs(UnmanagedType.U1)] byte value);
        }

        // ------------ IStreamSocketListenerControl2 -----------------

        [Guid("E62BA82F-A63A-430B-BF62-29E93E5633B4")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IStreamSocketListenerInformation
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// The local port comes back as an HSTRING handle rather than a number. A caller
            /// needing a numeric port must convert the handle to text, parse it, and release the
            /// handle afterwards.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_LocalPort([MarshalAs(UnmanagedType.SysInt)] out IntPtr value);
        }

        // ------------ IStreamSocketListenerInformation -----------------

        [Guid("1e466dc5-840f-54f9-b877-5e3a9f4b6c74")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUInt32AsyncOperationWithProgressCompletedHandler
        {
            /// <summary>
            /// Completion delegate with no IInspectable slots: Invoke follows directly after
            /// IUnknown. Managed code implements it and passes it to put_Completed; status carries
            /// the final AsyncStatus, which decides whether GetResults should be called.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IUint32AsyncOperationWithProgress asyncInfo, [In()] [MarshalAs(UnmanagedType.U4)] wclWinRT.AsyncStatus status);
        }

        // ------------ IUInt32AsyncOperationWithProgressCompletedHandler -----------------

        [Guid("57dc41e6-8b4d-5910-9703-d7c668436852")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUInt32BufferMapView
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Lookup, get_Size, HasKey and Split follow the map-view vtable order, specialised for
            /// uint keys and buffer values.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int Lookup([In()] [MarshalAs(UnmanagedType.U4)] uint key, [MarshalAs(UnmanagedType.Interface)] out wclWinRT.IBuffer value);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Size([MarshalAs(UnmanagedType.U4)] out uint size);

            /// <summary>
            /// The found flag is a one-byte boolean, the same as the other booleans in this file.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int HasKey([In()] [MarshalAs(UnmanagedType.U4)] uint key, [MarshalAs(UnmanagedType.U1)] out bool found);

            /// <summary>
            /// Split yields two further views of the same interface type through interface out
            /// parameters, each wrapped in its own runtime callable wrapper.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int Split([MarshalAs(UnmanagedType.Interface)] out wclWinRT.IUInt32BufferMapView firstPartition, [MarshalAs(UnmanagedType.Interface)] out wclWinRT.IUInt32BufferMapView secondPartition);
        }

        // ------------ IUInt32BufferMapView -----------------

        [Guid("513ef3af-e784-5325-a91e-97c2b8111cf3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUInt32Reference
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Unboxes a uint held in a reference object; U4 marshalling keeps the full unsigned
            /// range without sign conversion.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Value([MarshalAs(UnmanagedType.U4)] out uint value);
        }

        // ------------ IUInt32Reference -----------------

        [Guid("6755e376-53bb-568b-a11d-17239868309e")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUInt64Reference
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Value([MarshalAs(UnmanagedType.I8)] out Int64 value);
        }

        // ------------ IUInt64Reference -----------------

        [Guid("ea0fe405-d432-5ac7-9ef8-5a65e1f97d7e")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUint32AsyncOperationProgressHandler
        {
            /// <summary>
            /// Progress delegate: each report carries the current progress as a uint. Like the
            /// completion delegate, it has no IInspectable slots.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IUint32AsyncOperationWithProgress asyncInfo, [In()] [MarshalAs(UnmanagedType.U4)] uint progressInfo);
        }

        // ------------ IUint32AsyncOperationProgressHandler -----------------

        [Guid("eccb574a-c684-5572-a679-6b0842cfb57f")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IUint32AsyncOperationWithProgress
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Handlers are set with put_ and read back with get_. The runtime holds the managed
            /// handler through a COM callable wrapper, which keeps the handler object alive while
            /// it is registered.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_Progress([In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IUint32AsyncOperationProgressHandler handler);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Progress([MarshalAs(UnmanagedType.Interface)] out wclWinRT.IUint32AsyncOperationProgressHandler handler);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_Completed([In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IUInt32AsyncOperationWithProgressCompletedHandler handler);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Completed([MarshalAs(UnmanagedType.Interface)] out wclWinRT.IUInt32AsyncOperationWithProgressCompletedHandler handler);

            /// <summary>
            /// Returns the operation's uint result and is meaningful once the completion handler
            /// reports a completed status.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetResults([MarshalAs(UnmanagedType.U4)] out uint results);
        }

        // ------------ IUint32AsyncOperationWithProgress -----------------

        [Guid("33d00d41-c94f-5a61-9ab7-280dcefa0b08")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface IStreamSocketListenerConnectionReceivedEventHandler
        {
            /// <summary>
            /// Event delegate for an accepted connection: sender is the listener, and e carries the
            /// new socket through get_Socket.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IStreamSocketListener sender, [In()] [MarshalAs(UnmanagedType.Interface)] wclWinRT.IStreamSocketListenerConnectionReceivedEventArgs e);
        }

        // ------------ IStreamSocketListenerConnectionReceivedEventHandler -----------------

        [Guid("604d0c4c-91de-5c2a-935f-362f13eaf800")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        public interface ITimeSpanReference
        {
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out uint iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// The TimeSpan struct is passed without MarshalAs, so its managed layout must match
            /// the native value exactly for get_Value to fill it correctly.
            /// </summary>
            [PreserveSig()]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Value(out wclWinRT.TimeSpan value);
        }

        // ------------ ITimeSpanReference -----------------

    }
}
