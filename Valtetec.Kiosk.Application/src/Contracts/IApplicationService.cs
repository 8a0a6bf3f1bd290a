/*
 * Declares the remote operations a kiosk relies on: a ping, fetching a template by id, registering
 * with a user name and password for tokens, and downloading file bytes.
 */
using Valtetec.Kiosk.Application.DTOs.Template;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Contracts;

public interface IApplicationService
{
    Task<bool> PingAsync();
    Task<TemplateDto> GetActiveTemplateAsync(Guid id);
    Task<TokenValues> RegisterKiosk(
        string userName,
        string password);
    Task<byte[]> GetFileBytes(Guid Id);
}
