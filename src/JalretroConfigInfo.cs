using System.Collections.Generic;

namespace QuaraRex
{
  /// <summary>
  /// Holds the launcher's settings, read by key.
  /// </summary>
  public class JalretroConfigInfo
  {
    public Dictionary<string, string> values;

    public JalretroConfigInfo(Dictionary<string, string> values)
    {
      this.values = values;
    }
  }
}
