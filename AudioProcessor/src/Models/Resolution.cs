namespace AudioProcessor.Models
{
  /// <summary>
  /// Resolution levels stored in a .wfcache file.
  /// </summary>
  public enum Resolution
  {
    HiRes,
    MidRes,
    LowRes
  }
}
