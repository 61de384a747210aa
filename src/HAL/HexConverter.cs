using System;
using System.Linq;

namespace Rentador.HAL
{
    /// <summary>
    /// Hex text for bytes, one two-character pair per byte: DPA packets and stored backups are
    /// written as dotted pairs ("0F.6E").
    /// </summary>
    public static class HexConverter
    {
        /// <summary>
        /// Dots between the pairs are ignored, so "0F6E" and "0F.6E" give the same bytes.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex.Replace(".", ""));
        }

        public static string[] ByteArrayToHexString(byte[] bytes)
        {
            return bytes.Select(ByteToHexString).ToArray();
        }

        public static string ByteToHexString(byte value)
        {
            return value.ToString("X2");
        }
    }
}
