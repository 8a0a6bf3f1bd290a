/*
 * Returns true once the required number of clicks arrives with no gap between clicks longer than
 * the timeout.
 */
using System;

namespace Valtetec.Kiosk.Common.MAUI.Utils;

public sealed class MultiClickDetector
{
    private readonly int _requiredClicks;
    private readonly TimeSpan _timeout;

    private int _clickCount;
    private DateTimeOffset _lastClickTime;

    public MultiClickDetector(int requiredClicks, TimeSpan timeout)
    {
        if (requiredClicks <= 1)
            throw new ArgumentOutOfRangeException(nameof(requiredClicks));

        _requiredClicks = requiredClicks;
        _timeout = timeout;
    }

    public bool RegisterClick()
    {
        var now = DateTimeOffset.UtcNow;

        // The gap is measured from the previous click, not the first. With 3 clicks and a 1s
        // timeout, clicks at 0, 0.8 and 1.6s return true on the third, and the count then starts
        // over.
        if (now - _lastClickTime > _timeout)
        {
            _clickCount = 0;
        }

        _lastClickTime = now;
        _clickCount++;

        if (_clickCount < _requiredClicks)
        {
            return false;
        }

        _clickCount = 0;
        return true;
    }

    public void Reset()
    {
        _clickCount = 0;
        _lastClickTime = default;
    }
}
