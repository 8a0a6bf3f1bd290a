/*
 * Computes the checksum that MellatProtocol.PackWithCrc appends to each framed request. A
 * 256-entry table is built once, on first use of the class, from polynomial 0x8005 in reflected
 * bit order. CalculateCRC16 turns hex text into bytes and folds each byte through that table,
 * starting from zero with no final XOR.
 */
namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Internals
{
    internal static class MellatCrypto
    {
        // جدول محاسباتی CRC
        private static readonly ushort[] CrcTable = GenerateCrcTable();

        public static string CalculateCRC16(string hexData)
        {
            // تبدیل هگز به بایت (هندل کردن رشته فرد)
            byte[] data = HexToBytes(hexData);

            // الگوریتم CRC-16
            ushort crc = 0;

            for (int i = 0; i < data.Length; i++)
            {
                // The low byte of the running value picks the entry and the rest shifts right
                // eight bits; for the single byte 0x01 the index is 1, table[1] is 0xC0C1, and the
                // result is "C0C1".
                byte tableIndex = (byte)((crc ^ data[i]) & 0xFF);
                crc = (ushort)(CrcTable[tableIndex] ^ (crc >> 8));
            }

            return crc.ToString("X4");
        }

        private static ushort[] GenerateCrcTable()
        {
            var crcTable = new ushort[256];
            for (ushort i = 0; i < 256; i++)
            {
                ushort ul = ReverseBits(i);
                for (int j = 0; j < 8; j++)
                {
                    if ((ul & 0x8000) != 0)
                        ul = (ushort)((ul << 1) ^ 0x8005);
                    else
                        ul <<= 1;
                }
                // Mirroring before and after the MSB-first loop gives the reflected entry; for i =
                // 1 the loop starts at 0x8000, ends at 0x8303, and stores 0xC0C1.
                crcTable[i] = ReverseBits(ul);
            }
            return crcTable;
        }

        private static ushort ReverseBits(ushort ul)
        {
            ushort reversed = 0;
            for (int i = 15; i >= 0; i--)
            {
                reversed |= (ushort)((ul & 1) << i);
                ul >>= 1;
            }
            return reversed;
        }

        private static byte[] HexToBytes(string hex)
        {
            if (hex.Length % 2 != 0) hex = "0" + hex;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
