using System;
using System.Security.Cryptography;
using System.Windows;

namespace Domino
{
  public class Uid
  {
    /// <summary>
    /// string builder for unit id to integer index
    /// </summary>
    /// <param name="s">unit id like country id = "14.100"</param>
    /// <returns>index = 14 * 0x10000 + 100</returns>
    public static int ParseIndex(string s)
    {
      // Parts after the second dot are ignored. A string with no dot makes strIndex[1] throw
      // IndexOutOfRangeException.
      var strIndex = s.Split(new char[] { '.' });
      short high = short.Parse(strIndex[0]);
      short low = short.Parse(strIndex[1]);

      // For "14.100", the result is 14 * 65536 + 100 = 917604. A negative low part is subtracted,
      // and each part must fit in a short.
      return (high << 16) + low;
    }
    public static bool TryParseIndex(string s, out int index)
    {
      index = 0;
      // Every exception, including format, overflow and a missing part, yields false with index 0.
      try { index = ParseIndex(s); return true; } catch { return false; }
    }
  }
}
