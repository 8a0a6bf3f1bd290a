/*
 * Turns a hex-encoded terminal reply into a POSResponse by skipping a 16-character header and then
 * walking tag-length-value records. Each record is a two-character hex tag, a two-character hex
 * length counted in bytes, and that many bytes written as hex. Known tags fill fields and unknown
 * tags are stepped over. The response code and terminal ID go through DecodeHex1256 as
 * Windows-1256 text, while the other fields keep their hex characters. Any exception ends parsing
 * and returns whatever was filled so far.
 */
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Internals;

internal static class MellatResponseParser
{
    static MellatResponseParser()
    {
        // Windows-1256 is not built into .NET Core, so the code-page provider must be registered
        // before GetEncoding, which would otherwise throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1256 = Encoding.GetEncoding("windows-1256");
    }
    
    private static readonly Encoding Windows1256;
    
    public static POSResponse ParseResponse(string hexString)
    {
        POSResponse result = new POSResponse();
        // The -1 stays when no C0 record is found, including input that holds only a header.
        result.ResponseCode = -1; // Default to unknown

        if (string.IsNullOrEmpty(hexString) || hexString.Length < 16)
        {
            return result; // Return empty result if data is invalid
        }

        // Skip the fixed-length header
        int index = 16; // Start after header

        try 
        {
            while (index < hexString.Length - 4) // Ensure at least Tag+Len remains
            {
                if (index + 4 > hexString.Length) break;

                // Read Tag (2 chars)
                string tag = hexString.Substring(index, 2);
                index += 2;

                // Read Length (2 chars -> Byte)
                byte lenByte = Convert.ToByte(hexString.Substring(index, 2), 16);
                index += 2;

                // The length counts bytes, so a length of "05" means ten hex characters follow.
                int dataLen = lenByte * 2; // Hex char count
                // A truncated value ends the loop and keeps the fields read before it.
                if (index + dataLen > hexString.Length) break;

                // Read Value
                string value = hexString.Substring(index, dataLen);
                index += dataLen;

                // Process Tag
                switch (tag)
                {
                    case "C0": // Status/Response Code
                        // For example, the value "3030" decodes to "00" and parses as 0.
                        string codeStr = DecodeHex1256(value);
                        if (int.TryParse(codeStr, out int code)) 
                        {
                            result.ResponseCode = code;
                        }
                        else 
                        {
                            // Fallback mapping if not numeric
                            result.ResponseCode = codeStr switch
                            {
                                "FU" => 101,
                                "FD" => 102,
                                "FA" => 103,
                                "FF" => 104,
                                "OK" => 0,
                                _ => 99
                            };
                        }
                        break;

                    case "B0": // Amount
                        // The raw hex characters are parsed with the current culture, so a value
                        // containing A to F fails and Price is left unchanged.
                        if (decimal.TryParse(value, out decimal amt)) 
                        {
                            result.Price = amt;
                        }
                        break;

                    case "C2": // RRN
                        result.RefNumberOrRRN = value;
                        break;

                    case "C7": // Terminal ID
                        result.TerminalID = DecodeHex1256(value);
                        break;

                    case "C8": // Receipt/Ref Number
                        result.ResNumberOrTraceNumber = value;
                        break;
                        
                    case "C5": // Card Number
                        result.CardNumber = value;
                        break;
                }
            }
        }
        catch
        {
            // Return what has been parsed so far
        }

        return result;
    }

    private static string DecodeHex1256(string hex)
    {
        try 
        {
            byte[] bytes = new byte[hex.Length / 2];
            // Odd-length input makes the last Substring throw, which gives an empty string; a C0
            // value then maps to 99.
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            // Trim removes NUL padding from both ends.
            return Windows1256.GetString(bytes).Trim('\0');
        }
        catch 
        {
            return string.Empty;
        }
    }
}
