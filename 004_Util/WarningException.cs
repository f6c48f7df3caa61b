using System;

namespace MineRex
{
  /// <summary>A warning for the user (Util.ShowEventHandlerError shows it with the warning icon); sibling of InfoException.</summary>
  public class WarningException : Exception
  {
    /// <summary>
    /// Only a message is kept; there is no inner exception.
    /// </summary>
    public WarningException(string msg) : base(msg)
    { }
  }
}
