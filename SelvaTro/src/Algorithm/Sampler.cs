/*
 * Produces an OCR reading of one frame for a master at a given time, cached by master, time and
 * mode. The frame is fetched strictly first and then through relaxed and nearest-keyframe
 * fallbacks, with the outcomes counted in DecodeDiagnostics. Each property's clipped region is
 * recognised. Unique properties are reduced to a numeric cue ID, and labels overlapping the first
 * unique property's box have a leading number stripped. Confidence is judged from unique
 * properties whenever unique names exist.
 */
using System.Globalization;
using System.Linq;
using SelvaTro.Media;

namespace SelvaTro.Algorithm;

public static class Sampler
{
    public static OcrFrameResult? SampleFrameWithOCR(MasterContext ctx, Time600 time, bool uniqueOnly = false)
    {
        var master = ctx.Master;
        var uniquePropertyNames = ctx.UniquePropertyNames;

        var secondsString = time.Seconds.ToString(CultureInfo.InvariantCulture);
        // For a type name T at 12.5 s the keys are T_12.5_unique and T_12.5, so the two modes
        // never share an entry; invariant culture keeps the decimal separator a dot.
        var cacheKey = uniqueOnly ? $"{master.CuePointTypeName}_{secondsString}_unique" : $"{master.CuePointTypeName}_{secondsString}";

        var cached = ctx.Cache.Get(cacheKey);
        if (cached != null)
            return cached;

        // Strict first: we want exact-timestamp frames.
        FrameData? frame = ctx.Frames.GetFrame(time, FetchMode.Strict);
        if (frame == null)
        {
            // Fall back through progressively forgiving tiers.
            foreach (var fallback in new[] { FetchMode.Relaxed, FetchMode.NearestKeyframe })
            {
                frame = ctx.Frames.GetFrame(time, fallback);
                if (frame != null) break;
            }

            if (frame == null)
            {
                var failCount = DecodeDiagnostics.Shared.RecordFailure();
                Host.Print($"Warning: could not decode frame at {Host.F(time.Seconds, 3)}s even with relaxed tolerance — sample skipped (failure {failCount})");
                // A failed decode returns before the cache is written, so the same time is
                // attempted again next call.
                return null;
            }

            var recoveredCount = DecodeDiagnostics.Shared.RecordRecovery();
            // Only the first five recoveries and every hundredth one are logged, which keeps the
            // output bounded.
            if (recoveredCount <= 5 || recoveredCount % 100 == 0)
            {
                Host.Print($"Notice: frame at {Host.F(time.Seconds, 3)}s decoded via relaxed tolerance fallback (occurrence {recoveredCount})");
            }
        }

        var width = frame.Width;
        var height = frame.Height;
        var anchorProp = master.Properties.FirstOrDefault(p => p.IsUnique);

        var results = new List<PropertyResultWithConfidence>();
        var hasAnyValidOCR = false;
        var confidentScans = 0;
        var totalScans = 0;

        foreach (var prop in master.Properties)
        {
            if (uniqueOnly && !prop.IsUnique)
                continue;

            var validRect = prop.ValidateBounds(width, height);
            // A region that clips to under 2 px in either dimension gets an empty reading without
            // OCR, and it does not count toward confidence.
            if (validRect.Width < 2 || validRect.Height < 2)
            {
                results.Add(new PropertyResultWithConfidence(prop.Name, "", 0f));
                continue;
            }

            var ocrResult = ctx.Ocr.Recognize(frame, validRect, ctx.OcrRecognitionLevel, prop.IsUnique);
            var ocrText = ocrResult.Item1;
            var confidence = ocrResult.Item2;

            string finalText;
            if (prop.IsUnique)
            {
                finalText = TextRules.ExtractNumericCueID(ocrText);
            }
            else if (anchorProp != null && TextRules.BoundingBoxesOverlap(anchorProp.BoundingBox, prop.BoundingBox))
            {
                finalText = TextRules.StripLeadingNumericFromLabel(ocrText);
            }
            else
            {
                finalText = ocrText;
            }

            results.Add(new PropertyResultWithConfidence(prop.Name, finalText, confidence));

            // Only unique readings with at least MinimumTextLength characters are counted. Example
            // with threshold 0.8: confidences of 0.9 and 0.7 give 1 of 2, so the frame is not
            // confident.
            if (prop.IsUnique && finalText.Length >= ctx.SamplingConfig.MinimumTextLength)
            {
                hasAnyValidOCR = true;
                totalScans++;
                if (confidence >= ctx.SamplingConfig.ConfidenceThreshold)
                    confidentScans++;
            }
        }

        bool isConfident;
        if (uniquePropertyNames.Count == 0)
        {
            // With no unique names configured, any property with enough text makes the frame
            // confident.
            isConfident = results.Any(p => p.OcrTextData.Length >= ctx.SamplingConfig.MinimumTextLength);
        }
        else
        {
            isConfident = hasAnyValidOCR && confidentScans == totalScans;
        }

        var ocrFrame = new OcrFrameResult(time, results, isConfident);
        ctx.Cache.Set(cacheKey, ocrFrame);

        return ocrFrame;
    }
}
