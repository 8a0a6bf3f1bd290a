/*
 * Declares one parameterless asynchronous method for initializing the database context.
 */
namespace Valtetec.Kiosk.Application.Contracts;

public interface IDbContextInitializer
{
    Task InitializeAsync();
}
