/*
 * Lets callers supply how a Status value is turned into text.
 */
namespace Obradex.Common.DiStatus
{
  public interface IStatusStringFormatter
  {
    string GetFormattedString(Status status);
  }
}
