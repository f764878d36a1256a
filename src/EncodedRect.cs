/*
 * Holds one encoded screen block: position, size, codec byte, image bytes.
 */
namespace RaldeVia
{
    internal sealed class EncodedRect
    {
        public int X, Y, W, H;
        public byte Codec;
        public byte[] Data;
    }
}
