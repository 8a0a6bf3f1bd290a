namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;

internal static class IntegrationLogSanitizer
{
    /// <summary>
    /// Returns a safe representation of a sensitive identifier for log output.
    /// The full value is never written to logs to protect user privacy.
    /// Use this whenever a phone number, order number, national code, or similar
    /// value needs to appear in log output for traceability purposes.
    /// </summary>
    public static string MaskIdentifier(string? value)
    {
        // Only the last two characters are kept as a short fingerprint so operational
        // issues remain traceable; values containing control characters are fully
        // masked so they cannot split a log entry.
        if (!string.IsNullOrWhiteSpace(value))
        {
            var trimmed = value.Trim();
            // Values of four characters or fewer are fully masked, since two visible characters
            // would reveal too much of them; e.g. "1234" gives "****", and "09121234567" gives
            // "*********67".
            if (trimmed.Length <= 4 || trimmed.Any(char.IsControl))
                return new string('*', trimmed.Length);
            return new string('*', trimmed.Length - 2) + trimmed.Substring(trimmed.Length - 2);
        }
        // Null, empty or whitespace input all give the same placeholder, so these cases cannot be
        // told apart in logs.
        return "<empty>"; 
    }
}
