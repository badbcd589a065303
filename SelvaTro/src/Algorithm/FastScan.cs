/*
 * Steps through a time range at a fixed interval, reading only the unique properties, and records
 * each point where the first unique property's text changes to a new non-empty value. Each
 * TransitionInfo brackets the change between the last time a non-empty ID was seen and the time
 * the new one appeared, so a later bisection has bounds on both sides. The last step is clamped to
 * endTime, so the end of the range is always sampled.
 */
namespace SelvaTro.Algorithm;

public sealed class TransitionInfo
{
    public Time600 PreviousTime;
    public Time600 TransitionTime;
    public string PreviousCueID;
    public string NewCueID;

    public TransitionInfo(Time600 previousTime, Time600 transitionTime, string previousCueID, string newCueID)
    {
        PreviousTime = previousTime;
        TransitionTime = transitionTime;
        PreviousCueID = previousCueID;
        NewCueID = newCueID;
    }
}

public static class FastScan
{
    public static List<TransitionInfo> FastScanForTransitions(MasterContext ctx, Time600 startTime, Time600 endTime, string lastKnownCueID, double scanInterval = 0.5)
    {
        var transitions = new List<TransitionInfo>();
        var interval = Time600.FromSeconds(scanInterval);
        var currentTime = startTime;
        // This only moves forward on frames with a non-empty ID, so failed or blank reads between
        // cues widen the bracket instead of shrinking it.
        var lastValidTimestamp = startTime;
        var lastCueIDFromUniqueProperty = lastKnownCueID;

        while (currentTime <= endTime)
        {
            var ocrResult = Sampler.SampleFrameWithOCR(ctx, currentTime, uniqueOnly: true);

            if (ocrResult != null)
            {
                var currentCueIDFromUniqueProperty = ocrResult.Properties.FirstOrDefault(p => ctx.UniquePropertyNames.Contains(p.Name))?.OcrTextData ?? "";

                // An empty read never counts as a transition, and it never replaces the last known
                // ID.
                if (currentCueIDFromUniqueProperty.Length > 0 && currentCueIDFromUniqueProperty != lastCueIDFromUniqueProperty)
                {
                    transitions.Add(new TransitionInfo(lastValidTimestamp, currentTime, lastCueIDFromUniqueProperty, currentCueIDFromUniqueProperty));
                    lastCueIDFromUniqueProperty = currentCueIDFromUniqueProperty;
                }

                if (currentCueIDFromUniqueProperty.Length > 0)
                {
                    lastValidTimestamp = currentTime;
                }
            }

            // Example with start 0, end 1.2 and interval 0.5: samples are taken at 0, 0.5, 1.0 and
            // the clamped 1.2, and the loop then exits here.
            if (currentTime == endTime)
                break;

            currentTime += interval;
            if (currentTime > endTime)
                currentTime = endTime;
        }

        return transitions;
    }
}
