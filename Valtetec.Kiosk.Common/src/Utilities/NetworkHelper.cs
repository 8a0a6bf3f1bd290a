using System.Net.NetworkInformation;

namespace Valtetec.Kiosk.Common.Utilities;

/// <summary>
/// Reachability check for kiosk devices; it never throws, so any failure reads as the device being
/// down.
/// </summary>
public static class NetworkHelper
{
    /// <summary>
    /// Sends an ICMP ping to the specified target and returns true if a response is received successfully.
    /// </summary>
    /// <param name="ipAddress">The hostname or IP address to check.</param>
    /// <param name="timeoutMs">The maximum time in milliseconds to wait for a reply.</param>
    /// <returns>True if the host successfully replied, false if it timed out or is unreachable.</returns>
    public static async Task<bool> PingHostAsync(string ipAddress, int timeoutMs = 1000)
    {
        // The catch also covers invalid arguments, such as an empty address or a negative timeout,
        // so those return false too.
        try
        {
            // Wrap the Ping instance in a using block to ensure immediate disposal
            // after the network call completes, preventing socket leakage.
            using var ping = new Ping();
            PingReply reply = await ping.SendPingAsync(ipAddress, timeoutMs);

            // A successful reply means the device is alive and routable.
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            // If the request times out, DNS fails, or a network-level exception occurs,
            // return false.
            return false;
        }
    }
}
