/*
 * Holds the plain data types shared by the algorithm: integer rectangles, property definitions,
 * per-frame readings with and without confidence, a master with its accumulated results, and the
 * sampling settings, configuration and search state.
 */
namespace SelvaTro.Algorithm;

public readonly struct RectInt
{
    public readonly int Left;
    public readonly int Top;
    public readonly int Width;
    public readonly int Height;

    public RectInt(int left, int top, int width, int height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public int Right => Left + Width;
    public int Bottom => Top + Height;

    public RectInt Intersect(RectInt other)
    {
        var x0 = Math.Max(Left, other.Left);
        var y0 = Math.Max(Top, other.Top);
        var x1 = Math.Min(Right, other.Right);
        var y1 = Math.Min(Bottom, other.Bottom);
        // Rectangles that don't overlap or only touch return a zero rectangle. For example,
        // (0,0,10,10) with (10,0,5,5) gives x0 = x1 = 10.
        if (x1 <= x0 || y1 <= y0)
            return new RectInt(0, 0, 0, 0);
        return new RectInt(x0, y0, x1 - x0, y1 - y0);
    }
}

public sealed class PropertyData
{
    public string Name = null!;
    public RectInt BoundingBox;
    public bool IsUnique;

    public RectInt ValidateBounds(int frameWidth, int frameHeight)
    {
        // A box lying entirely outside the frame clips to width 0, which Sampler treats as too
        // small to read.
        return BoundingBox.Intersect(new RectInt(0, 0, frameWidth, frameHeight));
    }
}

public sealed class Master
{
    public string CuePointTypeName = null!;
    public RectInt BoundingBox;
    public List<PropertyData> Properties = new();
    public List<MasterData> Results = new();
}

public sealed class MasterData
{
    public float PositionSeconds;
    public List<PropertyResult> Properties;

    public MasterData(float positionSeconds, List<PropertyResult> properties)
    {
        PositionSeconds = positionSeconds;
        Properties = properties;
    }
}

public sealed class PropertyResult
{
    public string Name = "";
    public string OcrTextData = "";

    public PropertyResult(string name, string ocrTextData)
    {
        Name = name;
        OcrTextData = ocrTextData;
    }
}

public sealed class SamplingConfig
{
    /// <summary>
    /// 9.7 s is 5820 ticks, the step between coarse samples.
    /// </summary>
    public double CoarseIntervalSeconds = 9.7;
    public float ConfidenceThreshold = 0.8f;
    public int MinimumTextLength = 1;
}

public sealed class PropertyResultWithConfidence
{
    public string Name = "";
    public string OcrTextData = "";
    public float Confidence;

    public PropertyResultWithConfidence(string name, string ocrTextData, float confidence)
    {
        Name = name;
        OcrTextData = ocrTextData;
        Confidence = confidence;
    }
}

public sealed class OcrFrameResult
{
    public Time600 Timestamp;
    public List<PropertyResultWithConfidence> Properties;
    public bool IsConfident;

    public OcrFrameResult(Time600 timestamp, List<PropertyResultWithConfidence> properties, bool isConfident)
    {
        Timestamp = timestamp;
        Properties = properties;
        IsConfident = isConfident;
    }

    /// <summary>
    /// Drops the confidences, creating new result objects.
    /// </summary>
    public List<PropertyResult> ToPropertyResults() =>
        Properties.Select(p => new PropertyResult(p.Name, p.OcrTextData)).ToList();
}

public sealed class HierarchicalSearchState
{
    public Time600 LastConfirmedCueTime = Time600.Zero;
    /// <summary>
    /// An empty reading here makes IntervalSearch build its baseline from the scan's previous ID.
    /// </summary>
    public List<PropertyResult> LastConfirmedOCRText = new();
}

public sealed class ConfigData
{
    public List<Master> Masters = new();
    public string OcrRecognitionLevel = "accurate";
    public SamplingConfig SamplingConfig = new();
}
