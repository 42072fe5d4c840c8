/*
 * Tests how Status packs its 64-bit value. The low half holds the NT code or HRESULT, or for
 * custom statuses the error code, and the severity bits appear in both halves. The high half
 * carries the component of an NT status and the extended code. The tests also check that calls for
 * the other kind of status throw, that severity can be lowered, and that StatusException formats
 * its status through a swappable formatter. The shared static settings are reset after each test.
 */
using System;
using Xunit;

namespace Obradex.Common.DiStatus.Tests
{
  /// <summary>
  /// One class, so that no two tests change Status.DefaultComponent or StatusException.Formatter at
  /// once.
  /// </summary>
  public class StatusTests : IDisposable
  {
    private class PrefixFormatter : IStatusStringFormatter
    {
      /// <summary>
      /// Formats a status as "status " followed by its value in decimal.
      /// </summary>
      public string GetFormattedString(Status status) => "status " + status.Value;
    }

    /// <summary>
    /// xUnit disposes each test's instance afterwards, so DefaultComponent goes back to null after
    /// every test.
    /// </summary>
    public void Dispose()
    {
      Status.DefaultComponent = null;
    }

    [Fact]
    public void CreateGivesACustomSuccessWithTheDefaultComponent()
    {
      Status plain = Status.Create();
      Status.DefaultComponent = Status.Components.DI_COMPONENT_SL2_SESSION_PORT;
      Status withComponent = Status.Create();

      // The custom bit shows in both halves: 0x20000000. With DI_COMPONENT_SL2_SESSION_PORT the
      // low half becomes 0x20120000, so a custom status carries the component in the low half.
      Assert.Equal(0x2000000020000000ul, plain.Value);
      Assert.True(plain.IsCustom);
      Assert.True(plain.IsSuccess);
      Assert.Equal(0x2000000020120000ul, withComponent.Value);
    }

    [Fact]
    public void CreateFromNTStatusKeepsTheCodeAndPutsTheComponentHigh()
    {
      Status plain = Status.CreateFromNTStatus(0xC0000001);
      Status.DefaultComponent = Status.Components.DI_COMPONENT_MAX;
      Status withComponent = Status.CreateFromNTStatus(0xC0000001);

      Assert.Equal(0xC0000000C0000001ul, plain.Value);
      Assert.True(plain.IsError);
      Assert.False(plain.IsCustom);
      Assert.True(plain.IsNTStatus(0xC0000001));
      // For an NT status the component goes into the high half: 0xC000 plus DI_COMPONENT_MAX gives
      // 0xCFFF. ToNTStatus still returns the low half alone.
      Assert.Equal(0xCFFF0000C0000001ul, withComponent.Value);
      Assert.Equal(0xC0000001u, withComponent.ToNTStatus());
    }

    [Fact]
    public void CreateFromWin32GivesItsHResult()
    {
      Status status = Status.CreateFromWin32(5);

      // Win32 code 5 becomes the HRESULT 0x80070005, and that HRESULT also counts as its NT code.
      // Win32 code 0 maps to 0.
      Assert.Equal(0x8000000080070005ul, status.Value);
      Assert.True(status.IsWin32Error(5));
      Assert.False(status.IsWin32Error(6));
      Assert.True(status.IsNTStatus(0x80070005));
      Assert.Equal(0x80070005u, status.ToNTStatus());
      Assert.True(Status.CreateFromWin32(0).IsNTStatus(0));
    }

    [Fact]
    public void CustomCodesAreSetAndReadBack()
    {
      Status status = Status.Create()
        .WithErrorCode(Status.ErrorCodes.DI_ERROR_PIN_INCORRECT)
        .WithExErrorCode(0xBEEF)
        .AsError();

      // Severity error plus the custom bit give 0xE in both halves. The extended code 0xBEEF sits
      // in the high half and the error code's value 2 in the low half.
      Assert.Equal(0xE000BEEFE0000002ul, status.Value);
      Assert.Equal(Status.ErrorCodes.DI_ERROR_PIN_INCORRECT, status.ErrorCode);
      Assert.True(status.HasErrorCode(Status.ErrorCodes.DI_ERROR_PIN_INCORRECT));
      Assert.False(status.HasErrorCode(Status.ErrorCodes.DI_ERROR_PIN_REQUIRED));
      Assert.True(status.HasExErrorCode(0xBEEF));
      Assert.False(status.HasExErrorCode(0xBEEE));
      Assert.True(status.IsError);
      Assert.False(status.IsSuccess);

      // Replacing a code clears the old one first.
      status.WithErrorCode(Status.ErrorCodes.DI_ERROR_PIN_REQUIRED).WithExErrorCode(1);
      // The new codes replace the old ones rather than being OR-ed in: 0xBEEF becomes 0x0001, and
      // 2 becomes 1.
      Assert.Equal(0xE0000001E0000001ul, status.Value);
      Assert.False(status.IsNTStatus(0xE0000001));
    }

    [Fact]
    public void CallsForTheOtherKindThrow()
    {
      Status nt = Status.CreateFromNTStatus(0xC0000001);
      Status custom = Status.Create();

      // HasErrorCode on an NT status answers false, while the setters and the ErrorCode getter
      // throw.
      Assert.False(nt.HasErrorCode(Status.ErrorCodes.DI_ERROR_PIN_REQUIRED));
      Assert.Throws<InvalidOperationException>(() => nt.WithErrorCode(Status.ErrorCodes.DI_ERROR_PIN_REQUIRED));
      Assert.Throws<InvalidOperationException>(() => nt.WithExErrorCode(1));
      Assert.Throws<InvalidOperationException>(() => nt.ErrorCode);
      Assert.Throws<InvalidOperationException>(() => custom.ToNTStatus());
      // The throwing calls left the value as it was.
      Assert.Equal(0xC0000000C0000001ul, nt.Value);
    }

    [Fact]
    public void WithSeverityLowersASeverity()
    {
      Status status = Status.CreateFromNTStatus(0xC0000001);

      status.AsInformational();
      // Lowering the severity from error to informational changes the top bits in both halves from
      // 0xC to 0x4. Informational also counts as success.
      Assert.Equal(0x4000000040000001ul, status.Value);
      Assert.True(status.IsInformational);
      Assert.True(status.IsSuccess);
      Assert.False(status.IsError);

      status.AsWarning();
      Assert.True(status.IsWarning);
      Assert.False(status.IsSuccess);

      status.AsSuccess();
      // Success clears the severity bits in both halves, which leaves only the code 1.
      Assert.Equal(0x0000000000000001ul, status.Value);
      Assert.False(status.IsInformational);
    }

    [Fact]
    public void StatusExceptionFormatsItsStatus()
    {
      StatusException exception = new StatusException(0xC0000000C0000001);
      // The default format is "0x" and sixteen upper-case hex digits.
      Assert.Equal("0xC0000000C0000001", exception.Message);

      IStatusStringFormatter original = StatusException.Formatter;
      try
      {
        StatusException.Formatter = new PrefixFormatter();
        // 13835058058503389185 is 0xC0000000C0000001 in decimal. The exception uses the formatter
        // in place when Message is read.
        Assert.Equal("status 13835058058503389185", exception.Message);
        // A null formatter is refused, and the previous formatter stays in place.
        Assert.Throws<ArgumentNullException>(() => StatusException.Formatter = null);
        Assert.IsType<PrefixFormatter>(StatusException.Formatter);
      }
      finally
      {
        // The formatter is static, so it is restored even when an assertion fails.
        StatusException.Formatter = original;
      }

      Assert.Throws<ArgumentNullException>(() => new StatusException(null));
    }
  }
}
