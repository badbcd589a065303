// Stand-in for the Windows Runtime OCR API that SelvaTro's OcrService uses and that exists only on
// Windows: Windows.Media.Ocr (OcrEngine, OcrResult, OcrLine), Windows.Graphics.Imaging
// (SoftwareBitmap, BitmapPixelFormat, BitmapAlphaMode), Windows.Globalization.Language,
// Windows.Foundation's IAsyncOperation, Windows.Storage.Streams.IBuffer and the AsBuffer/AsTask
// extensions. Only the members OcrService calls are here. The recognition is done by the tesseract
// command-line program (Debian: tesseract-ocr, tesseract-ocr-eng): the bitmap goes to it as a PPM
// image on standard input and its text lines come back on standard output. OMP_THREAD_LIMIT=1 keeps
// each run on one thread, since SelvaTro reads several masters in parallel.

using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Globalization
{
    /// <summary>A language named by its BCP-47 tag, such as "en-US".</summary>
    public sealed class Language
    {
        internal readonly string Tag;
        public Language(string languageTag) => Tag = languageTag;
    }
}

namespace Windows.Foundation
{
    /// <summary>An asynchronous operation with a result; AsTask hands back the task behind it.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal TaskOperation(Task<TResult> task) => Task = task;
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A run of bytes; AsBuffer wraps a byte array without copying it.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ArrayBuffer(byte[] bytes) => Bytes = bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            ((TaskOperation<TResult>)source).Task;
    }
}

namespace Windows.Graphics.Imaging
{
    /// <summary>Pixel layouts; OcrService hands over blue, green, red, alpha bytes.</summary>
    public enum BitmapPixelFormat
    {
        Bgra8,
    }

    public enum BitmapAlphaMode
    {
        Premultiplied,
    }

    /// <summary>An owned copy of a BGRA8 image, top row first, 4 bytes a pixel without padding.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly int Width;
        internal readonly int Height;
        internal readonly byte[] Bgra;

        private SoftwareBitmap(int width, int height, byte[] bgra)
        {
            Width = width;
            Height = height;
            Bgra = bgra;
        }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width,
            int height, BitmapAlphaMode alpha)
        {
            var bytes = ((ArrayBuffer)source).Bytes;
            if (width <= 0 || height <= 0 || bytes.Length < width * height * 4)
                throw new ArgumentException($"Buffer of {bytes.Length} bytes does not hold a {width}x{height} BGRA8 image.");
            return new SoftwareBitmap(width, height, bytes[..(width * height * 4)]);
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(string text) => Text = text;
        public string Text { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    /// <summary>
    /// Reads text with tesseract in one of its installed languages (tesseract names them by their
    /// three-letter ISO 639-2 code, "eng" for English).
    /// </summary>
    public sealed class OcrEngine
    {
        private readonly string _tessLanguage;
        private OcrEngine(string tessLanguage) => _tessLanguage = tessLanguage;

        /// <summary>tesseract refuses images wider or taller than 32767 pixels.</summary>
        public static uint MaxImageDimension => 32767;

        /// <summary>Null when tesseract is missing or has no data for the language.</summary>
        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            string code;
            try { code = CultureInfo.GetCultureInfo(language.Tag).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { return null; }
            return InstalledLanguages().Contains(code) ? new OcrEngine(code) : null;
        }

        /// <summary>The user's language here is the one LANG names, such as "de_DE.UTF-8".</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var tag = (Environment.GetEnvironmentVariable("LANG") ?? "").Split('.', '@')[0].Replace('_', '-');
            return tag is "" or "C" or "POSIX" ? null : TryCreateFromLanguage(new Language(tag));
        }

        /// <summary>
        /// Recognises on the calling thread and hands back a completed operation, so masters read in
        /// parallel do not wait on further pool threads.
        /// </summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new TaskOperation<OcrResult>(Task.FromResult(Recognize(bitmap)));

        /// <summary>
        /// The image is read as one block of text (page segmentation mode 6); each non-empty output
        /// line becomes an OcrLine.
        /// </summary>
        private OcrResult Recognize(SoftwareBitmap bitmap)
        {
            // Binary PPM: header, then red, green, blue bytes per pixel. Fully transparent pixels (such
            // as a padding margin) take the colour of the nearest pixel of the opaque area, so they
            // read as the image's own background, not as a black frame around it.
            int w = bitmap.Width, h = bitmap.Height;
            var bgra = bitmap.Bgra;
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    if (bgra[(y * w + x) * 4 + 3] != 0)
                    {
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }

            var header = Encoding.ASCII.GetBytes($"P6\n{w} {h}\n255\n");
            var image = new byte[header.Length + w * h * 3];
            header.CopyTo(image, 0);
            for (int y = 0, d = header.Length; y < h; y++)
                for (var x = 0; x < w; x++, d += 3)
                {
                    var s = (y * w + x) * 4;
                    if (bgra[s + 3] == 0 && maxX >= 0)
                        s = (Math.Clamp(y, minY, maxY) * w + Math.Clamp(x, minX, maxX)) * 4;
                    image[d] = bgra[s + 2];
                    image[d + 1] = bgra[s + 1];
                    image[d + 2] = bgra[s];
                }

            var (exitCode, output, error) = RunTesseract(image, "stdin", "stdout", "-l", _tessLanguage, "--psm", "6");
            if (exitCode != 0)
                throw new InvalidOperationException($"tesseract failed (exit {exitCode}): {error.Trim()}");
            var lines = output.Split('\n')
                              .Select(l => l.Trim().Trim('\f').Trim())
                              .Where(l => l.Length > 0)
                              .Select(l => new OcrLine(l))
                              .ToList();
            return new OcrResult(lines);
        }

        /// <summary>tesseract --list-langs prints a heading line, then one language code a line.</summary>
        private static HashSet<string> InstalledLanguages()
        {
            try
            {
                var (exitCode, output, _) = RunTesseract(null, "--list-langs");
                if (exitCode != 0) return new HashSet<string>();
                return output.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // tesseract is not installed.
                return new HashSet<string>();
            }
        }

        private static (int ExitCode, string Output, string Error) RunTesseract(byte[]? input, params string[] args)
        {
            var psi = new ProcessStartInfo("tesseract")
            {
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["OMP_THREAD_LIMIT"] = "1";

            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (input != null)
            {
                process.StandardInput.BaseStream.Write(input);
                process.StandardInput.Close();
            }
            process.WaitForExit();
            return (process.ExitCode, output.Result, error.Result);
        }
    }
}
