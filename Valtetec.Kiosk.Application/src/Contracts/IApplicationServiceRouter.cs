/*
 * Gives callers the IApplicationService to use, read through the single Current property.
 */
namespace Valtetec.Kiosk.Application.Contracts
{
	public interface IApplicationServiceRouter
	{
		IApplicationService Current { get; }
	}
}
