/*
 * Wraps a MAUI Animation in an awaitable Task. The callback receives values from 0 to 1 over
 * length milliseconds, and the task completes when the animation finishes or is cancelled.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valtetec.Kiosk.Common.MAUI.Extensions
{
    public static class AnimationExtensions
    {
        public static Task AnimateAsync(this VisualElement element, string name, Action<double> callback,
            uint rate = 16, uint length = 250, Easing easing = null)
        {
            var tcs = new TaskCompletionSource<bool>();

            var animation = new Animation(callback, 0, 1);
            animation.Commit(element, name, rate, length, easing, (v, c) => tcs.SetResult(c));

            return tcs.Task;
        }
    }
}
