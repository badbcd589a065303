/*
 * Finds the first frame in a time range where the OCR reading of the unique properties differs
 * from a given earlier reading. It bisects until the range is at most ten frames wide. It then
 * steps forward one frame at a time from the left bound to five frames past the right bound,
 * taking the first confident changed frame, or failing that the earliest changed one. The chosen
 * frame is sampled again with all properties, and that sample is returned if it still differs;
 * otherwise the unique readings are merged with the other properties. Returns null when no changed
 * frame turns up.
 */
namespace SelvaTro.Algorithm;

public static class BinarySearch
{
    public static OcrFrameResult? BinarySearchForTransition(MasterContext ctx, Time600 startTime, Time600 endTime, List<PropertyResult> previousOCRText)
    {
        var uniquePropertyNames = ctx.UniquePropertyNames;
        var frameRate = ctx.FrameRate;
        var oneFrameTime = Time600.FromSeconds(1.0 / frameRate);
        var left = startTime;
        var right = endTime;
        // Bisection stops once the gap is at most ten frames; at 25 fps that is 0.4 s, or 240
        // ticks.
        var precisionThreshold = Time600.FromSeconds(10.0 / frameRate);

        while ((right - left).Seconds > precisionThreshold.Seconds)
        {
            var mid = Time600.FromSeconds((left.Seconds + right.Seconds) / 2.0);

            var midSample = Sampler.SampleFrameWithOCR(ctx, mid, uniqueOnly: true);
            if (midSample == null)
            {
                // Try nearby frames
                foreach (var offset in new[] { mid + oneFrameTime, mid - oneFrameTime })
                {
                    // A neighbour is tried only if it lies strictly inside the current bounds, so
                    // the retry never leaves the range.
                    if (offset > left && offset < right)
                    {
                        midSample = Sampler.SampleFrameWithOCR(ctx, offset, uniqueOnly: true);
                        if (midSample != null)
                            break;
                    }
                }
            }

            if (midSample != null)
            {
                // A change at mid means the boundary is at or before mid, so the right bound moves
                // in.
                if (TextRules.HasOCRTextChanged(previousOCRText, midSample, uniquePropertyNames))
                    right = mid;
                else
                    left = mid;
            }
            else
            {
                // A mid frame that can't be sampled at all is treated as unchanged, so the search
                // keeps going right.
                left = mid;
            }
        }

        // --- Forward scan to find actual first frame ---
        OcrFrameResult? finalFrame = null;
        var window = Time600.FromSeconds(5.0 / frameRate);

        var scanEnd = right + window;
        var cur = left;

        while (cur <= scanEnd)
        {
            var ocrCandidate = Sampler.SampleFrameWithOCR(ctx, cur, uniqueOnly: true);

            if (ocrCandidate != null && TextRules.HasOCRTextChanged(previousOCRText, ocrCandidate, uniquePropertyNames))
            {
                // A confident changed frame ends the scan at once; an unconfident one is kept only
                // if it is the earliest seen, as a fallback.
                if (ocrCandidate.IsConfident)
                {
                    finalFrame = ocrCandidate;
                    break;
                }
                if (finalFrame == null)
                {
                    finalFrame = ocrCandidate;
                }
            }

            cur += oneFrameTime;
        }

        if (finalFrame == null)
            return null;

        // --- Re-sample transition frame without unique filter ---
        var expanded = Sampler.SampleFrameWithOCR(ctx, finalFrame.Timestamp, uniqueOnly: false);
        if (expanded != null)
        {
            if (TextRules.HasOCRTextChanged(previousOCRText, expanded, uniquePropertyNames))
            {
                return expanded;
            }
            else
            {
                // The merge keeps the changed unique readings and the confidence flag from the
                // unique-only frame, adding only the non-unique properties from the full sample.
                var combined = finalFrame.Properties.Concat(
                    expanded.Properties.Where(p => !uniquePropertyNames.Contains(p.Name))
                ).ToList();

                return new OcrFrameResult(finalFrame.Timestamp, combined, finalFrame.IsConfident);
            }
        }

        return finalFrame;
    }
}
