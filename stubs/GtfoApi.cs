// Stands in for the game's modding API: the level events mods subscribe to, raised by the host,
// and a game object helper.
using System;
using UnityEngine;

namespace GTFO.API
{
    public static class LevelAPI
    {
        public static event Action OnBuildDone;
        public static event Action OnEnterLevel;

        public static void RaiseBuildDone() => OnBuildDone?.Invoke();
        public static void RaiseEnterLevel() => OnEnterLevel?.Invoke();
    }
}

namespace GTFO.API.Extensions
{
    public static class GameObjectExtensions
    {
        // A new child object placed at a local position under the parent.
        public static GameObject AddChild(this GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }
    }
}
