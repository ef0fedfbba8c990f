using Gear;
using UnityEngine;

namespace ForgeOrdnanceFrames;

/// <summary>What the cockpit shows of the suit's gun.</summary>
/// <param name="Clip">Rounds in the clip.</param>
/// <param name="Reserve">Rounds left beside the clip.</param>
/// <param name="Magazine">The suit's clip size.</param>
/// <param name="Reload">How far a running reload has come, 0 to 1; negative when none runs.</param>
internal readonly record struct GunReading(int Clip, int Reserve, int Magazine, float Reload);

/// <summary>
/// The suit's own gun. While a suit is piloted, the pilot's wielded gun is lent to it: it holds
/// the suit's clip and reserve, hits with the suit's damage, fires at the suit's rate (catching
/// up shots that fall between frames), and reloads and kicks by the suit's factors. The pilot's
/// own ammunition and gun settings are kept aside and given back when the ride ends.
/// </summary>
internal static class MechGun
{
    /// <summary>The pilot is out of the suit this far into Exiting, and takes their own gun back.</summary>
    private const float OutAfter = 0.78f;

    private static readonly FireClock Clock = new();
    private static LoanGun _loan;
    private static BulletWeapon _weapon;
    private static FrameUnit _unit;
    private static (int Clip, int Reserve, int ClipSize, float Damage, float ShotDelay) _own;
    /// <summary>When a stepping-out pilot gets their own gun back; negative when not waiting.</summary>
    private static float _returnAt = -1f;
    private static int _seenClip;
    private static bool _wasReloading;
    private static float _reloadFrom, _reloadUntil;

    /// <summary>Nothing lent and no recoil copy on any gun.</summary>
    internal static bool Idle => _loan == LoanGun.Own && GunSteady.Idle;

    /// <summary>The suit's gun is in the pilot's hands and in use.</summary>
    internal static bool Active => _loan == LoanGun.Suit && _returnAt < 0f && _weapon != null && !_weapon.WasCollected;

    internal static int Clip => Reading.Clip;
    internal static int Reserve => Reading.Reserve;

    /// <summary>The lent gun's rounds while active, else what the local pilot's suit holds.</summary>
    internal static GunReading Reading
    {
        get
        {
            if (Active)
            {
                var now = Time.time;
                var reload = _weapon.IsReloading && _reloadUntil > _reloadFrom
                    ? Mathf.Clamp01((now - _reloadFrom) / (_reloadUntil - _reloadFrom)) : -1f;
                return new GunReading(_weapon.Clip, _weapon.Reserve, _unit.Record.Spec.Weapon.Magazine, reload);
            }
            var r = LocalPilot.Unit?.Record;
            return r == null ? new GunReading(0, 0, 0, -1f) : new GunReading(r.Magazine, r.Reserve, r.Spec.Weapon.Magazine, -1f);
        }
    }

    /// <summary>Lends the pilot's wielded gun to the suit, loaded with the suit's rounds.</summary>
    internal static void Begin(FrameUnit unit, float now)
    {
        if (_loan == LoanGun.Suit) GiveBack();
        var agent = ForgeCore.Players.Local;
        var weapon = agent == null || agent.WasCollected || agent.Inventory == null ? null : agent.Inventory.WieldedItem?.TryCast<BulletWeapon>();
        if (weapon == null || weapon.WasCollected)
        {
            Plugin.Logger.ErrorOnce("Exosuit gun: the pilot holds no gun, so the suit fires none this ride.");
            return;
        }
        var r = unit.Record;
        var spec = r.Spec.Weapon;
        _unit = unit;
        _weapon = weapon;
        _own = (weapon.Clip, weapon.Reserve, weapon.ClipSize, weapon.Damage, weapon.ShotDelay);
        weapon.ClipSize = spec.Magazine;
        weapon.Clip = r.Magazine;
        weapon.Reserve = r.Reserve;
        weapon.Damage = spec.Damage;
        // A rate of zero keeps the gun's own.
        if (spec.Rate > 0f) weapon.ShotDelay = 1f / spec.Rate;
        GunSteady.Apply(weapon, spec.Recoil);
        _seenClip = weapon.Clip;
        _wasReloading = weapon.IsReloading;
        _reloadFrom = _reloadUntil = 0f;
        _returnAt = -1f;
        Clock.Stop();
        _loan = LoanGun.Suit;
    }

