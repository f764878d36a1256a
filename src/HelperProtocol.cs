using System.ServiceProcess;

namespace RaldeVia
{
    // Constants shared by the client and the elevated helper; application messages live under Protocol/.
    #region the wire: what both sides parse

    internal static class HelperProtocol
    {
        // Named-pipe transport between helper and client.
        public const string PipeName = "RaldeViaSecureDesktop";
        /// <summary>
        /// Pipe opcodes; both ends read the same byte values.
        /// </summary>
        public const byte OpCapture = 1;
        public const byte OpInput = 2;
        public const byte OpSas = 3;
        public const byte OpPing = 4;

        public const string ServiceName = "RaldeViaUac";
        public const string LogFile = "service.log";
        /// <summary>
        /// Status byte values shared with the helper.
        /// </summary>
        public const byte StatusOk = 1;
        public const byte StatusNotSecure = 2;
        public const byte StatusFailed = 3;
        public const string SasEventName = @"Global\RaldeVia-SendSas";   // the service opens it under SYSTEM, so it has to be global

        /// <summary>
        /// Limits shared by both ends of the pipe.
        /// </summary>
        public const int MaxSide = 16384;
        public const int MaxInputs = 64;
    }
    #endregion
}
