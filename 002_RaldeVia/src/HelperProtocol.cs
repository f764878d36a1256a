using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RaldeVia;

internal static class HelperProtocol
{
    public const string PipeName = "RaldeViaSecureDesktop";
    public const byte OpCapture = 1, OpInput = 2, OpSas = 3, OpPing = 4;
    public const string ServiceName = "RaldeViaUac";
    public const string LogFile = "service.log";
    public const byte StatusOk = 1, StatusNotSecure = 2, StatusFailed = 3;
    /// <summary>
    /// Global prefix places the event in the machine-wide namespace, so processes in other sessions
    /// can open it by name.
    /// </summary>
    public const string SasEventName = @"Global\RaldeVia-SendSas";
    /// <summary>
    /// Upper bound for a captured frame dimension.
    /// </summary>
    public const int MaxSide = 16384;
    public const int MaxInputs = 64;
}
