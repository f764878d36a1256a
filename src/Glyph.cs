/*
 * Holds the toolbar glyph set and the default relay server, whose address is built from the
 * protocol's default port, along with its certificate pin.
 */
using RaldeVia.Protocol;

namespace RaldeVia
{
    /// <summary>Toolbar glyphs.</summary>
    internal enum Glyph { Fit, Keyboard, Log, Chat }

    #region small shared data

    internal static class Defaults
    {
        public static readonly string Server = "relay.example:" + Wire.DefaultPort;

        // Certificate pin of the default server.
        public const string ServerPin = "9713015EF7D04C735343DA9D5D3DF5068B1702BE61C76B7C0CC7CADD562A7104";
    }
    #endregion
}
