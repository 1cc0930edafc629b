/*
 * Declares COM interop views of Windows Runtime device enumeration, pairing, unpairing and
 * thumbnail interfaces, so managed code can call them through their raw vtables. Each interface is
 * declared as IUnknown-based, so the non-delegate ones list the three IInspectable methods first
 * and then their own members in vtable order; reordering, inserting or removing a method shifts
 * every later slot and calls the wrong native function. Every method keeps its HRESULT through
 * PreserveSig, so callers must check the returned int themselves. The asynchronous operations
 * share one flow: the caller registers a handler with put_Completed, the runtime calls the
 * handler's Invoke with the operation and its AsyncStatus, and GetResults then yields the result
 * object.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace wclCommon
{
	public static partial class wclWinRT
	{
        /// <summary>
        /// Callback for device update notifications; as a WinRT delegate it derives from IUnknown
        /// only, so Invoke is its single slot after the IUnknown methods.
        /// </summary>
        [ComImport]
        [Guid("906F1254-79AD-54FC-93C4-CDB99B437899")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceInformationUpdateEventHandler
        {
            /// <summary>
            /// The implementer returns an HRESULT to the runtime, with zero meaning success,
            /// instead of throwing across the native boundary.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDeviceWatcher sender, [In] [MarshalAs(UnmanagedType.Interface)] IDeviceInformationUpdate e);
        }
        /// <summary>
        /// Read-only, indexable collection of device information objects, read through GetAt,
        /// get_Size, IndexOf and GetMany.
        /// </summary>
        [ComImport]
        [Guid("E170688F-3495-5BF6-AAB5-9CAC17E0F10F")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceInformationVectorView
        {
            /// <summary>
            /// SizeParamIndex = 0 tells the marshaler to size the returned Guid array from
            /// iidCount, so both out values must stay in this order.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            /// <summary>
            /// The class name comes back as a raw HSTRING handle rather than a managed string;
            /// under WinRT rules the caller owns it and must release it.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// The index is zero-based and should be below the count reported by get_Size;
            /// otherwise the call returns a failing HRESULT and item is not usable.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetAt([In] [MarshalAs(UnmanagedType.U4)] UInt32 index, [MarshalAs(UnmanagedType.Interface)] out IDeviceInformation item);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Size([MarshalAs(UnmanagedType.U4)] out UInt32 size);

            /// <summary>
            /// The found flag is marshaled as one byte to match the WinRT boolean; index carries
            /// meaning only when found is true.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int IndexOf([In] [MarshalAs(UnmanagedType.Interface)] IDeviceInformation item, [MarshalAs(UnmanagedType.U4)] out UInt32 index, [MarshalAs(UnmanagedType.U1)] out bool found);

            /// <summary>
            /// The caller allocates items with capacity entries and the In/Out marshaling copies
            /// the filled entries back; actual tells how many were written, for example size 5,
            /// startIndex 3 and capacity 4 give actual 2.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetMany([In] [MarshalAs(UnmanagedType.U4)] UInt32 startIndex, [In] [MarshalAs(UnmanagedType.U4)] UInt32 capacity, [In] [Out] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface, SizeParamIndex = 1)] IDeviceInformation[] items, [MarshalAs(UnmanagedType.U4)] out UInt32 actual);
        }
        /// <summary>
        /// Arguments of a pairing request raised during custom pairing; the handler reads what is
        /// asked and answers with Accept or AcceptWithPin.
        /// </summary>
        [ComImport]
        [Guid("F717FC56-DE6B-487F-8376-0180ACA69963")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingRequestedEventArgs
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_DeviceInformation([MarshalAs(UnmanagedType.Interface)] out IDeviceInformation value);

            /// <summary>
            /// The pairing kind is a flags enumeration passed as a 32-bit unsigned value, so a
            /// request can carry more than one bit.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_PairingKind([MarshalAs(UnmanagedType.U4)] out DevicePairingKinds value);

            /// <summary>
            /// The PIN is returned as an HSTRING handle that the caller must convert and then
            /// release.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Pin([MarshalAs(UnmanagedType.SysInt)] out IntPtr value);

            /// <summary>
            /// Accepts the request without supplying a PIN.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Accept();

            /// <summary>
            /// The PIN is passed as an HSTRING handle that the caller creates and keeps alive for
            /// the duration of the call.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int AcceptWithPin([In] [MarshalAs(UnmanagedType.SysInt)] IntPtr pin);

            /// <summary>
            /// Taking a deferral lets the handler finish its answer after Invoke returns; the
            /// request stays open until the deferral is completed.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetDeferral([MarshalAs(UnmanagedType.Interface)] out IDeferral result);
        }
        /// <summary>
        /// Delegate that receives each pairing request; its sender is the custom pairing object
        /// that raised the event.
        /// </summary>
        [ComImport]
        [Guid("FA65231F-4178-5DE1-B2CC-03E22D7702B4")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingRequestedEventHandler
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDeviceInformationCustomPairing sender, [In] [MarshalAs(UnmanagedType.Interface)] IDevicePairingRequestedEventArgs e);
        }
        /// <summary>
        /// Outcome of a pairing attempt: the status code and the protection level that was actually
        /// used.
        /// </summary>
        [ComImport]
        [Guid("072B02BF-DD95-4025-9B37-DE51ADBA37B7")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingResult
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Status([MarshalAs(UnmanagedType.U4)] out DevicePairingResultStatus status);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_ProtectionLevelUsed([MarshalAs(UnmanagedType.U4)] out DevicePairingProtectionLevel value);
        }
        /// <summary>
        /// Pending pairing operation whose result becomes available once the runtime signals
        /// completion.
        /// </summary>
        [ComImport]
        [Guid("1002DB74-8948-591E-815D-E40B667599A3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingResultAsyncOperation
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            /// <summary>
            /// Registers the completion handler; the runtime calls it once when the operation ends,
            /// whatever its final status.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_Completed([In] [MarshalAs(UnmanagedType.Interface)] IDevicePairingResultAsyncOperationCompletedHandler handler);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Completed([MarshalAs(UnmanagedType.Interface)] out IDevicePairingResultAsyncOperationCompletedHandler handler);

            /// <summary>
            /// Results are meaningful only after the handler has reported a completed status; on
            /// error or cancellation this call returns a failing HRESULT.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetResults([MarshalAs(UnmanagedType.Interface)] out IDevicePairingResult results);
        }
        /// <summary>
        /// Completion callback for pairing; status is marshaled as a 32-bit unsigned value so it
        /// matches the native enumeration size.
        /// </summary>
        [ComImport]
        [Guid("7EE0247F-5F57-5CB2-B40E-18B5A211D6C3")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingResultAsyncOperationCompletedHandler
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDevicePairingResultAsyncOperation asyncInfo, [In] [MarshalAs(UnmanagedType.U4)] AsyncStatus status);
        }
        /// <summary>
        /// Declares only the IInspectable slots, so through this interface the object can only be
        /// passed on or queried for other interfaces.
        /// </summary>
        [ComImport]
        [Guid("482CB27C-83BB-420E-BE51-6602B222DE54")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDevicePairingSettings
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);
        }
        /// <summary>
        /// Pending request for a device thumbnail, completed through the same handler and
        /// GetResults sequence as the pairing operation.
        /// </summary>
        [ComImport]
        [Guid("BAC083A3-3A19-5072-9D90-133323A049BA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceThumbnailAsyncOperation
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_Completed([In] [MarshalAs(UnmanagedType.Interface)] IDeviceThumbnailAsyncOperationCompletedHandler handler);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Completed([MarshalAs(UnmanagedType.Interface)] out IDeviceThumbnailAsyncOperationCompletedHandler handler);

            /// <summary>
            /// The result is a random access stream that also reports its content type, ready for
            /// the caller to read the image data.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetResults([MarshalAs(UnmanagedType.Interface)] out IRandomAccessStreamWithContentType results);
        }
        /// <summary>
        /// Completion callback for the thumbnail request; GetResults should be called from here
        /// only when the status reports completion.
        /// </summary>
        [ComImport]
        [Guid("86D455B2-D795-554C-9C31-BF6539349C19")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceThumbnailAsyncOperationCompletedHandler
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDeviceThumbnailAsyncOperation asyncInfo, [In] [MarshalAs(UnmanagedType.U4)] AsyncStatus status);
        }
        /// <summary>
        /// Outcome of an unpairing attempt, carrying only its status code.
        /// </summary>
        [ComImport]
        [Guid("66F44AD3-79D9-444B-92CF-A92EF72571C7")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceUnpairingResult
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Status([MarshalAs(UnmanagedType.U4)] out DeviceUnpairingResultStatus status);
        }
        /// <summary>
        /// Pending unpairing operation that follows the same completion protocol as pairing, ending
        /// in an unpairing result.
        /// </summary>
        [ComImport]
        [Guid("2BB4DF3D-BD7E-5FE0-9020-56DC0D30B935")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceUnpairingResultAsyncOperation
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetIids([MarshalAs(UnmanagedType.U4)] out UInt32 iidCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Guid[] iids);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetRuntimeClassName([MarshalAs(UnmanagedType.SysInt)] out IntPtr className);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetTrustLevel([MarshalAs(UnmanagedType.U4)] out TrustLevel trust);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int put_Completed([In] [MarshalAs(UnmanagedType.Interface)] IDeviceUnpairingResultAsyncOperationCompletedHandler handler);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int get_Completed([MarshalAs(UnmanagedType.Interface)] out IDeviceUnpairingResultAsyncOperationCompletedHandler handler);

            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetResults([MarshalAs(UnmanagedType.Interface)] out IDeviceUnpairingResult results);
        }
        /// <summary>
        /// Completion callback for unpairing; the handler returns an HRESULT and should not let
        /// exceptions escape into the runtime.
        /// </summary>
        [ComImport]
        [Guid("9BBE6EB9-DB2D-5160-A20C-F0C265F20D8E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDeviceUnpairingResultAsyncOperationCompletedHandler
        {
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.I4)]
            int Invoke([In] [MarshalAs(UnmanagedType.Interface)] IDeviceUnpairingResultAsyncOperation asyncInfo, [In] [MarshalAs(UnmanagedType.U4)] AsyncStatus status);
        }
    }
}
