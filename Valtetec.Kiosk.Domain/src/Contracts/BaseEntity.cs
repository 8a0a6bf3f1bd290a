/*
 * Makes Guid the default identifier type for entities.
 */
using System;

namespace Valtetec.Kiosk.Domain.Contracts;

public abstract class BaseEntity : BaseEntity<Guid>
{
}
