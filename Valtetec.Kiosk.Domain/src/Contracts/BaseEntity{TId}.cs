/*
 * Generic base giving entities a settable Id of any type.
 */
namespace Valtetec.Kiosk.Domain.Contracts;

public abstract class BaseEntity<TId>
{
    public TId Id { get; set; }
}
