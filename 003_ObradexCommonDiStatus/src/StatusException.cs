/*
 * Wraps a Status in an exception whose Message comes from a formatter shared by all instances; by
 * default the message is the 64-bit value in hex.
 */
using System;

namespace Obradex.Common.DiStatus
{
  public class StatusException : Exception
  {
    private static IStatusStringFormatter formatter = new DefaultFormatter();
    public static IStatusStringFormatter Formatter
    {
      get => formatter;
      set
      {
        formatter = value ?? throw new ArgumentNullException("the formatter can not be set to null");
      }
    }

    public Status Status { get; private set; }

    public StatusException(Status status)
    {
      Status = status ?? throw new ArgumentNullException("status must be set");
    }

    /// <summary>
    /// Built on every read, so replacing Formatter changes the message of exceptions already
    /// thrown.
    /// </summary>
    public override string Message => Formatter.GetFormattedString(Status);

    private class DefaultFormatter : IStatusStringFormatter
    {
      public string GetFormattedString(Status status) => string.Format("0x{0:X16}", status.Value);
    }
  }
}
