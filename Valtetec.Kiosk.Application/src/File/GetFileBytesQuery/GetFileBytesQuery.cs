/*
 * A MediatR query and handler that return a file's bytes by id, passing the request to whichever
 * service the router's Current property exposes when the handler runs.
 */
using MediatR;
using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Application.File.GetFileBytesQuery;

public record GetFileBytesQuery(
    Guid Id)
    : IRequest<byte[]>;

public record GetFileBytesQueryHandler(
    IApplicationServiceRouter router)
    : IRequestHandler<GetFileBytesQuery, byte[]>
{
    public Task<byte[]> Handle(GetFileBytesQuery request, CancellationToken cancellationToken)
    {
        return router.Current.GetFileBytes(request.Id);
    }
}
