using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SelvaTro.Algorithm;

namespace SelvaTro.Media;

/// <summary>
/// Video decoder backend selection.
/// </summary>
public enum DecoderBackend
{
    /// FFmpeg.AutoGen.
    Ffmpeg,
    /// Media Foundation Source Reader.
    MediaFoundation,
}

/// <summary>
/// Frame fetch tolerance modes.
/// </summary>
public enum FetchMode
{
    /// <summary>
    /// Exact frame match; the first and strictest fetch attempt.
    /// </summary>
    Strict,
    /// Relaxed tolerance.
    Relaxed,
    /// Nearest keyframe.
    NearestKeyframe,
}

/// <summary>
/// Error taxonomy of the decode stack; mapped to ProcessingError.AssetUnreadable
/// at the VideoProcessor boundary.
/// </summary>
public enum FrameSourceErrorKind
{
    OpenFailed,
    NoVideoTrack,
    DecoderUnavailable,
}

/// <summary>
/// Frame source abstraction: nominal frame rate, duration in seconds (nullable),
/// strict and tolerant frame fetch.
/// </summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// Zero or less means the rate is unknown; the caller then uses 30 fps.
    /// </summary>
    double NominalFrameRate { get; }
    /// <summary>
    /// Null means the duration is unknown; the caller treats that as an unreadable asset.
    /// </summary>
    double? DurationSeconds { get; }
    /// <summary>
    /// Returns null when the frame cannot be produced in the given mode.
    /// </summary>
    FrameData? GetFrame(Time600 t, FetchMode mode);
}

// Media Foundation interfaces

/// <summary>
/// Manual COM interop for IMFAttributes.
/// </summary>
[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    [PreserveSig]
    int GetItem([In] ref Guid guidKey, nint pValue);

    [PreserveSig]
    int GetItemType([In] ref Guid guidKey, out uint pType);

    [PreserveSig]
    int CompareItem([In] ref Guid guidKey, nint value, out bool pbResult);

    [PreserveSig]
    int Compare(IMFAttributes? pTheirs, uint matchType, out bool pbResult);

    [PreserveSig]
    int GetUINT32([In] ref Guid guidKey, out uint punValue);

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

    [PreserveSig]
    int GetAllocatedString([In] ref Guid guidKey, out nint ppwszValue, out uint pcchLength);

    [PreserveSig]
    int GetBlobSize([In] ref Guid guidKey, out uint pcbBlobSize);

    [PreserveSig]
    int GetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize, nint pcbBlobSize);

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

    [PreserveSig]
    int SetString([In] ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

    [PreserveSig]
    int SetBlob([In] ref Guid guidKey, nint pBuf, uint cbBufSize);

    [PreserveSig]
    int SetUnknown([In] ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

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
/// Manual COM interop for IMFDXGIDeviceManager
/// </summary>
[ComImport]
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    [PreserveSig]
    int CloseDeviceHandle(nint hDevice);

    [PreserveSig]
    int GetVideoService(nint hDevice, [In] ref Guid riid, out nint ppService);

    [PreserveSig]
    int LockDevice(nint hDevice, [In] ref Guid riid, out nint ppUnkDevice, bool fBlock);

    [PreserveSig]
    int OpenDeviceHandle(out nint phDevice);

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
    [PreserveSig]
    void Enter();

    [PreserveSig]
    void Leave();

    [PreserveSig]
    bool SetMultithreadProtected(bool bMTProtect);

    [PreserveSig]
    bool GetMultithreadProtected();
}
