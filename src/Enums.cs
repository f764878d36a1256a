namespace RaldeVia
{
    internal enum ThemeMode { System, Light, Dark }

    /// <summary>Состояние установки обслуживающей службы.</summary>
    internal enum ServiceState : byte
    {
        // Values are 0 to 3 in declaration order, so inserting a member shifts the ones after it.
        NotInstalled,   // файла нет
        Stopped,        // есть, не запущена
        NoHelper,       // запущена, но не отвечает
        Running,        // запущена и отвечает
    }

    internal enum ButtonKind { Primary, Secondary, Neutral, Danger, Ghost }
}