    /// <summary>
    /// Ends the loan: a pilot stepping out keeps the suit's gun until out of the suit; any other
    /// end gives the pilot's own gun back at once.
    /// </summary>
    internal static void End(float now, bool steppingOut)
    {
        if (_loan != LoanGun.Suit) return;
        if (!steppingOut)
        {
            GiveBack();
            return;
        }
        if (_returnAt < 0f) _returnAt = now + OutAfter;
        Clock.Stop();
    }

    internal static void Tick(float now)
    {
        if (_loan != LoanGun.Suit) return;
        if (_returnAt >= 0f)
        {
            if (now >= _returnAt) GiveBack();
            return;
        }
        // A gun gone with its holder ends the loan.
        if (_weapon == null || _weapon.WasCollected)
        {
            GiveBack();
            return;
        }
        var weapon = _weapon;
        var reloading = weapon.IsReloading;
        // A reload the suit's factor left unchanged was not asked about; it runs the gun's own time.
        if (reloading && !_wasReloading && _reloadUntil <= now) Reloading(now, weapon.ReloadTime);
        if (!reloading && _wasReloading) FrameAudio.Local(FrameSound.ReloadDone);
        _wasReloading = reloading;
        // The trigger fired this frame: the shots the suit's rate owes since are paid now.
        if (!reloading && weapon.Clip < _seenClip && weapon.ShotDelay > 0f)
        {
            var extra = Clock.AfterShot(now, weapon.ShotDelay, out var next);
            for (var i = 0; i < extra; i++)
                if (!weapon.FireOnce()) break;
            weapon.NextShotAt = next;
        }
        else if (!reloading && weapon.Clip == 0 && InputMapper.GetButtonDown != null
                 && InputMapper.GetButtonDown.Invoke(InputAction.Fire, eFocusState.FPS))
            FrameAudio.Local(FrameSound.DryFire);
        _seenClip = weapon.Clip;
    }

    /// <summary>The reload-time factor for a gun: the suit's on the lent gun, else 1.</summary>
    internal static float Reload(BulletWeapon weapon)
    {
        var spec = _unit?.Record.Spec.Weapon;
        return Lent(weapon) && spec.Reload > 0f ? spec.Reload : 1f;
    }

    /// <summary>A reload of the lent gun starts, taking duration times factor.</summary>
    internal static void ReloadAsked(BulletWeapon weapon, float duration, float factor)
    {
        if (Lent(weapon)) Reloading(Time.time, duration * factor);
    }

    /// <summary>After a checkpoint reload, a gun still lent goes back and the fire clock starts over.</summary>
    internal static void AfterReload(float now)
    {
        if (_loan == LoanGun.Suit) GiveBack();
        else Clock.Stop();
    }

    /// <summary>Level end: the gear goes with the level, so only the recoil copy is put back.</summary>
    internal static void Clear()
    {
        GunSteady.Apply(null, 1f);
        Forget();
    }

    private static bool Lent(BulletWeapon weapon)
        => _loan == LoanGun.Suit && weapon != null && _weapon != null && weapon.Pointer == _weapon.Pointer;

    private static void Reloading(float now, float seconds)
    {
        _reloadFrom = now;
        _reloadUntil = now + seconds;
        FrameAudio.Local(FrameSound.ReloadStart);
    }

    private static void GiveBack()
    {
        var weapon = _weapon;
        if (weapon != null && !weapon.WasCollected)
            (weapon.Clip, weapon.Reserve, weapon.ClipSize, weapon.Damage, weapon.ShotDelay) = _own;
        GunSteady.Apply(null, 1f);
        Forget();
    }

    private static void Forget()
    {
        _weapon = null;
        _unit = null;
        _loan = LoanGun.Own;
        _returnAt = -1f;
        _reloadFrom = _reloadUntil = 0f;
        Clock.Stop();
    }
}
