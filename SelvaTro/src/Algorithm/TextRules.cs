/*
 * Cleans OCR label text and decides whether two OCR reads say the same thing. ExtractNumericCueID
 * and StripLeadingNumericFromLabel split a leading cue number from the label that follows it.
 * CleanTimingInfoFromLabel cuts trailing time or percent text using the compiled patterns below,
 * and CleanMasterResults runs it over every non-cueid property of every cue. AreTextsSimilar
 * scores two strings with a length pre-check and then a normalized LevenshteinDistance.
 * ArePropertiesEqual applies that score to the unique properties only, and HasOCRTextChanged
 * returns the negation of that comparison.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelvaTro.Algorithm;

/// <summary>
/// Text comparison and label-cleaning rules for OCR results.
/// </summary>
public static class TextRules
{
    /// <summary>
    /// Keeps digits and dots from the start up to the first space, skips any other character
    /// without stopping, then drops trailing dots. For example, "12.3a. Intro" collects "12.3." and
    /// returns "12.3". char.IsDigit also accepts non-ASCII digits.
    /// </summary>
    public static string ExtractNumericCueID(string text)
    {
        string trimmed = text.Trim();
        var sb = new StringBuilder();
        foreach (char ch in trimmed)
        {
            if (ch == ' ')
                break;
            if (char.IsDigit(ch) || ch == '.')
                sb.Append(ch);
        }

        // "5." becomes "5", and a dots-only prefix such as "..." becomes "".
        while (sb.Length > 0 && sb[sb.Length - 1] == '.')
            sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Counts a prefix made of digits, dots and bullet marks. A space joins the prefix and ends it
    /// only once a digit or dot has been seen. "3.2 Scene" counts 4 characters and returns "Scene".
    /// "• 3. Intro" stops at the space after the bullet, so it returns "3. Intro".
    /// </summary>
    public static string StripLeadingNumericFromLabel(string text)
    {
        string trimmed = text.Trim();
        int numericPrefixLength = 0;

        var bulletMarks = new HashSet<char> { '·', '•', '◦' };
        bool hasDigits = false;

        foreach (char ch in trimmed)
        {
            if (char.IsDigit(ch) || ch == '.')
            {
                hasDigits = true;
                numericPrefixLength++;
            }
            else if (ch == ' ' && hasDigits)
            {
                numericPrefixLength++;
                break;
            }
            else if (bulletMarks.Contains(ch))
            {
                numericPrefixLength++;
            }
            else
            {
                break;
            }
        }

        // When nothing was counted, the trimmed text is returned unchanged.
        if (numericPrefixLength > 0 && numericPrefixLength <= trimmed.Length)
        {
            return trimmed.Substring(numericPrefixLength).Trim();
        }

        return trimmed;
    }

    /// <summary>
    /// Compares only horizontal extents, so the vertical positions of the boxes never matter. Boxes
    /// that merely touch (box1.Right == box2.Left) do not count as overlapping.
    /// </summary>
    public static bool BoundingBoxesOverlap(RectInt box1, RectInt box2)
    {
        return box1.Left < box2.Right && box2.Left < box1.Right;
    }

    /// <summary>
    /// Two empty strings are similar, but one empty string never is. Texts made only of ASCII
    /// digits and dots must match exactly, so "12" and "13" differ despite a single edit. "Chapter
    /// 10" vs "Chapter 1O" gives distance 1 over length 10, which is 0.9 and passes the default
    /// threshold.
    /// </summary>
    public static bool AreTextsSimilar(string text1, string text2, double threshold = 0.9)
    {
        if (text1.Length == 0 || text2.Length == 0)
        {
            return text1 == text2;
        }

        bool text1Numeric = text1.All(c => char.IsAsciiDigit(c) || c == '.');
        bool text2Numeric = text2.All(c => char.IsAsciiDigit(c) || c == '.');

        if (text1Numeric && text2Numeric)
        {
            return text1 == text2;
        }

        // Because the distance is at least the length difference, similarity can never exceed
        // min/max. A ratio below the threshold therefore already decides false; this step only
        // avoids the O(n·m) distance. For example, "abc" vs "abcd" gives 0.75.
        double lengthRatio = (double)Math.Min(text1.Length, text2.Length) / Math.Max(text1.Length, text2.Length);
        if (lengthRatio < threshold)
        {
            return false;
        }

        int distance = LevenshteinDistance(text1, text2);
        int maxLength = Math.Max(text1.Length, text2.Length);
        double similarity = 1.0 - (double)distance / maxLength;

        return similarity >= threshold;
    }

    /// <summary>
    /// Two-row dynamic programming: previous[j] holds the distance between the first i characters
    /// of a and the first j of b. The rows are swapped after each i, so the last row computed ends
    /// up in previous.
    /// </summary>
    public static int LevenshteinDistance(string a, string b)
    {
        int aLen = a.Length;
        int bLen = b.Length;

        if (aLen == 0) return bLen;
        if (bLen == 0) return aLen;

        int[] previous = new int[bLen + 1];
        int[] current = new int[bLen + 1];

        for (int j = 0; j <= bLen; j++)
        {
            previous[j] = j;
        }

        for (int i = 0; i < aLen; i++)
        {
            current[0] = i + 1;
            for (int j = 0; j < bLen; j++)
            {
                int cost = a[i] == b[j] ? 0 : 1;
                // Takes the cheapest of insertion, deletion, and substitution (cost 0 when the
                // characters match).
                current[j + 1] = Math.Min(Math.Min(current[j] + 1, previous[j + 1] + 1), previous[j] + cost);
            }
            int[] temp = current;
            current = previous;
            previous = temp;
        }

        return previous[bLen];
    }

    /// <summary>
    /// Returns false when there are no unique names, or when either list has none of them. A unique
    /// name present on only one side is skipped rather than counted as a difference. ToDictionary
    /// throws if one list holds two properties with the same unique name.
    /// </summary>
    public static bool ArePropertiesEqual(List<PropertyResult> properties1, List<PropertyResult> properties2, HashSet<string> uniquePropertyNames, double similarityThreshold = 0.9)
    {
        if (uniquePropertyNames.Count == 0)
        {
            return false;
        }

        var props1 = properties1.Where(p => uniquePropertyNames.Contains(p.Name)).ToList();
        var props2 = properties2.Where(p => uniquePropertyNames.Contains(p.Name)).ToList();

        if (props1.Count == 0 || props2.Count == 0)
        {
            return false;
        }

        var dict1 = props1.ToDictionary(p => p.Name, p => p.OcrTextData);
        var dict2 = props2.ToDictionary(p => p.Name, p => p.OcrTextData);

        foreach (string propertyName in uniquePropertyNames)
        {
            if (dict1.TryGetValue(propertyName, out string text1) &&
                dict2.TryGetValue(propertyName, out string text2))
            {
                if (!AreTextsSimilar(text1, text2, similarityThreshold))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// An empty unique-name set, or no unique properties on either side, therefore reports a
    /// change.
    /// </summary>
    public static bool HasOCRTextChanged(List<PropertyResult> previous, OcrFrameResult current, HashSet<string> uniquePropertyNames, double similarityThreshold = 0.9)
    {
        return !ArePropertiesEqual(previous, current.ToPropertyResults(), uniquePropertyNames, similarityThreshold);
    }

    /// <summary>
    /// The time needs at least one real digit, so a word ending in "os" (such as "Photos") is not
    /// taken for a misread "0s".
    /// </summary>
    private static readonly Regex TimeWithNumberPattern = new Regex(
        @"\s*-?\s*(?=[Oo.]*[0-9])[0-9Oo]+\.?[0-9Oo]*s\s*[0-9Oo]*%?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Trailing percentage where O/o may stand for zero; "Intro 5O%" leaves "Intro".
    /// </summary>
    private static readonly Regex PercentOnlyPattern = new Regex(
        @"\s*-?\s*[0-9Oo]+%\s*$",
        RegexOptions.Compiled);

    private static readonly Regex WinTimeMisreadPattern = new Regex(
        @"(?<=^|\s)-?[0Oo][0-9OoIl]*\.?\s?[0-9OoIl]*[sS]\s*[0-9OoIl]*%?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs whitespace before it; "Title 0." leaves "Title".
    /// </summary>
    private static readonly Regex WinBareZeroDotPattern = new Regex(
        @"\s+-?[0Oo]+\.\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// The percent pattern is tried only when the time pattern fails. The misread pattern then runs
    /// on the already shortened text, and the bare-zero-dot pattern runs only if that fails. "Intro
    /// 12.5s 40%" matches the time pattern at the space and returns "Intro".
    /// </summary>
    public static string CleanTimingInfoFromLabel(string label)
    {
        string result = label;

        var timeMatch = TimeWithNumberPattern.Match(result);
        if (timeMatch.Success)
        {
            result = result.Substring(0, timeMatch.Index).Trim();
        }
        else
        {
            var percentMatch = PercentOnlyPattern.Match(result);
            if (percentMatch.Success)
            {
                result = result.Substring(0, percentMatch.Index).Trim();
            }
        }

        var winMisreadMatch = WinTimeMisreadPattern.Match(result);
        if (winMisreadMatch.Success)
        {
            return result.Substring(0, winMisreadMatch.Index).Trim();
        }

        if (WinBareZeroDotPattern.IsMatch(result))
        {
            var m = WinBareZeroDotPattern.Match(result);
            return result.Substring(0, m.Index).Trim();
        }

        return result;
    }

    /// <summary>
    /// Replaces each cue's Properties with a new list. Properties named cueid (in any case) keep
    /// the same object; every other property is rebuilt, even when its text did not change.
    /// </summary>
    public static void CleanMasterResults(List<Master> masters)
    {
        int totalCleaned = 0;

        foreach (var master in masters)
        {
            foreach (var cueResult in master.Results)
            {
                cueResult.Properties = cueResult.Properties.Select(property =>
                {
                    if (!string.Equals(property.Name, "cueid", StringComparison.OrdinalIgnoreCase))
                    {
                        var cleaned = CleanTimingInfoFromLabel(property.OcrTextData);
                        // Removes leading bullets one at a time, trimming after each one.
                        while (cleaned.Length > 0 && (cleaned[0] == '·' || cleaned[0] == '•' || cleaned[0] == '◦'))
                        {
                            cleaned = cleaned.Substring(1, cleaned.Length - 1).Trim();
                        }

                        // Compared against the original text, so a property is counted once
                        // however many steps changed it.
                        if (cleaned != property.OcrTextData)
                        {
                            totalCleaned++;
                        }

                        return new PropertyResult(property.Name, cleaned);
                    }
                    return property;
                }).ToList();
            }
        }

        if (totalCleaned > 0)
        {
            Console.Out.Write($"Cleaned timing/progress info from {totalCleaned} label(s)\n");
        }
    }
}
