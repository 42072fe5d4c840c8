/*
 * Packs a 64-bit status that either wraps a 32-bit NT status or HRESULT in its low half or holds a
 * custom code split into fields. Severity is stored twice, in bits 62-63 and 30-31, and bit 61
 * marks a custom code. Custom codes keep the error code in bits 0-15, the component in bits 16-27
 * and an extended code in bits 32-47, while wrapped codes keep the component in bits 48-59. The
 * factories build a value, and the With and As methods edit that same instance in place and return
 * it, so calls chain.
 */
using System;

namespace Obradex.Common.DiStatus
{
  public class Status
  {
    /// <summary>
    /// Component numbers are sized for a 12-bit field, and DI_COMPONENT_MIN shares 0 with the
    /// verification tool.
    /// </summary>
    public enum Components : uint
    {
      DI_COMPONENT_MIN = 0x0000,
      DI_COMPONENT_TE_MODULE_VERIFICATION_TOOL = 0x0000,
      DI_COMPONENT_TE_ACCESS_AGENT = 0x0001,
      DI_COMPONENT_TE_ACCESS_AGENT_LIB = 0x0002,
      DI_COMPONENT_TE_MODULE_DESFIRE = 0x0003,
      DI_COMPONENT_TE_MODULE_SAFESIGN = 0x0004,

      DI_COMPONENT_SL2_CREDENTIAL_PROVIDER = 16,
      DI_COMPONENT_SL2_SESSION_MANAGER = 17,
      DI_COMPONENT_SL2_SESSION_PORT = 18,
      DI_COMPONENT_SL2_TOKENMANAGER = 19,

      // < upper bound of 12 bits
      DI_COMPONENT_MAX = 0x0FFF, // 4096 - 1 -> alle 12 Bit gesetzt
    }

    /// <summary>
    /// These codes occupy the low 16 bits of a custom value; 22 and 26 to 31 have no entry here.
    /// </summary>
    public enum ErrorCodes : ushort
    {
      DI_ERROR_PIN_REQUIRED = 1,
      DI_ERROR_PIN_INCORRECT = 2,
      DI_ERROR_UNKNOWN_TOKEN = 3,
      DI_ERROR_INVALID_PARAM = 4,
      DI_ERROR_OBJECT_NOT_FOUND = 5,
      DI_ERROR_OBJECT_ALREADY_EXISTS = 6,
      DI_ERROR_INVALID_OPERATION = 7,
      DI_ERROR_NOT_ENOUGH_SPACE = 8,
      DI_ERROR_EMPTY_RESULT = 9,
      DI_ERROR_COMMUNICATION_FAILED = 10,
      DI_ERROR_CORRUPTED_DATA = 11,
      DI_ERROR_ACCESS_DENIED = 12,
      DI_ERROR_BUFFER_TOO_SMALL = 13,
      DI_ERROR_INVALID_CONFIGURATION = 14,
      DI_ERROR_CRYPTOPP_ERROR = 15,
      DI_ERROR_BAD_ALLOC = 16,
      DI_ERROR_NOT_SUPPORTED = 17,
      DI_ERROR_PKCS_ERROR = 18,
      DI_ERROR_OPERATION_ABORT = 19,
      DI_ERROR_LICENSE = 20,
      DI_ERROR_LDAP = 21,
      DI_ERROR_PIN_INVALID = 23,
      DI_ERROR_ATTRIBUTE_TYPE_INVALID = 24,
      DI_ERROR_ATTRIBUTE_SENSITIVE = 25,
      DI_ERROR_HANDLE_INVALID = 32,
      DI_ERROR_PIN_LOCKED = 33,
      DI_ERROR_PIN_CHANGE_REQUIRED = 34,
      DI_ERROR_PIN_LEN_RANGE = 35,
      DI_ERROR_PIN_FORMAT_RESTRICTED = 36
    }

    /// <summary>
    /// Each severity is written into both halves, so either 32-bit half carries it; for example,
    /// ERROR is 0xC0000000C0000000.
    /// </summary>
    public enum SEVERITY : ulong
    {
      DI_STATUS_SEVERITY_SUCCESS = 0,
      DI_STATUS_SEVERITY_INFORMATIONAL = ((ulong)1 << (30 + 32)) | ((ulong)1 << 30),
      DI_STATUS_SEVERITY_WARNING = ((ulong)2 << (30 + 32)) | ((ulong)2 << 30),
      DI_STATUS_SEVERITY_ERROR = ((ulong)3 << (30 + 32)) | ((ulong)3 << 30)
    }

