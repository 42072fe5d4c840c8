/*
 * Builds a Status from the command line, in one of three ways: an NT code in hex, a Win32 code in
 * decimal, or a named custom error code, optionally with a component name that first becomes
 * Status.DefaultComponent. It then prints the status value as StatusException formats it, its
 * severity, whether it is custom, and for a custom status its error code by name and by number.
 * Input that cannot be read exits with 2.
 */
using System;
using System.Globalization;

namespace Obradex.Common.DiStatus.Example
{
  /// <summary>
  /// Builds a status from an NT code, a Win32 code or a custom error code, and prints what it holds.
  /// </summary>
  internal static class Program
  {
    private const string USAGE = "usage: nt HEX | win32 DECIMAL | custom ERROR_CODE_NAME [COMPONENT_NAME]";

    private static int Main(string[] args)
    {
      Status status = null;
      if (args.Length == 2 && args[0] == "nt")
      {
        // An optional "0x" or "0X" prefix is dropped, since AllowHexSpecifier takes only the hex
        // digits.
        string hex = args[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? args[1].Substring(2) : args[1];
        if (uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint ntCode))
          status = Status.CreateFromNTStatus(ntCode);
      }
      else if (args.Length == 2 && args[0] == "win32")
      {
        // NumberStyles.None takes plain decimal digits only, and ushort limits the code to
        // 0..65535.
        if (ushort.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out ushort win32Code))
          status = Status.CreateFromWin32(win32Code);
      }
      else if ((args.Length == 2 || args.Length == 3) && args[0] == "custom"
        && Enum.IsDefined(typeof(Status.ErrorCodes), args[1])
        && (args.Length == 2 || Enum.IsDefined(typeof(Status.Components), args[2])))
      {
        // DefaultComponent is static and is read by Create, so it must be set before the call that
        // follows.
        if (args.Length == 3)
          Status.DefaultComponent = Enum.Parse<Status.Components>(args[2]);
        status = Status.Create().WithErrorCode(Enum.Parse<Status.ErrorCodes>(args[1])).AsError();
      }

      if (status == null)
      {
        Console.Error.WriteLine("cannot read: " + string.Join(" ", args));
        Console.Error.WriteLine(USAGE);
        return 2;
      }

      // The message of a StatusException is the status value formatted by
      // StatusException.Formatter.
      Console.WriteLine("value: " + new StatusException(status).Message);
      // Error is tested first, then warning, then informational. Success is whatever remains.
      Console.WriteLine("severity: " + (status.IsError ? "error" : status.IsWarning ? "warning"
        : status.IsInformational ? "informational" : "success"));
      Console.WriteLine("custom: " + (status.IsCustom ? "yes" : "no"));
      if (status.IsCustom)
        Console.WriteLine("error code: " + status.ErrorCode + " (" + (ushort)status.ErrorCode + ")");
      return 0;
    }
  }
}
