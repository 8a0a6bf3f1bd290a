/*
 * Provides the IManagerApplicationService that the router returns when the kiosk's management
 * software type is Manager. Each of its four members throws NotImplementedException when called,
 * so every request routed here fails.
 */
using Mapster;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Template;
using Valtetec.Kiosk.Application.DTOs.Tokens;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Services
{
    internal class ManagerApplicationService : IManagerApplicationService
    {
        public Task<TemplateDto> GetActiveTemplateAsync(Guid id)
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> GetFileBytes(Guid Id)
        {
            throw new NotImplementedException();
        }

        public Task<bool> PingAsync()
        {
            throw new NotImplementedException();
        }

        public Task<TokenValues> RegisterKiosk(string userName, string password)
        {
            throw new NotImplementedException();
        }
    }
}
