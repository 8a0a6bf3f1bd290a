/*
 * Answers a request for the active template by delegating to whichever application service the
 * router currently exposes.
 */
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Template;

namespace Valtetec.Kiosk.Application.Templates;

public record GetActiveTemplateQuery : IRequest<TemplateDto>;

public class GetActiveTemplateQueryHandler : IRequestHandler<GetActiveTemplateQuery, TemplateDto>
{
    private IApplicationServiceRouter _services;

    public GetActiveTemplateQueryHandler(IApplicationServiceRouter services)
    {
        _services = services;
    }

    public async Task<TemplateDto> Handle(GetActiveTemplateQuery request, CancellationToken cancellationToken)
    {
        // The template id is parsed from a constant literal, so the query carries no parameters
        // and every call asks for the same template.
        return await _services.Current.GetActiveTemplateAsync(Guid.Parse("35920bf2-6500-4ee1-8cad-c32ac43dbfe5"));
    }
}
