/*
 * Drives the search for one master across a time range. A full read at the start sets the
 * baseline. Unique properties are then sampled every coarse interval, and whenever a sample fails
 * or differs from the last confirmed reading, the preceding interval goes to IntervalSearch, which
 * updates the shared search state. A final partial interval up to endTime is searched afterwards.
 */
namespace SelvaTro.Algorithm;

public static class MasterProcessor
{
    public static void ProcessHierarchicalForMaster(MasterContext ctx, Time600 startTime, Time600 endTime)
    {
        var master = ctx.Master;
        var uniquePropertyNames = ctx.UniquePropertyNames;
        var searchState = new HierarchicalSearchState { LastConfirmedCueTime = startTime };

        var beginningSample = Sampler.SampleFrameWithOCR(ctx, startTime, uniqueOnly: false);
        if (beginningSample != null)
        {
            var beginningResults = beginningSample.ToPropertyResults();

            // The start frame is stored as a result only if it has unique text, or if there are no
            // unique names. Either way it becomes the baseline, so later samples have something to
            // compare with.
            if (uniquePropertyNames.Count == 0 || beginningResults.Any(prop => uniquePropertyNames.Contains(prop.Name) && prop.OcrTextData.Length > 0))
            {
                master.Results.Add(new MasterData((float)startTime.Seconds, beginningResults));
                ctx.State.IncrementPropertiesProcessed(beginningResults.Count);
                searchState.LastConfirmedOCRText = beginningResults;
            }
            else
            {
                searchState.LastConfirmedOCRText = beginningResults;
            }
        }

        var timeInterval = Time600.FromSeconds(ctx.SamplingConfig.CoarseIntervalSeconds);
        var currentTime = startTime + timeInterval;

        while (currentTime <= endTime)
        {
            ctx.State.UpdatePosition((float)currentTime.Seconds, master.CuePointTypeName);
            ctx.State.IncrementFramesProcessed();

            var current = Sampler.SampleFrameWithOCR(ctx, currentTime, uniqueOnly: true);

            // A failed sample counts as a change, so the interval is scanned rather than skipped.
            var needsSearch = current == null ||
                               TextRules.HasOCRTextChanged(searchState.LastConfirmedOCRText, current, uniquePropertyNames);

            if (needsSearch)
            {
                var intervalStart = currentTime - timeInterval;
                var intervalEnd = currentTime;
                IntervalSearch.SearchForCuesInInterval(ctx, intervalStart, intervalEnd, searchState);
            }

            currentTime += timeInterval;
        }

        // Check last short segment if any
        var lastIntervalStart = currentTime - timeInterval;
        if (lastIntervalStart < endTime)
        {
            IntervalSearch.SearchForCuesInInterval(ctx, lastIntervalStart, endTime, searchState);
        }
    }
}
