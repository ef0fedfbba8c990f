// Stands in for the game's items and guns: the wielded bullet weapon fires from the camera on
// the fire key, spends its clip, kicks the view and reloads from its reserve.
using System.Runtime.CompilerServices;
using GameData;
using Player;
using UnityEngine;

public enum InventorySlot { None, GearStandard, InPocket }

public partial class Item : MonoBehaviour { }

public partial class ItemEquippable : Item { }

namespace Gear
{
    public partial class BulletWeaponArchetype
    {
        public RecoilDataBlock m_recoilData;
    }

    public partial class BulletWeapon : ItemEquippable
    {
        public int Clip = 30, ClipSize = 30, Reserve = 90;
        public float Damage = 5f, ShotDelay = 0.1f, Range = 100f, ReloadTime = 2f;
        public RecoilDataBlock RecoilData;
        public BulletWeaponArchetype m_archeType;
        public PlayerAgent Owner;
        public const float KickReturn = 20f;   // degrees a second the view settles back after a kick
        private float _nextShot, _reloadDone, _climb;
        private bool _kickLeft;

        public bool IsReloading => _reloadDone > 0f;

        // When the held trigger may fire next.
        public float NextShotAt { get => _nextShot; set => _nextShot = value; }

        // One round spent and shot now, as the held trigger does; false with the clip empty.
        public bool FireOnce()
        {
            if (Clip <= 0) return false;
            Clip--;
            Shoot();
            return true;
        }

        // Seconds a reload takes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float ReloadDuration() => ReloadTime;

        // One frame in the owner's hands: the view settles after a kick, a finished reload fills
        // the clip, R starts one, and the held fire key shoots at the weapon's rate.
        internal void Tick(float now)
        {
            float back = Mathf.Min(_climb, KickReturn * Time.deltaTime);
            Owner.Pitch += back;
            _climb -= back;
            if (IsReloading && now >= _reloadDone)
            {
                int n = System.Math.Min(ClipSize - Clip, Reserve);
                Clip += n; Reserve -= n; _reloadDone = 0f;
                Stubs.Screen.Say($"{name} reloaded {Clip}/{Reserve}");
            }
            if (IsReloading) return;
            if (InputMapper.GetButtonDown(InputAction.Reload, eFocusState.FPS) && Clip < ClipSize && Reserve > 0)
            {
                float duration = ReloadDuration();
                _reloadDone = now + duration;
                Stubs.Screen.Say($"{name} reloading {duration:0.00} s");
            }
            else if (InputMapper.GetButton(InputAction.Fire, eFocusState.FPS) && Clip > 0 && now >= _nextShot)
            {
                _nextShot = now + ShotDelay;
                Clip--;
                Shoot();
            }
        }

        private void Shoot()
        {
            Transform eye = Owner.FPSCamera.transform;
            Vector3 dir = eye.forward;
            ForgeAudio.AudioKit.BodySoundAt(Owner.gameObject, ForgeAudio.BodySound.Gunfire, eye.position);
            foreach (RaycastHit hit in Physics.RaycastAll(eye.position, dir, Range))
            {
                // The shooter's own body is not hit.
                if (hit.collider != null && hit.collider.GetComponentInParent<PlayerAgent>() == Owner) continue;
                hit.collider?.GetComponentInParent<Enemies.EnemyAgent>()?.Damage.BulletDamage(Damage, Owner, hit.point, dir);
                ForgeCore.GameHooks.BulletHit.Raise(this, hit.point);
                break;
            }
            if (RecoilData == null) return;
            Owner.Pitch -= RecoilData.verticalKick;
            _climb += RecoilData.verticalKick;
            Owner.Yaw += (_kickLeft = !_kickLeft) ? -RecoilData.horizontalKick : RecoilData.horizontalKick;
        }
    }
}
