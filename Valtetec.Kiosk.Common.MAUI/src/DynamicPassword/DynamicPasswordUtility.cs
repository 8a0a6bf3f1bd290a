using System.Security.Cryptography;
using System.Text;

namespace Valtetec.Kiosk.Common.MAUI.DynamicPassword
{
    public static class DynamicPasswordUtility
    {
        private const int CodeLength = 10;
        private const string RandomChars = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Builds the password from the decimal code points of the uppercased characters at index 4
        /// and 9. For example, 'a' and '7' become 65 and 55, giving "6555". Returns null unless the
        /// code is exactly 10 characters.
        /// </summary>
        public static string GeneratePassword(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length != CodeLength)
                return null;

            try
            {
                string obfuscatedLotteryCode = code[..CodeLength];

                // Take the 5th and 10th characters (index 4 and 9)
                char char4 = char.ToUpperInvariant(obfuscatedLotteryCode[4]);
                char char9 = char.ToUpperInvariant(obfuscatedLotteryCode[9]);

                // Combine them as a string
                string combined = $"{char4}{char9}";

                // Convert each character to Unicode code and build the final password
                StringBuilder passwordBuilder = new StringBuilder();
                foreach (var ch in combined)
                {
                    // Get the Unicode code of the character
                    var unicodeCode = (int)ch;

                    // Append the numeric representation of the Unicode code as part of the final password
                    passwordBuilder.Append(unicodeCode.ToString().PadLeft(2, '0'));
                }

                return passwordBuilder.ToString();
            }
            catch
            {
                return null;
            }

        }

        public static string GenerateRandomCode()
        {
            // Generate a random lottery code
            char[] lotteryCode = new char[CodeLength];
            for (int i = 0; i < CodeLength; i++)
            {
                // GetInt32 picks uniformly from the 36 characters, with no modulo bias.
                int randomIndex = RandomNumberGenerator.GetInt32(RandomChars.Length);
                lotteryCode[i] = RandomChars[randomIndex];
            }
            return new string(lotteryCode);
        }
    }
}
