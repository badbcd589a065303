using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Runtime.InteropServices.WindowsRuntime;
using SelvaTro.Algorithm;
using SelvaTro.Media;

namespace SelvaTro.Ocr;

/// <summary>
/// OCR engine wrapper that recognizes text from a region of a BGRA frame.
/// </summary>
public sealed class OcrService
{
    // Upscale factors tried in order, bilinear resampling toggle, and padding (in pixels)
    // placed around the scaled region.
    public static int[] FactorLadder = new[] { 2, 1, 3, 4 };
    public static bool Bilinear = true;
    public static int PaddingPx = 8;

    private readonly OcrEngine _engine;
    private OcrService(OcrEngine engine) => _engine = engine;

    /// <summary>
    /// Returns null when no OCR engine can be created for either en-US or the profile languages.
    /// </summary>
    public static OcrService? Create()
    {
        // en-US primary; if that language pack is missing, fall back to the user profile languages.
        var engine = OcrEngine.TryCreateFromLanguage(new Language("en-US"))
                     ?? OcrEngine.TryCreateFromUserProfileLanguages();
        return engine == null ? null : new OcrService(engine);
    }

    /// <summary>
    /// voteNumeric: for results expected to be numeric Cue IDs. Reads at every factor of the ladder
    /// plus two binarized reads at factor 3 (thresholds 170 and 120), extracts the numeric ID from
    /// each, folds near-duplicates and returns the most-voted ID.
    /// Non-numeric reads stop at the first factor that yields text.
    /// </summary>
    public (string Text, float Confidence) Recognize(FrameData frame, RectInt rect, string recognitionLevel,
        bool voteNumeric = false)
    {
        var text = "";
        if (!voteNumeric)
        {
            foreach (var factor in FactorLadder) { text = RecognizeAtFactor(frame, rect, factor); if (text.Length > 0) break; }
        }
        else
        {
            var votes = new List<(string Text, bool Bin)>();
            foreach (var factor in FactorLadder)
            {
                var r = RecognizeAtFactor(frame, rect, factor);
                if (r.Length > 0) votes.Add((r, false));
            }
            var binR = RecognizeAtFactor(frame, rect, 3, binThreshold: 170);
            if (binR.Length > 0) votes.Add((binR, true));
            binR = RecognizeAtFactor(frame, rect, 3, binThreshold: 120);
            if (binR.Length > 0) votes.Add((binR, true));

            // Keeps only reads that yield a numeric ID and do not start with '0', unless it has
            // the form "0.x"; "07" is dropped while "0.5" stays.
            var cands = votes.Select(r => (Txt: r.Text, Num: TextRules.ExtractNumericCueID(r.Text), r.Bin))
                             .Where(c => c.Num.Length > 0)
                             .Where(c => c.Num[0] != '0' || (c.Num.Length >= 2 && c.Num[1] == '.'))
                             .ToList();

            // Fold stripped-leading-1 suffixes into their longer "1"-prefixed twin.
            var ids = cands.Select(c => c.Num).ToHashSet();
            // When both "15" and "5" were read, "15" is rewritten to "5", treating the extra
            // leading '1' as a misread.
            cands = cands.Select(c => (c.Txt, (c.Num.Length <= 1 ? c.Num : c.Num[1..]) is var stripped &&
                                               ids.Contains(stripped) && c.Num.StartsWith('1') && c.Num.Length > 1
                                                   ? c.Num[1..] : c.Num, c.Bin)).ToList();

            // Fold a bare integer read into its most-voted decimal twin ("1" into "1.5").
            var voteCounts = cands.GroupBy(c => c.Num).ToDictionary(g => g.Key, g => g.Count());
            // Counts are taken before folding, so "1" joins the most-voted "1.x" ID by the
            // original vote counts.
            cands = cands.Select(c => FoldDecimalTruncation(c.Num, voteCounts) is var folded && folded != c.Num
                                          ? (c.Txt, folded, c.Bin) : c).ToList();

            // With no valid ID the first raw read is returned, or empty text when nothing was
            // read.
            if (cands.Count == 0)
                text = votes.Count > 0 ? votes[0].Text : "";
            else if (cands.All(c => c.Bin))
            {
                // Every valid read was binarized: drop a leading "1" from the first ID, otherwise keep its raw text.
                var id = cands[0].Num;
                text = id.Length >= 2 && id[0] == '1' ? id[1..] : cands[0].Txt;
            }
            else
            {
                // Ties in vote count keep whichever ID was grouped first, which follows ladder
                // order.
                var winner = cands.GroupBy(c => c.Num).OrderByDescending(g => g.Count()).First().Key;
                // Prefers a raw read whose own extracted ID equals the winner; otherwise the bare
                // ID is returned.
                text = cands.Where(c => c.Num == winner && TextRules.ExtractNumericCueID(c.Txt) == winner).Select(c => c.Txt).FirstOrDefault() ?? winner;
            }
        }
        // The engine result gives no score here, so confidence is 1 for any text and 0 for none.
        float confidence = text.Length > 0 ? 1.0f : 0.0f;
        return (text, confidence);
    }

