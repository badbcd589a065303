/*
 * Turns one coarse interval into confirmed cue boundaries. A fast scan returns bracketed
 * transitions. For each one, bisection finds the exact changed frame, which is appended to the
 * master's results and becomes the confirmed state in the shared search state. If the confirmed ID
 * is not yet the expected new ID, for example when several cues passed within one scan step, the
 * search restarts from that frame, for up to eight passes.
 */
namespace SelvaTro.Algorithm;

public static class IntervalSearch
{
    public static void SearchForCuesInInterval(MasterContext ctx, Time600 startTime, Time600 endTime, HierarchicalSearchState searchState)
    {
        var master = ctx.Master;
        var uniquePropertyNames = ctx.UniquePropertyNames;
        var frameRate = ctx.FrameRate;

        // The ID from the last confirmed reading seeds the fast scan, so the first transition is
        // measured against what was confirmed before this interval.
        var currentCueIDFromUniqueProperty = searchState.LastConfirmedOCRText.FirstOrDefault(p => uniquePropertyNames.Contains(p.Name))?.OcrTextData ?? "";

        var transitions = FastScan.FastScanForTransitions(ctx, startTime, endTime, currentCueIDFromUniqueProperty);

        if (transitions.Count == 0)
            return;

        // Chase each transition: after every confirmed boundary the search restarts
        // from it until the expected cue ID is reached, with a capped number of passes.
        foreach (var transition in transitions)
        {
            var currentOCRText = searchState.LastConfirmedOCRText.FirstOrDefault(p => uniquePropertyNames.Contains(p.Name))?.OcrTextData ?? "";

            List<PropertyResult> previousOCR;
            // The full confirmed reading is the baseline only when it agrees with the scan's
            // previous ID and is non-empty. Otherwise a baseline is built that has the previous ID
            // under every unique name.
            if (transition.PreviousCueID == currentOCRText && searchState.LastConfirmedOCRText.Count > 0)
            {
                previousOCR = searchState.LastConfirmedOCRText;
            }
            else
            {
                previousOCR = uniquePropertyNames.Select(name => new PropertyResult(name, transition.PreviousCueID)).ToList();
            }

            var searchStart = transition.PreviousTime;
            // When the bracket starts at the interval start, the search reaches back to the last
            // confirmed cue time if that is earlier, because the change may lie before this
            // interval.
            if (searchStart <= startTime)
            {
                var carryOverTime = searchState.LastConfirmedCueTime;
                if (carryOverTime < searchStart)
                    searchStart = carryOverTime;
            }

            // Chase loop: stop once the confirmed cue ID matches the new one, is empty,
            // or the found timestamp no longer moves past the search start.
            const int maxPasses = 8;
            for (var pass = 0; pass < maxPasses; pass++)
            {
                var transitionSample = BinarySearch.BinarySearchForTransition(ctx, searchStart, transition.TransitionTime, previousOCR);

                if (transitionSample == null)
                    break;

                var results = transitionSample.ToPropertyResults();
                var transitionTimestamp = transitionSample.Timestamp;

                var confirmedTimestamp = transitionTimestamp;
                // Data counts as present when no unique names are configured or when any unique
                // property read some text.
                var hasData = uniquePropertyNames.Count == 0 || results.Any(prop => uniquePropertyNames.Contains(prop.Name) && prop.OcrTextData.Length > 0);

                if (!hasData)
                {
                    // As a fallback, the full sample at the scan's transition time is used, along
                    // with that time, if it has unique text.
                    var finalSample = Sampler.SampleFrameWithOCR(ctx, transition.TransitionTime, uniqueOnly: false);
                    if (finalSample != null)
                    {
                        var finalResults = finalSample.ToPropertyResults();
                        if (finalResults.Any(prop => uniquePropertyNames.Contains(prop.Name) && prop.OcrTextData.Length > 0))
                        {
                            results = finalResults;
                            hasData = true;
                            confirmedTimestamp = transition.TransitionTime;
                        }
                    }
                }

                if (!hasData)
                    break;

                var masterData = new MasterData((float)transitionTimestamp.Seconds, results);

                if (master.Results.Count > 0)
                {
                    var lastResult = master.Results[^1];
                    // Entries within two frames of the previous result are collapsed into one; at
                    // 25 fps that is 0.08 s. The merged entry keeps the earlier position and takes
                    // the newer readings.
                    if (Math.Abs(lastResult.PositionSeconds - transitionTimestamp.Seconds) <= 2.0 / frameRate)
                    {
                        masterData = new MasterData(Math.Min(lastResult.PositionSeconds, masterData.PositionSeconds), results);
                        master.Results.RemoveAt(master.Results.Count - 1);
                    }
                }

                master.Results.Add(masterData);
                ctx.State.IncrementPropertiesProcessed(results.Count);
                searchState.LastConfirmedCueTime = confirmedTimestamp;
                searchState.LastConfirmedOCRText = results;

                var confirmedUniqueText = results
                    .FirstOrDefault(p => uniquePropertyNames.Contains(p.Name))
                    ?.OcrTextData ?? "";

                if (confirmedUniqueText.Length == 0 ||
                    confirmedUniqueText == transition.NewCueID)
                {
                    break;
                }

                // If the found frame did not move past the search start, another pass would repeat
                // the same search, so the loop stops.
                if (transitionTimestamp <= searchStart)
                    break;

                searchStart = transitionTimestamp;
                previousOCR = results;
            }
        }
    }
}
