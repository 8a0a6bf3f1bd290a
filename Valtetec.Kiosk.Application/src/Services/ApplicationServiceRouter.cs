/*
 * Picks the application service that serves kiosk requests from the configured management software
 * type. Current reads the setting on each access and returns one of the two injected services.
 */
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Application.Services
{
    internal class ApplicationServiceRouter : IApplicationServiceRouter
    {
        private IOptionService options;
        private ITotalSolutionApplicationService totalSolution;
        private IManagerApplicationService manager;

        public ApplicationServiceRouter(IOptionService options, ITotalSolutionApplicationService totalSolution, IManagerApplicationService manager)
        {
            this.options = options;
            this.totalSolution = totalSolution;
            this.manager = manager;
        }

        public IApplicationService Current => GetCurrentService();

        private IApplicationService GetCurrentService()
        {
            // A missing KioskSettings makes the value null, which falls to the default arm like
            // any unlisted type and throws NotImplementedException.
            return (options.Settings.KioskSettings?.ManagementSoftwareType) switch
            {
                ManagementSoftwareType.Ts => totalSolution,
                ManagementSoftwareType.Manager => manager,
                _ => throw new NotImplementedException()
            };
        }
    }
}