    /// <summary>
    /// Maps an id without a decimal point to the most-voted id that extends it with a decimal part
    /// ("1" → "1.5"); ties are broken by ordinal order. Ids that already contain '.' are returned unchanged.
    /// </summary>
    public static string FoldDecimalTruncation(string id, IReadOnlyDictionary<string, int> voteCounts)
    {
        // Null, empty or already-decimal ids pass through unchanged.
        if (string.IsNullOrEmpty(id) || id.Contains('.')) return id;
        var prefix = id + ".";
        // Only strict extensions count: for "1" the prefix "1." must be followed by at least one
        // character, so "1." itself is not a candidate.
        return voteCounts.Keys
                         .Where(other => other.Length > prefix.Length && other.StartsWith(prefix, StringComparison.Ordinal))
                         .OrderByDescending(other => voteCounts[other])
                         .ThenBy(other => other, StringComparer.Ordinal)
                         .FirstOrDefault() ?? id;
    }

    /// <summary>
    /// Scales the region by the factor, optionally binarizes it, surrounds it with a padding border
    /// and runs OCR once; every call is counted in OcrStats.
    /// </summary>
    private string RecognizeAtFactor(FrameData frame, RectInt rect, int requestedFactor, int binThreshold = 0)
    {
        OcrStats.Increment();
        var factor = Math.Max(1, requestedFactor);
        var pad = Math.Max(0, PaddingPx);
        // Shrink the factor so the padded image stays within OcrEngine.MaxImageDimension.
        var maxDim = (int)OcrEngine.MaxImageDimension;
        var rw = rect.Width; var rh = rect.Height;
        while (factor > 1 && (rw * factor + 2 * pad > maxDim || rh * factor + 2 * pad > maxDim)) factor--;

        // Pull the ROI pixels straight out of the frame's BGRA buffer. With a threshold, the ROI is
        // first binarized (255 where the weighted luminance reaches the threshold, else 0).
        var src = frame.Bgra;
        // The stride is in pixels, not bytes; every index is multiplied by 4 for BGRA.
        var srcStride = frame.Width;
        var baseX = rect.Left;
        var baseY = rect.Top;
        if (binThreshold > 0)
        {
            var tile = new byte[rw * rh * 4];
            for (var y = 0; y < rh; y++)
                for (var x = 0; x < rw; x++)
                {
                    var si = ((rect.Top + y) * srcStride + rect.Left + x) * 4;
                    var di = (y * rw + x) * 4;
                    // Weights 1, 6 and 3 over blue, green and red, divided by 10, approximate
                    // luminance in integer arithmetic.
                    byte v = (byte)(((src[si] + src[si + 1] * 6 + src[si + 2] * 3) / 10 >= binThreshold) ? 255 : 0);
                    tile[di] = v; tile[di + 1] = v; tile[di + 2] = v; tile[di + 3] = 255;
                }
            src = tile; srcStride = rw; baseX = 0; baseY = 0;
        }

        var dstW = rw * factor;
        var dstH = rh * factor;
        var bufW = dstW + 2 * pad;
        var bufH = dstH + 2 * pad;
        // Scaled pixels are written directly into the buffer handed to SoftwareBitmap.
        var dst = new byte[bufW * bufH * 4];
        for (var y = 0; y < dstH; y++)
        {
            var dstRow = ((y + pad) * bufW + pad) * 4;
            if (Bilinear && factor > 1)
            {
                // Pixel-center mapping; clamp at ROI borders (no neighbor bleed in).
                var fy = (y + 0.5) / factor - 0.5;
                var y0 = Math.Clamp((int)Math.Floor(fy), 0, rh - 1);
                var y1 = Math.Min(y0 + 1, rh - 1);
                var ty = Math.Clamp(fy - y0, 0, 1);
                var row0 = ((baseY + y0) * srcStride + baseX) * 4;
                var row1 = ((baseY + y1) * srcStride + baseX) * 4;
                for (var x = 0; x < dstW; x++)
                {
                    var fx = (x + 0.5) / factor - 0.5;
                    var x0 = Math.Clamp((int)Math.Floor(fx), 0, rw - 1);
                    var x1 = Math.Min(x0 + 1, rw - 1);
                    var tx = Math.Clamp(fx - x0, 0, 1);
                    var di = dstRow + x * 4;
                    for (var c = 0; c < 3; c++)
                    {
                        var top = src[row0 + x0 * 4 + c] * (1 - tx) + src[row0 + x1 * 4 + c] * tx;
                        var bot = src[row1 + x0 * 4 + c] * (1 - tx) + src[row1 + x1 * 4 + c] * tx;
                        // The 0.5 rounds to nearest instead of truncating toward zero.
                        dst[di + c] = (byte)(top * (1 - ty) + bot * ty + 0.5);
                    }
                    dst[di + 3] = 255;
                }
            }
            else
            {
                // Nearest-neighbour path, also used when the factor is 1, where it is a plain
                // copy.
                var srcRow = ((baseY + y / factor) * srcStride + baseX) * 4;
                for (var x = 0; x < dstW; x++)
                {
                    var srcIdx = srcRow + (x / factor) * 4;
                    var dstIdx = dstRow + x * 4;
                    dst[dstIdx] = src[srcIdx];
                    dst[dstIdx + 1] = src[srcIdx + 1];
                    dst[dstIdx + 2] = src[srcIdx + 2];
                    dst[dstIdx + 3] = 255;
                }
            }
        }

        // Premultiplied alpha is safe for opaque pixels, which were all written with alpha 255.
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            dst.AsBuffer(), BitmapPixelFormat.Bgra8, bufW, bufH, BitmapAlphaMode.Premultiplied);
        // Blocks on the asynchronous OCR call, so each read completes before the next starts.
        var result = _engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        var raw = string.Join(" ", result.Lines.Select(l => l.Text));
        // Map slashed zeros to plain zeros.
        return raw.Replace('Ø', '0').Replace('ø', '0');
    }
}