    /// <summary>
    /// Static and shared by all users of the class; when set, Create and CreateFromNTStatus stamp
    /// this component into each new value.
    /// </summary>
    public static Components? DefaultComponent { get; set; } = null;

    const int DI_STATUS_BIT_SIZE = 64;  // should be 64 bit
    const int FACILITY_WIN32 = 7;

    public ulong Value { get; private set; }

    /// <summary>
    /// Lets a raw ulong stand where a Status is expected; the number is stored unchanged, with no
    /// check of its layout.
    /// </summary>
    static public implicit operator Status(ulong diStatus)
    {
      return new Status(diStatus);
    }

    public Status(ulong diStatus)
    {
      Value = diStatus;
    }

    /// <summary>
    /// With DefaultComponent set to DI_COMPONENT_SL2_SESSION_MANAGER (0x11), the result is
    /// 0x2000000020110000: custom flags in bits 61 and 29, the component in bits 16-27, success
    /// severity and error code 0.
    /// </summary>
    public static Status Create()
    {
      if (DefaultComponent != null)
      {
        return new Status(0)
          .AsCustom()
          .WithComponent((Components)DefaultComponent)
          .AsSuccess();
      }
      return new Status(0)
        .AsCustom()
        .AsSuccess();
    }

    /// <summary>
    /// The code is copied into both halves, then bits 32-59 are cleared, so the upper half keeps
    /// only the top four bits of ntCode, its severity among them. For example, 0xC0000022 becomes
    /// 0xC0000000C0000022, which reads as error severity, and the cleared bits 48-59 are free for
    /// DefaultComponent.
    /// </summary>
    public static Status CreateFromNTStatus(uint ntCode)
    {
      if (DefaultComponent != null)
      {
        return new Status(((ulong)ntCode << 32) | (ulong)ntCode)
          .ClearBits(32, 28)
          .WithComponent((Components)DefaultComponent);
      }

      return new Status(((ulong)ntCode << 32) | (ulong)ntCode)
        .ClearBits(32, 28);
    }

    /// <summary>
    /// Win32 code 5 maps to 0x80070005 and is stored as 0x8000000080070005; code 0 maps to 0.
    /// </summary>
    public static Status CreateFromWin32(ushort win32Code)
    {
      return CreateFromNTStatus(HRESULT_FROM_WIN32(win32Code));
    }

    /// <summary>
    /// Builds count one-bits shifted to pos and clears them, so ClearBits(30, 2) clears mask
    /// 0xC0000000; count must stay below 64 for the shift to build the mask.
    /// </summary>
    private Status ClearBits(int pos, int count)
    {
      Value = (~((((ulong)1 << count) - 1) << pos)) & Value; return this;
    }

    /// <summary>
    /// Sets the custom flag in both halves, mirroring how severity is stored, although IsCustom
    /// tests only bit 61.
    /// </summary>
    private Status AsCustom()
    {
      Value = (Value | ((ulong)1 << 61));
      Value = (Value | ((ulong)1 << 29));
      return this;
    }

    /// <summary>
    /// Masks both severity fields and compares them with the doubled enum value, so a value whose
    /// two halves disagree matches no severity.
    /// </summary>
    public bool IsStatusSeverity(SEVERITY severity)
    {
      return (Value & (((ulong)3 << 62) | ((ulong)3 << 30))) == (ulong)severity;
    }

    /// <summary>
    /// Informational counts as success, so IsSuccess and IsInformational can both be true.
    /// </summary>
    public bool IsSuccess => IsStatusSeverity(SEVERITY.DI_STATUS_SEVERITY_SUCCESS) || IsStatusSeverity(SEVERITY.DI_STATUS_SEVERITY_INFORMATIONAL);
    public bool IsInformational => IsStatusSeverity(SEVERITY.DI_STATUS_SEVERITY_INFORMATIONAL);
    public bool IsWarning => IsStatusSeverity(SEVERITY.DI_STATUS_SEVERITY_WARNING);
    public bool IsError => IsStatusSeverity(SEVERITY.DI_STATUS_SEVERITY_ERROR);
    public bool IsCustom => (Value & ((ulong)1 << (DI_STATUS_BIT_SIZE - 3))) == ((ulong)1 << (DI_STATUS_BIT_SIZE - 3));

