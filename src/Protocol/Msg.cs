using System.IO;

namespace RaldeVia.Protocol
{
    /// <summary>
    /// Типы сообщений протокола.
    /// </summary>
    public enum Msg : byte
    {
        // These values are the type byte in every frame header, so changing one breaks talking to
        // existing peers. The gaps between groups leave room to add new types.

        // --- Registration and connection ---
        HostRegister = 1,
        RegisterResult = 2,
        ViewerConnect = 3,
        ConnectResult = 4,
        IncomingSession = 5,
        HostSessionJoin = 6,
        Ping = 7,
        Pong = 8,
        // --- Server list and updates ---
        ServerList = 9,
        UpdateCheck = 10,
        UpdateInfo = 11,
        UpdateGet = 12,
        UpdateData = 13,
        // --- Authentication and encryption (inside the channel) ---
        // Message assignment is part of the wire; mirror it here, don't renumber.
        AuthChallenge = 20,
        AuthResponse = 21,
        AuthResult = 22,
        SecureHello = 23,
        // --- Remote desktop ---
        MonitorList = 30,
        SelectMonitor = 31,
        FrameUpdate = 32,
        FrameAck = 33,
        // --- Cursor ---
        CursorShape = 34,
        // --- Privileged helper status ---
        ServiceStatus = 35,
        HostLog = 36,
        // --- Input ---
        MouseMove = 40,
        MouseButton = 41,
        MouseWheel = 42,
        Key = 43,
        ReleaseAll = 44,
        CtrlAltDel = 45,
        // --- Clipboard ---
        Clipboard = 50,
        // --- File transfer ---
        FileStart = 51,
        FileData = 52,
        FileEnd = 53,
        FileCancel = 54,
        FileResult = 55,
        FileFetch = 56,
        FileAck = 57,
        // --- Session control ---
        Bye = 60,
        // KeepAlive, Echo and Chat keep their numbers for the same reason.
        KeepAlive = 61,
        Echo = 62,
        EchoReply = 63,
        Chat = 64,
    }
}
