/*
 * Carries everything one master's search needs through the algorithm classes as a single object.
 * The fields are assigned after construction.
 */
using SelvaTro.Media;
using SelvaTro.Ocr;

namespace SelvaTro.Algorithm;

public sealed class MasterContext
{
    public Master Master = null!;
    public IFrameSource Frames = null!;
    public OcrService Ocr = null!;
    public string OcrRecognitionLevel = null!;
    public SamplingConfig SamplingConfig = null!;
    public OcrCache Cache = null!;
    public double FrameRate;
    public ProcessingState State = null!;
    public HashSet<string> UniquePropertyNames = null!;
}
