/*
 * Supplies the Windows device identifier as an already completed task that always returns the same
 * fixed constant, with nothing read from the machine.
 */
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.MAUI.Platforms.Windows
{
    public class WindowsDeviceIdentifier : IDeviceIdentifier
    {
        private const string DEBUG_DEVICE_ID = "<debug-device-id>";

        public Task<string> GetDeviceId()
        {
            return Task.FromResult(DEBUG_DEVICE_ID);
        }
    }
}
