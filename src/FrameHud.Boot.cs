using System;
using System.IO;
using ForgeUI;

namespace ForgeOrdnanceFrames;

// The boot, the cockpit readings and the power-down.
internal sealed partial class FrameHud
{
    private static readonly CockpitPart[] AllParts = Enum.GetValues<CockpitPart>();
    private static readonly bool VisorCracks = File.Exists(FrameHudArt.VisorCracks);
    private int _parts;
    private (bool, int, int, bool, int, bool, int, int, bool, bool, bool) _readings;

    /// <summary>
    /// One cockpit frame: the boot's lock groups, link message and section reports up to `boot`
    /// seconds, then each reading once its section has reported in, and the alerts.
    /// </summary>
    internal void Update(FrameRecord r, GunReading gun, float heat, bool overheated, float now, float lastScan,
        float rocketsReadyAt, float boot)
    {
        if (!_scope.Cockpit) return;
        FrameSpec spec = r.Spec;
        Canvas.Set("fade", null);
        Boot(boot);
        Message(BootPlan.MessageAt(boot));
        Parts(false, boot);

        // The readings are rebuilt only when one of them changes, not every frame.
        bool bars = _plan.Shown(CockpitPart.Bars, boot), weapon = _plan.Shown(CockpitPart.Weapon, boot);
        bool skills = _plan.Shown(CockpitPart.Skills, boot);
        (int clip, int reserve) = gun.Magazine > 0 ? (gun.Clip, gun.Reserve) : (r.Magazine, r.Reserve);
        var readings = (bars, Percent(r.Armor, spec.Armor), Quarter(r.Shield / Math.Max(1f, spec.Shield?.Capacity ?? 0f)),
            r.ShieldUp, overheated ? 5 : Quarter(heat), weapon, clip, reserve, gun.Reload >= 0f && gun.Magazine > 0,
            skills, now >= rocketsReadyAt);
        if (!readings.Equals(_readings))
        {
            _readings = readings;
            int armor = readings.Item2;
            // The cracks grow a quarter at a time as the armor drops.
            int cracks = (100 - armor) / 25;
            Canvas.Set("armor", bars ? $"{armor}%" : null);
            Canvas.Set("shield", bars && spec.Shield != null ? $"{readings.Item3 * 25}%" + (r.ShieldUp ? "" : " broken") : null);
            Canvas.Set("heat", !bars ? null : overheated ? "overheated" : $"{readings.Item5 * 25}%");
            Canvas.Set("visor cracks", bars && cracks > 0 && VisorCracks ? $"{cracks * 25}%" : null);
            Canvas.Set("ammo", weapon ? $"{clip}/{reserve}" + (readings.Item9 ? " reloading" : "") : null);
            Canvas.Set("rockets", skills && spec.Rockets != null ? readings.Item11 ? "ready" : "cooling" : null);
        }
        if (skills && spec.Scan != null && lastScan > _lastScan && lastScan > 0f) Canvas.Flash("scan");
        _lastScan = lastScan;

        FrameAlert alert = _alerts.Next(r);
        if (alert != FrameAlert.None)
            Banner(FrameAlerts.Text(alert, Words), FrameAlerts.Tone(alert), FrameAlerts.Seconds(alert));
    }

    /// <summary>The power-down, `down` seconds in: the shutdown word, and the sections going out
    /// group by group.</summary>
    internal void Leaving(float down)
    {
        if (_scope.Phase is CockpitPhase.Out or CockpitPhase.Off) return;
        BootMessageBeats b = FrameBootMessage.Beats;
        Canvas.Set("boot", null);
        Canvas.Set("check", null);
        Canvas.Set("link", down >= b.DownStart && down < b.DownEnd ? _message.Down : null);
        Parts(true, down);
    }

    // The locking blocks: the latest group under way, then assembled until the boot settles.
    private void Boot(float boot)
    {
        int group = -1;
        for (int g = 0; g < FrameBootScreen.Groups; g++)
            if (boot >= _plan.Timeline.GroupStart(g)) group = g;
        Canvas.Set("boot", boot >= _plan.Settled || group < 0 ? null
            : boot >= _plan.Assembled ? "assembled" : $"lock group {group}");
    }

    // The link message on its own clock: header and fill bar (stalling a while), the checks
    // stamped OK one by one, then the link locks in and folds away.
    private void Message(float m)
    {
        BootMessageBeats b = FrameBootMessage.Beats;
        BootMessageWords w = _message;
        int fill = -1;
        for (int i = 0; i < b.FillTimes.Length; i++)
            if (m >= b.FillTimes[i]) fill = (int)Math.Round(b.FillValues[i] * 100f);
        if (m >= b.Duration) return;
        string link = m < b.HeaderStart || m >= b.FoldStart ? null
            : m >= b.MessageLock ? w.Message
            : w.Header + (fill >= 0 ? $" {fill}%" : "") + (m >= b.StallStart && m < b.StallEnd ? " " + w.Stall : "");
        Canvas.Set("link", link);

        int check = -1;
        for (int i = 0; i < b.CheckStarts.Length && i < w.Checks.Length; i++)
            if (m >= b.CheckStarts[i] + b.CheckType + b.CheckOk) check = i;
        Canvas.Set("check", check >= 0 && m < b.ChecksGone ? w.Checks[check] + " ... " + w.Ok : null);
    }

    // The sections on screen, as one line that changes when one of them comes or goes.
    private void Parts(bool leaving, float t)
    {
        int mask = 0;
        foreach (CockpitPart p in AllParts)
            if (leaving ? CockpitParts.ShownLeaving(p, t) : _plan.Shown(p, t)) mask |= 1 << (int)p;
        if (mask == _parts) return;
        _parts = mask;
        Canvas.Set("parts", mask == 0 ? null : string.Join(" ", Array.FindAll(AllParts, p => (mask & 1 << (int)p) != 0)));
    }
}
