/*
 * Turns exceptions raised by installation commands into SetupResult codes, whose numeric values
 * become the helper's exit code.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.IO;
namespace Caldaro.Setup;

internal sealed class SetupFailure : Exception
{
    internal SetupResult Result { get; }
    internal SetupFailure(SetupResult result) : base(result.ToString()) { Result = result; }

    /// <summary>
    /// The checks run in order, and the first match wins. For example, FileNotFoundException
    /// reaches the IOException test and gives StorageFailed, while an unrecognized exception gives
    /// ControlInvalid.
    /// </summary>
    internal static SetupResult Classify(Exception exception)
    {
        if (exception is SetupFailure failure) return failure.Result;
        if (exception is UnauthorizedAccessException or SecurityException) return SetupResult.PermissionDenied;
        if (exception is InvalidDataException or ArgumentException or FormatException) return SetupResult.ControlInvalid;
        if (exception is Win32Exception { NativeErrorCode: 5 }) return SetupResult.PermissionDenied;
        return exception is IOException ? SetupResult.StorageFailed : SetupResult.ControlInvalid;
    }
}

internal enum SetupResult
{
    Success = 0,
    DesktopLocked = 10,
    ServiceExitTimeout = 11,
    ServiceIdentityUnavailable = 12,
    PermissionDenied = 13,
    StorageFailed = 14,
    ControlInvalid = 15,
    PackageMismatch = 16,
    HelperTimeout = 17,
    ServiceControlUnavailable = 18,
    RestartRequired = 19,
    ServiceStartControlFailed = 20,
    InterruptedReplacement = 21
}
