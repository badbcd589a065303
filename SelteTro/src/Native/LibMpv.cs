/*
 * Exposes libmpv's C client API to managed code through extern declarations, constants and struct
 * layouts mirrored from the C header, plus thin helpers that marshal strings and typed property
 * values. Configure must run before the first extern call, because its resolver is what maps the
 * "mpv" import name to a real file for this OS. Command turns managed strings into a
 * NULL-terminated pointer array and frees it afterwards. The TryGet and Set helpers pass the
 * address of a local of the type that matches the format code, and GetString copies an
 * mpv-allocated string before releasing it.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SelteTro.Native;

/// <summary>
/// P/Invoke surface for libmpv's client API (client.h). libmpv is loaded at runtime from an explicit path, the app
/// dir or the system locations, as decided by the resolver installed in Configure(). The struct layouts mirror
/// mpv/client.h (mpv_event, mpv_event_property, mpv_event_end_file, mpv_event_log_message).
/// </summary>
internal static class LibMpv
{
    /// <summary>
    /// Logical name shared by every DllImport. The resolver in Configure reacts only to this name
    /// and maps it to a per-OS file, so it carries no platform prefix or suffix.
    /// </summary>
    private const string Lib = "mpv";

    // --------------------------------------------------------------- constants
    public const int MPV_ERROR_SUCCESS = 0;

    /// <summary>
    /// Format codes tell mpv how to read or write the void* data argument. The helpers pair DOUBLE
    /// with a double, INT64 with a long and FLAG with an int.
    /// </summary>
    public const int MPV_FORMAT_NONE = 0;
    public const int MPV_FORMAT_STRING = 1;
    public const int MPV_FORMAT_OSD_STRING = 2;
    public const int MPV_FORMAT_FLAG = 3;       // int, 0/1
    public const int MPV_FORMAT_INT64 = 4;
    public const int MPV_FORMAT_DOUBLE = 5;

    /// <summary>
    /// Event ids are compared against mpv_event.event_id. The gaps, such as 9 to 15, are ids that
    /// are not declared here, so the values must match the C header rather than run in sequence.
    /// </summary>
    public const int MPV_EVENT_NONE = 0;
    public const int MPV_EVENT_SHUTDOWN = 1;
    public const int MPV_EVENT_LOG_MESSAGE = 2;
    public const int MPV_EVENT_GET_PROPERTY_REPLY = 3;
    public const int MPV_EVENT_SET_PROPERTY_REPLY = 4;
    public const int MPV_EVENT_COMMAND_REPLY = 5;
    public const int MPV_EVENT_START_FILE = 6;
    public const int MPV_EVENT_END_FILE = 7;
    public const int MPV_EVENT_FILE_LOADED = 8;
    public const int MPV_EVENT_CLIENT_MESSAGE = 16;
    public const int MPV_EVENT_VIDEO_RECONFIG = 17;
    public const int MPV_EVENT_AUDIO_RECONFIG = 18;
    public const int MPV_EVENT_SEEK = 20;
    public const int MPV_EVENT_PLAYBACK_RESTART = 21;
    public const int MPV_EVENT_PROPERTY_CHANGE = 22;
    public const int MPV_EVENT_QUEUE_OVERFLOW = 24;
    public const int MPV_EVENT_HOOK = 25;

    /// <summary>
    /// Values for mpv_event_end_file.reason. Value 1 is not declared here.
    /// </summary>
    public const int MPV_END_FILE_REASON_EOF = 0;
    public const int MPV_END_FILE_REASON_STOP = 2;
    public const int MPV_END_FILE_REASON_QUIT = 3;
    public const int MPV_END_FILE_REASON_ERROR = 4;
    public const int MPV_END_FILE_REASON_REDIRECT = 5;

    // --------------------------------------------------------------- core
    /// <summary>Client API version packed as ((MAJOR &lt;&lt; 16) | MINOR) — see mpv/client.h MPV_CLIENT_API_VERSION.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong mpv_client_api_version();

    /// <summary>
    /// Returns zero on failure. A non-zero handle must pass through mpv_initialize before use and
    /// is released with mpv_terminate_destroy.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_create();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(nint ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(nint ctx);

    /// <summary>
    /// Wakes a thread blocked in mpv_wait_event for this handle, so that call returns before its
    /// timeout.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_wakeup(nint ctx);

    /// <summary>
    /// The message is static text owned by mpv, so ErrorString reads it and never passes it to
    /// mpv_free.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_error_string(int error);         // const char*

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_free(nint data);

    // --------------------------------------------------------------- options / properties
    /// <summary>Set an option *before* mpv_initialize.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_option_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>
    /// Returns zero when the property is unavailable. GetString handles that case before freeing.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_get_property_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name); // free with mpv_free

    /// <summary>
    /// data must point to a value of the type named by format. mpv reads it only during the call,
    /// so the address of a stack local is enough.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int mpv_set_property(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, void* data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int mpv_get_property(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, void* data);

    /// <summary>
    /// replyUserdata comes back as mpv_event.reply_userdata on each property-change event, which
    /// lets one event loop tell observed properties apart.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_observe_property(nint ctx, ulong replyUserdata, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    // --------------------------------------------------------------- commands
    /// <summary>mpv_command: <paramref name="args"/> is a NULL-terminated array of UTF-8 C strings.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int mpv_command(nint ctx, nint* args);

    /// <summary>
    /// minLevel is the least severe level that is delivered as an MPV_EVENT_LOG_MESSAGE.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_request_log_messages(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string minLevel);

    // --------------------------------------------------------------- events
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_wait_event(nint ctx, double timeout); // returns a pointer to the mpv-owned struct — never free it

    // --------------------------------------------------------------- struct layouts (match mpv/client.h)
    [StructLayout(LayoutKind.Sequential)]
    public struct mpv_event
    {
        /// <summary>
        /// Two ints come first, then the ulong at offset 8 and the pointer at offset 16 on 64-bit,
        /// matching the C struct's natural alignment.
        /// </summary>
        public int event_id;
        public int error;
        public ulong reply_userdata;
        /// <summary>
        /// Points to an event-specific struct (end-file, property or log message) or is zero. It
        /// stays valid only until the next mpv_wait_event on the same handle.
        /// </summary>
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct mpv_event_end_file
    {
        public int reason;          // MPV_END_FILE_REASON_*  (error is set iff reason == MPV_END_FILE_REASON_ERROR)
        public int error;
        public long playlist_entry_id;
        public long playlist_insert_id;
        public int playlist_insert_num_entries;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct mpv_event_log_message
    {
        /// <summary>
        /// These pointers belong to mpv and are read only until the next mpv_wait_event, so they
        /// are copied to managed strings at once.
        /// </summary>
        public nint prefix;         // const char* — e.g. "vo/gpu", "audio/out"
        public nint level;          // const char* — "v", "debug", "info", "warn", "error", "fatal"
        public nint text;           // const char* — message
        public int log_level;       // numeric enum mpv_log_level
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct mpv_event_property
    {
        public nint name;           // const char*
        public int format;          // MPV_FORMAT_*
        public nint data;           // data for this format, or NULL if unavailable
    }

    // --------------------------------------------------------------- helpers
    public static string ErrorString(int code)
    {
        // The returned pointer is read only and never freed.
        var p = mpv_error_string(code);
        // Falls back to text such as "mpv error -5" when there is no pointer or the bytes decode
        // to null.
        return p == IntPtr.Zero ? $"mpv error {code}" : Marshal.PtrToStringUTF8(p) ?? $"mpv error {code}";
    }

    /// <summary>Run a command with the given NULL-terminated-array semantics (strings are copied, nothing outlives the call).</summary>
    public static unsafe int Command(nint ctx, params string[] args)
    {
        // mpv_command wants `const char* const args[]` — a NULL-terminated ARRAY of POINTERS. Each element is one
        // pointer, so the buffer is (args.Length + 1) pointers and the trailing slot stays IntPtr.Zero as the terminator.
        var argv = new nint[args.Length + 1];

        // Slots that Utf8 never reached remain zero, so the finally frees only the buffers that
        // were actually allocated.
        try
        {
            for (int i = 0; i < args.Length; i++)
                argv[i] = Utf8(args[i]);
            argv[args.Length] = IntPtr.Zero;

            // Pinning keeps the managed array still while mpv reads it. The strings already live
            // in unmanaged memory. For args {"seek","0"} the array holds two pointers and the zero
            // terminator.
            fixed (nint* p = argv)
                return mpv_command(ctx, p);
        }
        finally
        {
            // This runs even if mpv_command throws. The terminator slot is excluded because
            // nothing was allocated for it.
            for (int i = 0; i < args.Length; i++)
                if (argv[i] != IntPtr.Zero) Marshal.FreeHGlobal(argv[i]);
        }
    }

    public static unsafe bool TryGetDouble(nint ctx, string name, out double value)
    {
        // The local starts at 0, so a failed read yields 0. Only the returned bool says whether
        // mpv actually wrote the value.
        double v = 0;
        int rc = mpv_get_property(ctx, name, MPV_FORMAT_DOUBLE, &v);
        value = v;
        return rc == MPV_ERROR_SUCCESS;
    }

    public static unsafe bool TryGetInt64(nint ctx, string name, out long value)
    {
        long v = 0;
        int rc = mpv_get_property(ctx, name, MPV_FORMAT_INT64, &v);
        value = v;
        return rc == MPV_ERROR_SUCCESS;
    }

    public static unsafe bool TryGetFlag(nint ctx, string name, out bool value)
    {
        // FLAG is a C int, so it is read through a 4-byte local, and any non-zero value counts as
        // true.
        int v = 0;
        int rc = mpv_get_property(ctx, name, MPV_FORMAT_FLAG, &v);
        value = v != 0;
        return rc == MPV_ERROR_SUCCESS;
    }

    public static string? GetString(nint ctx, string name)
    {
        // Zero means the property is missing or unset. null is returned without calling mpv_free.
        var p = mpv_get_property_string(ctx, name);
        if (p == IntPtr.Zero) return null;
        // The text is copied into a managed string before the finally releases mpv's buffer, so
        // the result outlives the native allocation.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { mpv_free(p); }
    }

    /// <summary>
    /// A by-value parameter has a stable address for the duration of the call. The return code is
    /// passed through to the caller unchecked.
    /// </summary>
    public static unsafe int SetDouble(nint ctx, string name, double value) => mpv_set_property(ctx, name, MPV_FORMAT_DOUBLE, &value);

    public static unsafe int SetFlag(nint ctx, string name, bool value)
    {
        // A managed bool is widened to the C int that mpv expects for FLAG.
        int v = value ? 1 : 0;
        return mpv_set_property(ctx, name, MPV_FORMAT_FLAG, &v);
    }

    private static nint Utf8(string s)
    {
        // Appending '\0' before encoding builds the terminator into the buffer, so "ab" becomes 3
        // bytes. The caller owns the block and must release it with FreeHGlobal, as Command's
        // finally does.
        var bytes = Encoding.UTF8.GetBytes(s + '\0');
        var p = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        return p;
    }

    // --------------------------------------------------------------- library loading
    private static bool s_configured;
    /// <summary>
    /// Set on the first successful load, so the success message is logged only once.
    /// </summary>
    private static bool s_loggedLoad;

    /// <summary>
    /// Install the DllImport resolver exactly once, BEFORE the first P/Invoke. <paramref name="explicitPath"/>, when
    /// given, is tried first; then the app dir and the usual system locations for the current OS.
    /// </summary>
    public static void Configure(string? explicitPath)
    {
        // Later calls return early, so only the first call's explicitPath is ever used.
        // SetDllImportResolver also refuses a second resolver for the same assembly.
        if (s_configured) return;
        s_configured = true;

        // The resolver covers every DllImport in this assembly. Returning zero hands the name back
        // to the runtime's default search.
        NativeLibrary.SetDllImportResolver(typeof(LibMpv).Assembly, (name, asm, path) =>
        {
            if (name != Lib) return IntPtr.Zero;

            var candidates = new List<string>();
            // The explicit path is tried first, so it wins over any copy beside the app or in
            // system locations. An empty string is skipped like null.
            if (!string.IsNullOrEmpty(explicitPath)) candidates.Add(explicitPath);

            // Each OS list tries the app directory first. Bare file names come later and let
            // NativeLibrary.TryLoad use the OS loader's own search path.
            string baseDir = AppContext.BaseDirectory;
            if (OperatingSystem.IsWindows())
            {
                // Both the libmpv-2 and mpv-2 file names are tried, first beside the app and then
                // by bare name.
                candidates.Add(Path.Combine(baseDir, "libmpv-2.dll"));
                candidates.Add(Path.Combine(baseDir, "mpv-2.dll"));
                candidates.Add("libmpv-2.dll");
                candidates.Add("mpv-2.dll");
            }
            else if (OperatingSystem.IsMacOS())
            {
                // Bundled copies come first, then two common install prefixes, then bare names for
                // the loader's own search.
                candidates.Add(Path.Combine(baseDir, "libmpv.2.dylib"));
                candidates.Add(Path.Combine(baseDir, "libmpv.dylib"));
                candidates.Add("/opt/homebrew/lib/libmpv.2.dylib");
                candidates.Add("/opt/homebrew/lib/libmpv.dylib");
                candidates.Add("/usr/local/lib/libmpv.2.dylib");
                candidates.Add("/usr/local/lib/libmpv.dylib");
                candidates.Add("libmpv.2.dylib");
                candidates.Add("libmpv.dylib");
            }
            else
            {
                // Only the app directory is tried with the versioned name. The unversioned
                // libmpv.so is the last resort.
                candidates.Add(Path.Combine(baseDir, "libmpv.so.2"));
                candidates.Add("libmpv.so.2");
                candidates.Add("libmpv.so");
            }

            foreach (var candidate in candidates)
            {
                // The first candidate that loads wins. TryLoad reports failure without throwing,
                // so the loop continues down the list.
                if (NativeLibrary.TryLoad(candidate, out var handle))
                {
                    if (!s_loggedLoad)
                    {
                        s_loggedLoad = true;
                        Log.Info("libmpv loaded from " + candidate);
                    }
                    return handle;
                }
            }

            // Throwing instead of returning zero skips the runtime's default search. The exception
            // lists every path tried and surfaces at the first P/Invoke into libmpv.
            throw new DllNotFoundException("libmpv not found. Tried: " + string.Join(", ", candidates));
        });
    }
}
