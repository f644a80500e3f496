/*
 * Gives the unsigned CRC-32 of the bytes as a non-negative long.
 */
namespace CRC
{
    public class Crc32
    {
        public static long GetCrc32(byte[] bytes)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(bytes);
        }
    }
}
