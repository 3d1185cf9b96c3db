/*
 * Holds one flag that ConfigureKestrelOptions copies onto Kestrel's AllowHostHeaderOverride.
 */
namespace CdbIngestService.Hosting;

public class KestrelWorkaroundsOptions
{
  public bool AllowHostHeaderOverride { get; set; }
}
