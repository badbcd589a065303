/*
 * Declares the Media Foundation, D3D11 and COM entry points, flag values, HRESULT codes and
 * attribute-key GUIDs used by FrameSource. Check turns a failed HRESULT into a COMException. Every
 * P/Invoke here returns a raw HRESULT, so callers either pass it to Check or compare it with zero
 * themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaTro.Media;

/// <summary>
/// Minimal Media Foundation / DXGI / D3D11 bindings. Only what <see cref="FrameSource"/> needs is
/// declared, not the whole SDK projection.
/// </summary>
internal static class MF
{
    public const uint MF_VERSION = 0x00020070; // (MF_SDK_VERSION << 16) | MF_API_VERSION

    /// <summary>
    /// Special stream indices the source reader accepts in place of a real stream number;
    /// FrameSource passes them to stream selection, media type, read and presentation-attribute
    /// calls.
    /// </summary>
    public const uint MF_SOURCE_READER_FIRST_VIDEO_STREAM = 0xFFFFFFFC;
    public const uint MF_SOURCE_READER_ALL_STREAMS = 0xFFFFFFFE;
    public const uint MF_SOURCE_READER_MEDIASOURCE = 0xFFFFFFFF;
    /// <summary>
    /// Bit flags returned by IMFSourceReader.ReadSample; several can be set at once, so they are
    /// tested with bitwise AND.
    /// </summary>
    public const uint MF_SOURCE_READERF_ERROR = 0x00000001;
    public const uint MF_SOURCE_READERF_ENDOFSTREAM = 0x00000002;
    public const uint MF_SOURCE_READERF_NEWSTREAM = 0x00000004;
    public const uint MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED = 0x00000010;
    public const uint MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x00000020;
    public const uint MF_SOURCE_READERF_STREAMTICK = 0x00000100;

    /// <summary>
    /// The unchecked casts keep the top bit set, so these HRESULTs are negative and count as
    /// failures in Check.
    /// </summary>
    public const int MF_E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3);
    public const int MF_E_TOPO_CODEC_NOT_FOUND = unchecked((int)0xC00D5212);
    public const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);

    /// <summary>
    /// Arguments for D3D11CreateDevice; FrameSource ORs the two creation flags together.
    /// </summary>
    public const int D3D_DRIVER_TYPE_HARDWARE = 1;
    public const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    public const uint D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
    public const uint D3D11_SDK_VERSION = 7;

    /// <summary>
    /// ExactSpelling stops the marshaller from looking for A- or W-suffixed variants of the entry
    /// point.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes", ExactSpelling = true)]
    public static extern int MFCreateAttributes(out IMFAttributes attributes, uint initialSize);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager", ExactSpelling = true)]
    public static extern int MFCreateDXGIDeviceManager(out uint resetToken, out IMFDXGIDeviceManager manager);

    /// <summary>
    /// The URL is marshalled as a UTF-16 string, the form this function takes.
    /// </summary>
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", ExactSpelling = true)]
    public static extern int MFCreateSourceReaderFromURL([MarshalAs(UnmanagedType.LPWStr)] string url, IMFAttributes attributes, out IMFSourceReader reader);

    /// <summary>
    /// The device and immediate context come back as raw pointers that the caller must Release;
    /// FrameSource passes no feature-level list.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
    public static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
        IntPtr featureLevels, uint numFeatureLevels, uint sdkVersion, out IntPtr device, out int featureLevel,
        out IntPtr immediateContext);

    /// <summary>
    /// Frees whatever the PROPVARIANT owns; FrameSource calls it after reading the duration.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "PropVariantClear")]
    public static extern int PropVariantClear(ref PropVariant pvar);

    /// <summary>Throws <see cref="COMException"/> for a failed HRESULT; otherwise does nothing.</summary>
    public static void Check(int hr, string what)
    {
        // Example: hr = unchecked((int)0xC00D36E6) with what = "GetUINT32" throws "GetUINT32
        // failed (hr=0xC00D36E6)" with the HRESULT as ErrorCode.
        if (hr < 0) throw new COMException($"{what} failed (hr=0x{hr:X8})", hr);
    }

    // MF attribute keys (MF_MT_* media type attributes, MF_SOURCE_READER_* source reader attributes).
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    /// <summary>
    /// The IMFAttributes methods take keys by ref, and a static readonly field cannot be passed by
    /// ref, so FrameSource copies each key into a local first.
    /// </summary>
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    public static readonly Guid MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid MF_SOURCE_READER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    /// <summary>
    /// Passed as the time format to SetCurrentPosition in Seek.
    /// </summary>
    public static readonly Guid GUID_NULL = Guid.Empty;
}
