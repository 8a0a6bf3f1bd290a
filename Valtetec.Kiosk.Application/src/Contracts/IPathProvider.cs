/*
 * Turns a given path string into another path string through GetSafePath.
 */
namespace Valtetec.Kiosk.Application.Contracts;

public interface IPathProvider
{
    string GetSafePath(string path);
}