    /// <summary>
    /// Wrapped NT codes return false rather than having their low 16 bits compared.
    /// </summary>
    public bool HasErrorCode(ErrorCodes errorCode)
    {
      if (!IsCustom)
        return false;
      return (Value & ushort.MaxValue) == (ulong)errorCode;
    }

    public bool HasExErrorCode(ushort exErrorCode)
    {
      if (!IsCustom)
        return false;
      return (Value & ((ulong)ushort.MaxValue << (DI_STATUS_BIT_SIZE >> 1))) == ((ulong)exErrorCode << (DI_STATUS_BIT_SIZE >> 1));
    }
    /// <summary>
    /// Throws for wrapped NT codes, so check IsCustom before reading.
    /// </summary>
    public ErrorCodes ErrorCode
    {
      get
      {
        if (IsCustom)
          return (ErrorCodes)(Value & (ulong.MaxValue >> (DI_STATUS_BIT_SIZE >> 1)));
        throw new InvalidOperationException("status is not custom");
      }
    }

    /// <summary>
    /// Compares the low 32 bits, which hold the whole NT code; custom values never match.
    /// </summary>
    public bool IsNTStatus(uint ntCode)
    {
      return !IsCustom && (uint)Value == ntCode;
    }

    public bool IsWin32Error(ushort win32Code)
    {
      return IsNTStatus(HRESULT_FROM_WIN32(win32Code));
    }

    /// <summary>
    /// Both fields are cleared first so the OR cannot merge an old severity with the new one;
    /// setting error on 0x2000000020000000 yields 0xE0000000E0000000.
    /// </summary>
    public Status WithSeverity(SEVERITY severity)
    {
      ClearBits(62, 2).ClearBits(30, 2);
      Value |= (ulong)severity;

      return this;
    }

    public Status AsSuccess()
    {
      return WithSeverity(SEVERITY.DI_STATUS_SEVERITY_SUCCESS);
    }

    public Status AsInformational()
    {
      return WithSeverity(SEVERITY.DI_STATUS_SEVERITY_INFORMATIONAL);
    }

    public Status AsWarning()
    {
      return WithSeverity(SEVERITY.DI_STATUS_SEVERITY_WARNING);
    }

    public Status AsError()
    {
      return WithSeverity(SEVERITY.DI_STATUS_SEVERITY_ERROR);
    }

    /// <summary>
    /// Where the component goes depends on the custom flag, so the flag must be set before this
    /// call. The component is ORed in unmasked and relies on the 12-bit range of Components.
    /// </summary>
    public Status WithComponent(Components component)
    {
      if (IsCustom)
      {
        ClearBits(16, 12);
        Value |= ((uint)(component)) << 16;
      }
      else
      {
        ClearBits(48, 12);
        Value |= ((ulong)(uint)(component)) << 48;
      }
      return this;
    }

    /// <summary>
    /// Wrapped NT codes throw here instead of having part of the NT code overwritten.
    /// </summary>
    public Status WithErrorCode(ErrorCodes errorCode)
    {
      if (IsCustom)
      {
        ClearBits(0, 16);
        Value |= (ushort)errorCode;
      }
      else
      {
        throw new InvalidOperationException("this error code is not custom");
      }
      return this;
    }

    /// <summary>
    /// Bits 32-47 hold this field only for custom values; for wrapped codes they were cleared or
    /// hold the component.
    /// </summary>
    public Status WithExErrorCode(ushort exErrorCode)
    {
      if (IsCustom)
      {
        ClearBits(32, 16);
        Value |= ((ulong)exErrorCode << (DI_STATUS_BIT_SIZE >> 1));
      }
      else
      {
        throw new InvalidOperationException("this error code is not custom");
      }
      return this;
    }

    /// <summary>
    /// Returns the low 32 bits, which drops any component stored in the upper half.
    /// </summary>
    public uint ToNTStatus()
    {
      if (IsCustom)
      {
        throw new InvalidOperationException("error code is custom");
      }
      return (uint)Value;
    }

    /// <summary>
    /// Zero passes through as 0; other codes get facility 7 at bit 16 and bit 31 set, so 2 becomes
    /// 0x80070002.
    /// </summary>
    private static uint HRESULT_FROM_WIN32(ushort win32Code)
    {
      return ((((uint)(win32Code)) <= 0) ? ((uint)(win32Code)) : ((uint)(((win32Code) & 0x0000FFFF) | (FACILITY_WIN32 << 16) | 0x80000000)));
    }
  }
}
