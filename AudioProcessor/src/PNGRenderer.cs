/*
 * Converts this program's cache object into the shared library's cache type, setting its header
 * and three level data properties on a new instance, and hands it to the inherited rendering
 * methods.
 */
using MediaController.Processing.Waveform;

namespace AudioProcessor
{
  /// <summary>
  /// The shared PNGRendererSkia, drawing the cache files loaded by this program's CacheManager.
  /// </summary>
  public class PNGRenderer : PNGRendererSkia
  {
    public PNGRenderer(PNGRenderOptions options) : base(options)
    {
    }

    public List<string> RenderFromCache(WaveformCacheFile cacheFile, string resolution, string outputDirectory)
    {
      // The argument has the shared type, so this call resolves to the overload that takes it, not
      // back to this method.
      return RenderFromCache(ToShared(cacheFile), resolution, outputDirectory);
    }

    public List<string> RenderAllResolutionsFromCache(WaveformCacheFile cacheFile, string outputDirectory)
    {
      return RenderAllResolutionsFromCache(ToShared(cacheFile), outputDirectory);
    }

    private static MediaController.Processing.Waveform.WaveformCacheFile ToShared(WaveformCacheFile cacheFile)
    {
      return new MediaController.Processing.Waveform.WaveformCacheFile
      {
        Header = cacheFile.Header,
        HiResData = cacheFile.HiResData,
        MidResData = cacheFile.MidResData,
        LowResData = cacheFile.LowResData
      };
    }
  }
}
