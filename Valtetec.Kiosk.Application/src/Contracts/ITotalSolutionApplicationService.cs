namespace Valtetec.Kiosk.Application.Contracts;

/// <summary>
/// The application service that talks to the TotalSolution back office.
/// </summary>
public interface ITotalSolutionApplicationService : IApplicationService
{
}
