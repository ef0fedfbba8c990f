// Stands in for the level's weak doors: a box that takes a few hits, then breaks open.
using Agents;
using UnityEngine;

public enum eDoorStatus { Closed, Opening, Open, Destroyed }

public enum eDoorDamageType { Light, Medium, Heavy }

namespace LevelGeneration
{
    public partial class LG_WeakDoor : MonoBehaviour
    {
        public eDoorStatus LastStatus { get; private set; } = eDoorStatus.Closed;
        private float _health = 30f;

        public void AttemptDamage(eDoorDamageType type, Vector3 position, Agent source)
        {
            if (LastStatus != eDoorStatus.Closed) return;
            _health -= type switch { eDoorDamageType.Light => 5f, eDoorDamageType.Medium => 10f, _ => 20f };
            if (_health > 0f) { Stubs.Screen.Say($"{name} damaged ({_health:0} left)"); return; }
            LastStatus = eDoorStatus.Destroyed;
            // A broken door no longer blocks shots or sweeps.
            foreach (var box in GetComponentsInChildren<BoxCollider>(true)) box.enabled = false;
            Stubs.Screen.Say($"{name} destroyed");
        }
    }
}
