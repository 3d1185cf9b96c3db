/*
 * Tells whether expectedChar appears within the first n characters with only whitespace before it.
 * For example, "  {" is true with n=3 and false with n=2.
 */
namespace CdbIngestService.Helpers;

public class StringHelper
{
  public static bool StartsWithCharIgnoringLeadingWhitespaceWithinN(string? input, int n, char expectedChar)
  {
    if (input is null || n <= 0)
      return false;

    ReadOnlySpan<char> span = input.AsSpan();
    int maxCount = Math.Min(n, span.Length);

    for (int i = 0; i < maxCount; i++)
    {
      char c = span[i];

      if (c == expectedChar)
        return true;

      if (!char.IsWhiteSpace(c))
        return false;
    }

    // Reached when the first n characters hold only whitespace, or when the string is empty.
    return false;
  }
}
