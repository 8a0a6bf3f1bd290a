/*
 * Holds the current SettingDto and refreshes it asynchronously through ReloadAsync, which accepts
 * a cancellation token.
 */
using Valtetec.Kiosk.Application.DTOs.Settings;

namespace Valtetec.Kiosk.Application.Contracts
{
	public interface IOptionService
	{
		SettingDto Settings { get; }
		public Task ReloadAsync(CancellationToken cancellationToken = default);
	}
}
