/*
 * Adapts the TotalSolution API client to the application-service contract. Template lookups are
 * mapped into TemplateDto with Mapster. File bytes come from the thumbnail call. A ping succeeds
 * when the health call returns text, and kiosk registration requests a token with the user's
 * credentials.
 */
using Mapster;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Template;
using Valtetec.Kiosk.Application.DTOs.Tokens;
using Valtetec.Kiosk.Domain.Entities.Settings;
using Valtetec.Kiosk.Common.Contracts;
using Valtetec.Kiosk.Common.Contracts.Enums;


namespace Valtetec.Kiosk.Application.Services
{
    internal class TotalSolutionApplicationService : ITotalSolutionApplicationService
    {
        private ITotalSolutionApiImplementations totalSolution;


        public TotalSolutionApplicationService(ITotalSolutionApiImplementations totalSolution)
        {
            this.totalSolution = totalSolution;
        }

        public async Task<TemplateDto> GetActiveTemplateAsync(Guid id)
        {
            return (await totalSolution.ActiveCampaignDetails(id)).Adapt<TemplateDto>();
        }

        public Task<byte[]> GetFileBytes(Guid Id)
        {
            // The second thumbnail argument is always Guid.Empty here, so only Id varies between
            // calls.
            return totalSolution.Thumbnail(Id, Guid.Empty);
        }

        public async Task<bool> PingAsync()
        {
            // A null, empty or whitespace-only health response counts as a failed ping, while an
            // exception from HealthAsync is not caught and faults the returned task.
            return !string.IsNullOrWhiteSpace(await totalSolution.HealthAsync());
        }

        public Task<TokenValues> RegisterKiosk(string userName, string password)
        {
            // Uses the OAuth password grant with a fixed client id and secret, and the scope
            // includes offline_access, which in OpenID Connect asks for a refresh token.
            return totalSolution.Token(new TSTokenReqeust(userName, password, "<client-id>", "<client-secret>", "password", "ValtetecServiceScope offline_access"));
        }
    }
}
