/*
 * Declares COM interop views of Windows Runtime objects for the wclWinRT partial class. They cover
 * async operations with their completed and progress handlers, buffers and raw byte access,
 * read-only vector views, byte references, closable objects and network connection profiles, plus
 * the enums and the TimeSpan struct that cross the native boundary with them. Every method returns
 * its HRESULT as an int, and any data comes back through out parameters, so callers test each
 * return before using what it produced. An async operation is used by registering a handler object
 * with put_Completed; the runtime calls that handler's Invoke with the operation and an
 * AsyncStatus, and GetResults is read after that. Vector views are walked by reading get_Size
 * first and then calling GetAt or GetMany with indexes below it, while several interfaces declare
 * only the IInspectable slots and serve as typed references that other members return or accept.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace wclCommon {

public static partial class wclWinRT {
//  ================   WINAPI.WINRT   ================
[ComImport]
[Guid("c1d3d1a2-ae17-5a5f-b5a2-bdcc8844889a")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBooleanAsyncOperationCompletedHandler {
  /// <summary>
  /// PreserveSig makes the HRESULT come back as the int result instead of being turned into an
  /// exception, so callers must check it for failure themselves; this holds for every method in
  /// these interfaces.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Invoke ( [In][MarshalAs(UnmanagedType.Interface)] IBooleanAsyncOperation asyncInfo          , [In][MarshalAs(UnmanagedType.U4)] AsyncStatus status );
}

//****************************************************************

[ComImport]
[Guid("cdb5efb3-5788-509d-9be1-71ccb8a3362a")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBooleanAsyncOperation {
  /// <summary>
  /// GetIids, GetRuntimeClassName and GetTrustLevel fill the IInspectable slots, so with IUnknown
  /// handled by the runtime every later method sits at the vtable index the native object expects;
  /// reordering or dropping any declaration here shifts every call after it onto the wrong native
  /// method.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint                                                iidCount     , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  /// <summary>
  /// className is received as a plain IntPtr rather than a string, so the marshaller neither
  /// converts the text nor frees the handle; whatever reads it has to turn it into text and free it
  /// by hand.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  /// <summary>
  /// The trust value arrives as a four-byte unsigned number and is cast to TrustLevel; a number
  /// outside 0 to 2 would still be stored in the enum, just without a named member.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel                                   trust );
  /// <summary>
  /// The handler passed here is a managed object marshalled as a COM interface, so it must
  /// implement IBooleanAsyncOperationCompletedHandler; the runtime later calls its Invoke with this
  /// same operation and the final status.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  put_Completed ( [In][MarshalAs(UnmanagedType.Interface)] IBooleanAsyncOperationCompletedHandler handler );
  /// <summary>
  /// Reads back the handler registered through put_Completed, typed as the same handler interface;
  /// it neither waits for nor signals completion.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Completed ( [MarshalAs(UnmanagedType.Interface)] out IBooleanAsyncOperationCompletedHandler handler );
  /// <summary>
  /// The result is marshalled as a one-byte bool (U1), matching the native boolean; the default
  /// four-byte Win32 BOOL marshalling would read the wrong width.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetResults ( [MarshalAs(UnmanagedType.U1)] out bool                                             results );
}

//****************************************************************

[ComImport]
[Guid("905a0fe0-bc53-11df-8c49-001e4fc686da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBuffer {
  /// <summary>
  /// IBuffer only reports sizes; the bytes themselves are reached by casting the same object to
  /// IBufferByteAccess, which queries it for that interface, and calling its Buffer method.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint      iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel         trust );
  /// <summary>
  /// Capacity is the total room in bytes behind the buffer and is the upper limit for any value
  /// given to put_Length.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Capacity ( [MarshalAs(UnmanagedType.U4)] out uint                value );
  /// <summary>
  /// Length counts the valid bytes from the start of the buffer; with Capacity 256 and Length 10,
  /// only the first 10 bytes behind the IBufferByteAccess pointer hold data, and the remaining 246
  /// are room only.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Length ( [MarshalAs(UnmanagedType.U4)] out uint                  value );
  /// <summary>
  /// Setting Length changes only how many bytes count as valid; the value is expected to stay
  /// within the Capacity read by get_Capacity.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  put_Length ( [In][MarshalAs(UnmanagedType.U4)] uint                  value );
}

//****************************************************************

[ComImport]
[Guid("905a0fef-bc53-11df-8c49-001e4fc686da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBufferByteAccess {
  /// <summary>
  /// Returns a raw pointer into the buffer's own memory, not a copy; it stays usable only while the
  /// buffer object is alive, and writes land in the buffer directly.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Buffer ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr value );
}

//****************************************************************

[ComImport]
[Guid("06386a7a-e009-5b0b-ab68-a8e48b516647")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBufferAsyncOperationWithProgressCompletedHandler {
  /// <summary>
  /// The asyncInfo parameter is typed as IStreamAsyncOperationWithProgress, not as a buffer
  /// operation, so the handler receives whichever interface that type declares.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Invoke ( [In][MarshalAs(UnmanagedType.Interface)] IStreamAsyncOperationWithProgress asyncInfo         , [In][MarshalAs(UnmanagedType.U4)] AsyncStatus status );
}

//****************************************************************

[ComImport]
[Guid("bf666554-7605-5d9a-b14e-18d8c8472afe")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBufferAsyncOperationProgressHandler {
  /// <summary>
  /// progressInfo is a 32-bit unsigned count carried as U4, passed on each progress report before
  /// completion.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Invoke ( [In][MarshalAs(UnmanagedType.Interface)] IStreamAsyncOperationWithProgress asyncInfo         , [In][MarshalAs(UnmanagedType.U4)] uint           progressInfo );
}

//****************************************************************

[ComImport]
[Guid("fd944562-11d6-5eab-bd72-701993b68fac")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBufferVectorView {
  /// <summary>
  /// The iids array is allocated on the native side; because SizeParamIndex is 0, the marshaller
  /// takes its length from iidCount when it copies it into a managed Guid array.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint       iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel          trust );
  /// <summary>
  /// Indexes run from zero to one less than the value from get_Size; an index outside that range
  /// comes back as a failing HRESULT, not an exception.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetAt ( [In][MarshalAs(UnmanagedType.U4)] uint index    , [MarshalAs(UnmanagedType.Interface)] out IBuffer item );
  /// <summary>
  /// Size sets the bound for GetAt and GetMany; for a size of 3 the valid indexes are 0, 1 and 2,
  /// and a size of 0 means no index is valid at all.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Size ( [MarshalAs(UnmanagedType.U4)] out uint            size );
  /// <summary>
  /// found reports whether the item is in the list; index carries a meaningful position only when
  /// found is true.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  IndexOf ( [In][MarshalAs(UnmanagedType.Interface)] IBuffer item    , [MarshalAs(UnmanagedType.U4)] out uint index , [MarshalAs(UnmanagedType.U1)] out bool found );
  /// <summary>
  /// GetMany copies at most capacity items starting at startIndex and reports how many it filled in
  /// actual; actual can be smaller than capacity near the end, and zero when startIndex equals the
  /// size. The items array must be allocated by the caller with room for capacity entries.
  /// SizeParamIndex 1 points at capacity, so the marshalled array length follows capacity; callers
  /// should take actual as the count of valid items.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetMany ( [In][MarshalAs(UnmanagedType.U4)] uint startIndex   , [In][MarshalAs(UnmanagedType.U4)] uint capacity , [In][MarshalAs(UnmanagedType.LPArray,ArraySubType=UnmanagedType.Interface,SizeParamIndex = 1)][Out] IBuffer[] items , [MarshalAs(UnmanagedType.U4)] out uint actual );
}

//****************************************************************

[ComImport]
[Guid("e5198cc8-2873-55f5-b0a1-84ff9e4aad62")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IByteReference {
  /// <summary>
  /// A single boxed byte: after the three IInspectable slots the only member reads the value out.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
  /// <summary>
  /// The byte crosses as U1, so the full 0 to 255 range passes unchanged.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Value ( [MarshalAs(UnmanagedType.U1)] out byte            value );
}

//****************************************************************

[ComImport]
[Guid("30D5A829-7FA4-4026-83BB-D75BAE4EA99E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IClosable {
  /// <summary>
  /// Casting a runtime object to this interface queries it for IClosable, and the cast fails if the
  /// object does not implement it.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
  /// <summary>
  /// Close takes no arguments and releases the object's resources; only the HRESULT reports whether
  /// it worked.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Close (  );
}

//****************************************************************

[ComImport]
[Guid("BAD7D829-3416-4B10-A202-BAC0B075BDAE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IConnectionCost {
  /// <summary>
  /// Returned by IConnectionProfile.GetConnectionCost; the cost type and the three flags together
  /// describe how the connection is billed and how its data limit stands.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint              iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel        trust );
  /// <summary>
  /// The cost type crosses as four bytes and maps onto NetworkCostType, where 0 is Unknown, so a
  /// value the enum does not name is still stored rather than rejected.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_NetworkCostType ( [MarshalAs(UnmanagedType.U4)] out NetworkCostType value );
  /// <summary>
  /// Each flag here crosses as a one-byte bool (U1), like the other boolean results in these
  /// interfaces.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Roaming ( [MarshalAs(UnmanagedType.U1)] out bool                value );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_OverDataLimit ( [MarshalAs(UnmanagedType.U1)] out bool          value );
  /// <summary>
  /// ApproachingDataLimit is read separately from OverDataLimit, so each flag needs its own call
  /// and its own HRESULT check.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_ApproachingDataLimit ( [MarshalAs(UnmanagedType.U1)] out bool value );
}

//****************************************************************

[ComImport]
[Guid("71BA143C-598E-49D0-84EB-8FEBAEDCC195")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IConnectionProfile {
  /// <summary>
  /// Each getter on this interface returns one aspect of a network connection, either as a value or
  /// as another interface that has to be queried in turn, such as IConnectionCost or
  /// INetworkAdapter.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint                              iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel        trust );
  /// <summary>
  /// The profile name comes back as a raw string handle, not a managed string, and becomes the
  /// caller's to free once the call succeeds.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_ProfileName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr      value );
  /// <summary>
  /// The level crosses as four bytes and maps onto NetworkConnectivityLevel, whose values rise from
  /// None at 0 to InternetAccess at 3.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetNetworkConnectivityLevel ( [MarshalAs(UnmanagedType.U4)] out NetworkConnectivityLevel value );
  /// <summary>
  /// Returns the network names as an IHSTRINGVectorView reference; like every interface out
  /// parameter here, it is only set when the returned HRESULT is not negative.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetNetworkNames ( [MarshalAs(UnmanagedType.Interface)] out IHSTRINGVectorView value );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetConnectionCost ( [MarshalAs(UnmanagedType.Interface)] out IConnectionCost   value );
  /// <summary>
  /// A failing HRESULT leaves value without a usable object, so the return code must be checked
  /// before the data plan reference is touched.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetDataPlanStatus ( [MarshalAs(UnmanagedType.Interface)] out IDataPlanStatus   value );
  /// <summary>
  /// The adapter arrives as its own interface reference and is released independently of the
  /// profile that returned it.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_NetworkAdapter ( [MarshalAs(UnmanagedType.Interface)] out INetworkAdapter  value );
  /// <summary>
  /// DateTime is passed with no MarshalAs, so its managed layout goes over as is; the native side
  /// has to read that same layout for the start and end of the range.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetLocalUsage ( [In] DateTime StartTime , [In] DateTime EndTime , [MarshalAs(UnmanagedType.Interface)] out IDataUsage value );
  /// <summary>
  /// States is a flag set sent as a 32-bit unsigned value; it narrows the usage query to the
  /// roaming states chosen.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetLocalUsagePerRoamingStates ( [In] DateTime StartTime , [In] DateTime EndTime , [In][MarshalAs(UnmanagedType.U4)] RoamingStates States , [MarshalAs(UnmanagedType.Interface)] out IDataUsage value );
  /// <summary>
  /// Security settings are returned as a separate interface, in the same way as cost, data plan and
  /// adapter, and are declared last to match the native slot order.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_NetworkSecuritySettings ( [MarshalAs(UnmanagedType.Interface)] out INetworkSecuritySettings value );
}

//****************************************************************

[ComImport]
[Guid("5bf519ca-8adb-5ab5-abb8-ff1bbe5d2de8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IConnectionProfileAsyncOperation {
  /// <summary>
  /// Follows the same layout as the other async operations here: the three IInspectable slots, then
  /// put_Completed, get_Completed and GetResults in exactly that order.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
  /// <summary>
  /// The handler given to put_Completed is called once the operation finishes; the result is read
  /// with GetResults after that.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  put_Completed ( [In][MarshalAs(UnmanagedType.Interface)] IConnectionProfileAsyncOperationCompletedHandler handler );
  /// <summary>
  /// get_Completed only reads the registered handler back; it does not report whether the operation
  /// has finished.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  get_Completed ( [MarshalAs(UnmanagedType.Interface)] out IConnectionProfileAsyncOperationCompletedHandler handler );
  /// <summary>
  /// GetResults is meaningful only after the completion handler has reported a finished status;
  /// calling it before then returns a failing HRESULT, and results is then not to be used.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetResults ( [MarshalAs(UnmanagedType.Interface)] out IConnectionProfile results );
}
//****************************************************************

[ComImport]
[Guid("e4f0c96a-0571-59f4-a9a9-afac3e61caa0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IConnectionProfileAsyncOperationCompletedHandler {
  /// <summary>
  /// Invoke runs when the profile lookup finishes; asyncInfo is the finished operation itself, so
  /// GetResults can be called on it directly when status is Completed, and the int returned goes
  /// back to the runtime as the handler's HRESULT.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  Invoke ( [In][MarshalAs(UnmanagedType.Interface)] IConnectionProfileAsyncOperation asyncInfo , [In][MarshalAs(UnmanagedType.U4)] AsyncStatus status );
}

//****************************************************************

[ComImport]
[Guid("977A8B8C-3885-40F3-8851-42CD2BD568BB")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataPlanStatus {
  /// <summary>
  /// Returned by IConnectionProfile.GetDataPlanStatus; through this declaration a holder can only
  /// query its interfaces, class name or trust level.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("C1431DD3-B146-4D39-B959-0C69B096C512")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataUsage {
  /// <summary>
  /// Returned by GetLocalUsage and GetLocalUsagePerRoamingStates for the time range passed to them;
  /// only the IInspectable calls are declared on it.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("D6269732-3B7F-46A7-B40B-4FDCA2A2C693")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDeferral {
  /// <summary>
  /// Returned by GetDeferral on pairing request arguments; this declaration exposes just the
  /// IInspectable calls.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("ABA0FB95-4398-489D-8E44-E6130927011F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDeviceInformation {
  /// <summary>
  /// Handed out by IDeviceInformationVectorView as its items and by the pairing request arguments
  /// as the device being paired, so all those places share this one interface identity.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("85138C02-4EE6-4914-8370-107A39144C0E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDeviceInformationCustomPairing {
  /// <summary>
  /// The pairing requested handler receives an object of this type as its sender.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("8F315305-D972-44B7-A37E-9E822C78213B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDeviceInformationUpdate {
  /// <summary>
  /// Passed as the second argument to IDeviceInformationUpdateEventHandler.Invoke, next to the
  /// watcher that raised the update.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("C9EAB97D-8F6B-4F96-A9F4-ABC814E22271")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDeviceWatcher {
  /// <summary>
  /// The watcher that raises an update event arrives in the handler as a reference of this type.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("2f13c006-a03a-5f69-b090-75a43e33423e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IHSTRINGVectorView {
  /// <summary>
  /// Returned by IConnectionProfile.GetNetworkNames; only the IInspectable slots are declared on
  /// it.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("3B542E03-5388-496C-A8A3-AFFD39AEC2E6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INetworkAdapter {
  /// <summary>
  /// Returned by IConnectionProfile.get_NetworkAdapter.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("7CA07E8D-917B-4B5F-B84D-28F7A5AC5402")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INetworkSecuritySettings {
  /// <summary>
  /// Returned by IConnectionProfile.get_NetworkSecuritySettings.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("CC254827-4B3D-438F-9232-10C76BC7E038")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IRandomAccessStreamWithContentType {
  /// <summary>
  /// The device thumbnail operation hands its finished result back as this stream type through
  /// GetResults.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("d26b2819-897f-5c7d-84d6-56d796561431")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStreamAsyncOperationWithProgress {
  /// <summary>
  /// Both buffer handler interfaces receive their operation typed as this interface, in Invoke for
  /// completion and in Invoke for progress.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("69A22CF3-FC7B-4857-AF38-F6E7DE6A5B49")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStreamSocket {
  /// <summary>
  /// A socket reference of this type can be held, passed along and queried for its class name or
  /// interfaces through the three IInspectable slots.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

[ComImport]
[Guid("FF513437-DF9F-4DF0-BF82-0EC5D7B35AAE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStreamSocketListener {
  /// <summary>
  /// Like the socket interface, the listener declares only the IInspectable slots, in the same
  /// fixed order.
  /// </summary>
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetIids ( [MarshalAs(UnmanagedType.U4)] out uint iidCount , [MarshalAs(UnmanagedType.LPArray,SizeParamIndex = 0)] out Guid[] iids );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetRuntimeClassName ( [MarshalAs(UnmanagedType.SysInt)] out IntPtr className );
  [ MethodImpl( MethodImplOptions.PreserveSig ) ][return: MarshalAs( UnmanagedType.I4 )]
  int  GetTrustLevel ( [MarshalAs(UnmanagedType.U4)] out TrustLevel trust );
}

//****************************************************************

public enum TrustLevel { BaseTrust = 0, PartialTrust = 1, FullTrust = 2 }

/// <summary>
/// Completion handlers receive this value as a raw four-byte number, so the numbers must match the
/// native status codes; GetResults is read only when the value is Completed (1), and Canceled and
/// Error mean no result.
/// </summary>
public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

/// <summary>
/// Read through IConnectionCost.get_NetworkCostType; the numbers must stay as declared because the
/// native value is cast straight into this enum.
/// </summary>
public enum NetworkCostType { Unknown = 0, Unrestricted = 1, Fixed = 2, Variable = 3 }

/// <summary>
/// Read through GetNetworkConnectivityLevel; the values rise with the amount of access, so a
/// comparison such as level &gt;= LocalAccess holds for every level except None.
/// </summary>
public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

/// <summary>
/// Flags that combine: NotRoaming | Roaming gives 0x3 and asks for usage in both states, while None
/// (0) selects neither when passed to GetLocalUsagePerRoamingStates.
/// </summary>
[Flags]
public enum RoamingStates : uint { None = 0x0, NotRoaming = 0x1, Roaming = 0x2 }

/// <summary>
/// Each kind is a separate bit so that a request can carry several at once; for example,
/// ConfirmOnly | ProvidePin is 0x5, and a test such as (kinds &amp; ProvidePin) != 0 picks out one
/// of them.
/// </summary>
[Flags]
public enum DevicePairingKinds : uint { None = 0x0, ConfirmOnly = 0x1, DisplayPin = 0x2, ProvidePin = 0x4, ConfirmPinMatch = 0x8,
  /// <summary>
  /// These two bits continue the power-of-two sequence at 0x10 and 0x20, so no two kinds overlap.
  /// </summary>
  ProvidePasswordCredential = 0x10, ProvideAddress = 0x20 }

/// <summary>
/// Paired is 0, so a zero status read from IDevicePairingResult.get_Status means success and every
/// other value names a reason for failure.
/// </summary>
public enum DevicePairingResultStatus { Paired = 0, NotReadyToPair = 1, NotPaired = 2, AlreadyPaired = 3, ConnectionRejected = 4,
  TooManyConnections = 5, HardwareFailure = 6, AuthenticationTimeout = 7, AuthenticationNotAllowed = 8, AuthenticationFailure = 9,
  NoSupportedProfiles = 10, ProtectionLevelCouldNotBeMet = 11, AccessDenied = 12, InvalidCeremonyData = 13, PairingCanceled = 14,
  /// <summary>
  /// OperationAlreadyInProgress is 15 here but 2 in DeviceUnpairingResultStatus, so a value from
  /// one enum must never be cast to the other.
  /// </summary>
  OperationAlreadyInProgress = 15, RequiredHandlerNotRegistered = 16, RejectedByHandler = 17, RemoteDeviceHasAssociation = 18,
  /// <summary>
  /// Failed is the last named value at 19; a larger number read from native code is still stored
  /// but has no name.
  /// </summary>
  Failed = 19 }

/// <summary>
/// Read through get_ProtectionLevelUsed; Default is 0 and None is 1, so a zero value is not the
/// same as no protection.
/// </summary>
public enum DevicePairingProtectionLevel { Default = 0, None = 1, Encryption = 2, EncryptionAndAuthentication = 3 }

/// <summary>
/// Read through IDeviceUnpairingResult.get_Status; Unpaired is 0 and is the only value that reports
/// a completed unpairing.
/// </summary>
public enum DeviceUnpairingResultStatus { Unpaired = 0, AlreadyUnpaired = 1, OperationAlreadyInProgress = 2, AccessDenied = 3, Failed = 4 }

/// <summary>
/// The numbers must match the native values whenever this enum is passed as a four-byte value:
/// Normal is 0 and LowLatency is 1.
/// </summary>
public enum SocketQualityOfService { Normal = 0, LowLatency = 1 }

/// <summary>
/// Windows.Foundation.TimeSpan: a single 64-bit count of 100-nanosecond ticks.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TimeSpan {
  /// <summary>
  /// Duration counts 100-nanosecond ticks, so one second is 10,000,000 and one millisecond is
  /// 10,000. Inside wclWinRT the simple name TimeSpan resolves to this struct rather than
  /// System.TimeSpan.
  /// </summary>
  public Int64 Duration;
}
}
}
