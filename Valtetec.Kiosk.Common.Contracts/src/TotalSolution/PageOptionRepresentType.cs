/*
 * Layout direction for page options: vertical (1) or horizontal (2); a default value of 0 matches
 * neither.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public enum PageOptionRepresentType:byte
{
    Vertical = 1,
    Horizontal = 2
}
