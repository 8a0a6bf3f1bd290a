/*
 * Supplies a device identifier as a string, obtained through an asynchronous call.
 */
namespace Valtetec.Kiosk.Application.Contracts
{
	public interface IDeviceIdentifier
	{
		Task<string> GetDeviceId();
	}
}
