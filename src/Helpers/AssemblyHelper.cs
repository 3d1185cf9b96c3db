/*
 * Returns the running application's version: the informational version with any '+' suffix cut
 * off, so "1.4.0+abc" becomes "1.4.0", or else the first three parts of the assembly version, or
 * an empty string when neither is present.
 */
using System.Reflection;

namespace CdbIngestService.Helpers;

public static class AssemblyHelper
{
  public static string GetCurrentExeVersion()
  {
    var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

    var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    if (!string.IsNullOrWhiteSpace(info))
      return info.Split('+')[0];

    return asm.GetName().Version?.ToString(3) ?? string.Empty;
  }
}
