namespace Valtetec.Kiosk.Application.Contracts;

/// <summary>
/// The application service for the Manager software.
/// </summary>
public interface IManagerApplicationService : IApplicationService
{
}
