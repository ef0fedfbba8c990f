// Stands in for parts of the game's player and gun that the exosuit's pilot code needs beyond
// the rest of the stand-in game: the player's flashlight, and a gun's shot timing and a shot
// fired outside its own trigger timing (the suit's fire rate catching up within a frame).
using GTFO.API.Extensions;
using UnityEngine;

namespace Player
{
    public partial class PlayerAgent
    {
        private Light _flashlight;

        // The player's flashlight: a spot light at the eye (the first-person camera, else the
        // body's head), made on first use.
        public Light Flashlight
        {
            get
            {
                if (_flashlight != null) return _flashlight;
                var at = FPSCamera != null ? FPSCamera.transform : AnimatorBody?.FindDeep("Head") ?? transform;
                _flashlight = at.gameObject.AddChild("Flashlight", Vector3.zero).AddComponent<Light>();
                _flashlight.type = LightType.Spot;
                _flashlight.range = 12f;
                _flashlight.spotAngle = 45f;
                return _flashlight;
            }
        }
    }
}

namespace Gear
{
    public partial class BulletWeapon
    {
        // When the held trigger may fire next.
        public float NextShotAt
        {
            get => _nextShot;
            set => _nextShot = value;
        }

        // One round spent and shot now, as the held trigger does; false with the clip empty.
        public bool FireOnce()
        {
            if (Clip <= 0) return false;
            Clip--;
            Shoot();
            return true;
        }
    }
}
