/*
 * Contract for reporting user activity and hearing of it afterwards.
 */
namespace Valtetec.Kiosk.Common.MAUI.Interaction;

public interface IUserInteractionService
{
    event EventHandler UserInteracted;

    void NotifyUserInteraction();
}
