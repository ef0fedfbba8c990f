namespace ForgeOrdnanceFrames;

using System;

// The shell clock's timer runs on its own schedule. Sampling it once per frame
// drops the shots that fall between frames. Absolute timing issues from one anchor:
// every shot the timer has passed is paid, and a frame that cannot be paid in
// full is deferred without stretching later shots into slow motion.
internal sealed class FireClock
{
    public const Int32 MaxPerFrame = 4;

    // A timer that stops being polled past this is treated as idle, so one
    // dropped frame cannot claim a burst that never happened.
    public const Single PauseSeconds = 0.25f;

    private Single _due;
    private Boolean _running;

    // The next shot falls there, even with nothing passed yet.
    public Single Due => this._due;

    // Extra shots to pay now for a timer at 'now'. The first contact anchors.
    public Int32 AfterShot(Single now, Single interval, out Single nextTimer)
    {
        // A zero, negative or NaN interval stops the clock and pays no extras.
        if (!(interval > 0f))
        {
            this._running = false;
            nextTimer = now;
            return 0;
        }
        // Re-anchor on first contact, or after a gap longer than PauseSeconds, so the backlog of
        // an idle timer is never paid.
        if (!this._running || (now - this._due) > PauseSeconds)
        {
            this._due = now;
        }
        this._running = true;
        var shots = 0;
        // The caller already fired the shot that was due. Step past it before counting extras.
        this._due += interval;
        // At most MaxPerFrame - 1 extras, so a frame fires no more than four shots in total.
        // Example: due 1, interval 0.1, now 1.22 pays 1.1 and 1.2, returns 2, next 1.3.
        while (this._due <= now && shots < (MaxPerFrame - 1))
        {
            shots++;
            this._due += interval;
        }
        // Backlog beyond the cap is dropped. The next shot lands one interval after now rather
        // than in the past.
        if (this._due <= now)
        {
            this._due = now + interval;
        }
        nextTimer = this._due;
        return shots;
    }

    public void Stop() => this._running = false;

    // Sustained fire at a steady frame rate with no idle pause between shots:
    // total count over the span. mostInOneFrame reports the burst catch-up.
    public static Int32 Simulate(
        Single frameSeconds, Single interval, Single seconds, out Int32 mostInOneFrame)
    {
        var clock = new FireClock();
        var nextTimer = 0f;
        var total = 0;
        mostInOneFrame = 0;
        var frames = (Int32)Math.Round(seconds / frameSeconds);
        // The bound is inclusive, so a frame landing exactly at 'seconds' still counts.
        for (var i = 0; i <= frames; i++)
        {
            var now = i * frameSeconds;
            if (now < nextTimer) continue;
            var shots = clock.AfterShot(now, interval, out nextTimer);
            // One for the shot the timer fired, plus the extras paid.
            total += 1 + shots;
            mostInOneFrame = Math.Max(mostInOneFrame, 1 + shots);
        }
        return total;
    }
}
