/*
 * Declares hand-written COM interop for Media Foundation decoding. IMFSourceReader yields
 * IMFSample objects, and each sample's IMFMediaBuffer is locked to reach raw bytes. IMFAttributes
 * and IMFMediaType describe stream formats, and PropVariant carries seek positions and
 * presentation attributes. IMFDXGIDeviceManager and ID3D10Multithread declare the device-sharing
 * and locking calls for a Direct3D device. The runtime dispatches by vtable slot, not by name, so
 * each interface must list its methods in native order. PreserveSig makes each HRESULT come back
 * as an int the caller must check, instead of an exception.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SelvaTro.Algorithm;

namespace SelvaTro.Media;

// Media Foundation interfaces

/// <summary>
/// Manual COM interop for IMFAttributes.
/// </summary>
[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// First slot after the three IUnknown methods; inserting, removing or reordering any entry
    /// shifts every later slot.
    /// </summary>
    [PreserveSig]
    int GetItem([In] ref Guid guidKey, nint pValue);

    [PreserveSig]
    int GetItemType([In] ref Guid guidKey, out uint pType);

    [PreserveSig]
    int CompareItem([In] ref Guid guidKey, nint value, out bool pbResult);

    [PreserveSig]
    int Compare(IMFAttributes? pTheirs, uint matchType, out bool pbResult);

    /// <summary>
    /// A failure code is returned when the key is absent or holds another type, so read the out
    /// value only after success.
    /// </summary>
    [PreserveSig]
    int GetUINT32([In] ref Guid guidKey, out uint punValue);

    /// <summary>
    /// Media Foundation packs pairs such as frame width/height or frame-rate numerator/denominator
    /// into one UINT64, with the first value in the high 32 bits.
    /// </summary>
    [PreserveSig]
    int GetUINT64([In] ref Guid guidKey, out ulong punValue);

    [PreserveSig]
    int GetDouble([In] ref Guid guidKey, out double pfValue);

    [PreserveSig]
    int GetGUID([In] ref Guid guidKey, out Guid pguidValue);

    [PreserveSig]
    int GetStringLength([In] ref Guid guidKey, out uint pcchLength);

    [PreserveSig]
    int GetString([In] ref Guid guidKey, nint pwszValue, uint cchBufSize, nint pcchLength);

    /// <summary>
    /// The string is allocated by Media Foundation; the caller frees it with Marshal.FreeCoTaskMem.
    /// </summary>
    [PreserveSig]
    int GetAllocatedString([In] ref Guid guidKey, out nint ppwszValue, out uint pcchLength);

    [PreserveSig]
    int GetBlobSize([In] ref Guid guidKey, out uint pcbBlobSize);

    [PreserveSig]
    int GetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize, nint pcbBlobSize);

    /// <summary>
    /// The blob is allocated by Media Foundation and must also be freed with Marshal.FreeCoTaskMem.
    /// </summary>
    [PreserveSig]
    int GetAllocatedBlob([In] ref Guid guidKey, out nint ppBuf, out uint pcbSize);

    [PreserveSig]
    int GetUnknown([In] ref Guid guidKey, [In] ref Guid riid, out nint ppv);

    [PreserveSig]
    int SetItem([In] ref Guid guidKey, nint value);

    [PreserveSig]
    int DeleteItem([In] ref Guid guidKey);

    [PreserveSig]
    int DeleteAllItems();

    [PreserveSig]
    int SetUINT32([In] ref Guid guidKey, uint unValue);

    [PreserveSig]
    int SetUINT64([In] ref Guid guidKey, ulong unValue);

    [PreserveSig]
    int SetDouble([In] ref Guid guidKey, double fValue);

    [PreserveSig]
    int SetGUID([In] ref Guid guidKey, [In] ref Guid guidValue);

    /// <summary>
    /// The managed string is passed as a null-terminated UTF-16 pointer for the duration of the
    /// call.
    /// </summary>
    [PreserveSig]
    int SetString([In] ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

    [PreserveSig]
    int SetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize);

    [PreserveSig]
    int SetUnknown([In] ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

    /// <summary>
    /// Every LockStore must be matched by UnlockStore.
    /// </summary>
    [PreserveSig]
    int LockStore();

    [PreserveSig]
    int UnlockStore();

    [PreserveSig]
    int GetCount(out uint pcItems);

    [PreserveSig]
    int GetItemByIndex(uint unIndex, out Guid pguidKey, nint pValue);

    [PreserveSig]
    int CopyAllItems(IMFAttributes pDest);
}

/// <summary>
/// Manual COM interop for IMFMediaType. Only its IMFAttributes methods are called, which the
/// runtime reaches through the object's IMFAttributes interface.
/// </summary>
[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType : IMFAttributes
{
}

/// <summary>
/// Manual COM interop for IMFSourceReader, in vtable order up to the last method called.
/// </summary>
[ComImport]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    /// <summary>
    /// MarshalAs(UnmanagedType.Bool) maps to the 4-byte Win32 BOOL. Stream indices may be real
    /// indices or the reader's special stream constants.
    /// </summary>
    [PreserveSig]
    int GetStreamSelection(uint dwStreamIndex, [MarshalAs(UnmanagedType.Bool)] out bool pfSelected);

    [PreserveSig]
    int SetStreamSelection(uint dwStreamIndex, [MarshalAs(UnmanagedType.Bool)] bool fSelected);

    /// <summary>
    /// Enumerating dwMediaTypeIndex from 0 ends with a failure code once it passes the last native
    /// type.
    /// </summary>
    [PreserveSig]
    int GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, out IMFMediaType ppMediaType);

    [PreserveSig]
    int GetCurrentMediaType(uint dwStreamIndex, out IMFMediaType ppMediaType);

    /// <summary>
    /// pdwReserved must be passed as zero.
    /// </summary>
    [PreserveSig]
    int SetCurrentMediaType(uint dwStreamIndex, nint pdwReserved, IMFMediaType pMediaType);

    /// <summary>
    /// The position is usually a 64-bit integer in 100-nanosecond units, stored in hVal with vt set
    /// to match.
    /// </summary>
    [PreserveSig]
    int SetCurrentPosition([In] ref Guid guidTimeFormat, [In] ref PropVariant varPosition);

    /// <summary>
    /// In synchronous use, ppSample can be null even on success, for example at end of stream or on
    /// a stream gap. Check pdwStreamFlags before using it; the timestamp is in 100-nanosecond
    /// units.
    /// </summary>
    [PreserveSig]
    int ReadSample(uint dwStreamIndex, uint dwControlFlags, out uint pdwActualStreamIndex,
        out uint pdwStreamFlags, out long pllTimestamp, out IMFSample? ppSample);

    [PreserveSig]
    int Flush(uint dwStreamIndex);

    [PreserveSig]
    int GetServiceForStream(uint dwStreamIndex, [In] ref Guid guidService, [In] ref Guid riid, out nint ppvObject);

    /// <summary>
    /// Scalar results such as a duration come back in uhVal, with vt naming the type.
    /// </summary>
    [PreserveSig]
    int GetPresentationAttribute(uint dwStreamIndex, [In] ref Guid guidAttribute, out PropVariant pvarAttribute);
}

/// <summary>
/// Manual COM interop for IMFSample. Declared flat: the 30 IMFAttributes slots come first in its
/// vtable, so they are listed (uncalled) ahead of the sample methods.
/// </summary>
[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    [PreserveSig] int GetItem([In] ref Guid guidKey, nint pValue);
    [PreserveSig] int GetItemType([In] ref Guid guidKey, out uint pType);
    [PreserveSig] int CompareItem([In] ref Guid guidKey, nint value, out int pbResult);
    [PreserveSig] int Compare(nint pTheirs, uint matchType, out int pbResult);
    [PreserveSig] int GetUINT32([In] ref Guid guidKey, out uint punValue);
    [PreserveSig] int GetUINT64([In] ref Guid guidKey, out ulong punValue);
    [PreserveSig] int GetDouble([In] ref Guid guidKey, out double pfValue);
    [PreserveSig] int GetGUID([In] ref Guid guidKey, out Guid pguidValue);
    [PreserveSig] int GetStringLength([In] ref Guid guidKey, out uint pcchLength);
    [PreserveSig] int GetString([In] ref Guid guidKey, nint pwszValue, uint cchBufSize, nint pcchLength);
    [PreserveSig] int GetAllocatedString([In] ref Guid guidKey, out nint ppwszValue, out uint pcchLength);
    [PreserveSig] int GetBlobSize([In] ref Guid guidKey, out uint pcbBlobSize);
    [PreserveSig] int GetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize, nint pcbBlobSize);
    [PreserveSig] int GetAllocatedBlob([In] ref Guid guidKey, out nint ppBuf, out uint pcbSize);
    [PreserveSig] int GetUnknown([In] ref Guid guidKey, [In] ref Guid riid, out nint ppv);
    [PreserveSig] int SetItem([In] ref Guid guidKey, nint value);
    [PreserveSig] int DeleteItem([In] ref Guid guidKey);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32([In] ref Guid guidKey, uint unValue);
    [PreserveSig] int SetUINT64([In] ref Guid guidKey, ulong unValue);
    [PreserveSig] int SetDouble([In] ref Guid guidKey, double fValue);
    [PreserveSig] int SetGUID([In] ref Guid guidKey, [In] ref Guid guidValue);
    [PreserveSig] int SetString([In] ref Guid guidKey, nint wszValue);
    [PreserveSig] int SetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize);
    [PreserveSig] int SetUnknown([In] ref Guid guidKey, nint pUnknown);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out uint pcItems);
    [PreserveSig] int GetItemByIndex(uint unIndex, out Guid pguidKey, nint pValue);
    [PreserveSig] int CopyAllItems(nint pDest);

    /// <summary>
    /// The first sample-specific slot; it must follow CopyAllItems directly.
    /// </summary>
    [PreserveSig]
    int GetSampleFlags(out uint pdwSampleFlags);

    [PreserveSig]
    int SetSampleFlags(uint dwSampleFlags);

    /// <summary>
    /// Sample times and durations are in 100-nanosecond units.
    /// </summary>
    [PreserveSig]
    int GetSampleTime(out long phnsSampleTime);

    [PreserveSig]
    int SetSampleTime(long hnsSampleTime);

    [PreserveSig]
    int GetSampleDuration(out long phnsSampleDuration);

    [PreserveSig]
    int SetSampleDuration(long hnsSampleDuration);

    [PreserveSig]
    int GetBufferCount(out uint pdwBufferCount);

    [PreserveSig]
    int GetBufferByIndex(uint dwIndex, out IMFMediaBuffer ppBuffer);

    /// <summary>
    /// Copies several buffers into one new buffer, or returns the single existing buffer; the
    /// caller owns the returned reference.
    /// </summary>
    [PreserveSig]
    int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
}

/// <summary>
/// Manual COM interop for IMFMediaBuffer, up to the last method called.
/// </summary>
[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The two lengths follow the buffer pointer in the order maximum, then current.
    /// </summary>
    [PreserveSig]
    int Lock(out nint ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength);

    /// <summary>
    /// Every successful Lock needs a matching Unlock; the pointer from Lock is invalid afterwards.
    /// </summary>
    [PreserveSig]
    int Unlock();
}

/// <summary>
/// PROPVARIANT: a type tag, three reserved words and an 8-byte-aligned union whose largest member
/// (a size and a pointer) makes the struct 16 bytes on 32-bit and 24 bytes on 64-bit.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct PropVariant
{
    /// <summary>
    /// This type tag tells which of the overlapping members at offset 8 holds the value.
    /// </summary>
    [FieldOffset(0)] public ushort vt;
    /// <summary>
    /// hVal and uhVal are the same 8 bytes, read as signed and unsigned.
    /// </summary>
    [FieldOffset(8)] public long hVal;
    [FieldOffset(8)] public ulong uhVal;
    [FieldOffset(8)] private Blob _blob;

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public uint cbSize;
        public nint pBlobData;
    }
}

/// <summary>
/// Manual COM interop for IMFDXGIDeviceManager
/// </summary>
[ComImport]
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    /// <summary>
    /// A handle from OpenDeviceHandle is used by LockDevice, GetVideoService and TestDevice, then
    /// released with CloseDeviceHandle. LockDevice and UnlockDevice must be paired.
    /// </summary>
    [PreserveSig]
    int CloseDeviceHandle(nint hDevice);

    [PreserveSig]
    int GetVideoService(nint hDevice, [In] ref Guid riid, out nint ppService);

    [PreserveSig]
    int LockDevice(nint hDevice, [In] ref Guid riid, out nint ppUnkDevice, bool fBlock);

    [PreserveSig]
    int OpenDeviceHandle(out nint phDevice);

    /// <summary>
    /// resetToken is the token issued when the manager was created.
    /// </summary>
    [PreserveSig]
    int ResetDevice([MarshalAs(UnmanagedType.IUnknown)] object? pUnkDevice, uint resetToken);

    [PreserveSig]
    int TestDevice(nint hDevice);

    [PreserveSig]
    int UnlockDevice(nint hDevice, bool fSaveState);
}

/// <summary>
/// Manual COM interop for ID3D10Multithread
/// </summary>
[ComImport]
[Guid("9b7e4e00-342c-4106-a19f-4f2704f689f0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID3D10Multithread
{
    /// <summary>
    /// Enter and Leave bracket a critical section on the device and must be paired on the same
    /// thread.
    /// </summary>
    [PreserveSig]
    void Enter();

    [PreserveSig]
    void Leave();

    /// <summary>
    /// Returns the previous protection setting.
    /// </summary>
    [PreserveSig]
    bool SetMultithreadProtected(bool bMTProtect);

    [PreserveSig]
    bool GetMultithreadProtected();
}
