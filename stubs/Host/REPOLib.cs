// Stand-in for REPOLib: enemy content, registration into the game's monster draw, and spawning.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "REPOLib";
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        /// The setups registered so far, with their tier; a director created later takes them too.
        internal static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        static Enemies() { Engine.OnReset += Registered.Clear; }

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            setup.spawnObjects = new List<PrefabRef>();
            foreach (var prefab in content.SpawnObjects)
                setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, Prefab = prefab });
            Registered.Add(setup);
            if (EnemyDirector.instance) EnemyDirector.instance.Add(setup);
        }

        internal static EnemyParent.Difficulty TierOf(EnemySetup setup)
        {
            foreach (var r in setup.spawnObjects)
                if (r.Prefab && r.Prefab.GetComponent<EnemyParent>() is EnemyParent p && p) return p.difficulty;
            return EnemyParent.Difficulty.Difficulty1;
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var spawned = new List<EnemyParent>();
            foreach (var r in setup.spawnObjects)
            {
                // Each prefab is instantiated locally with Object.Instantiate and no network
                // spawning, whereas REPOLib spawns an enemy's prefabs as networked objects in a
                // multiplayer game.
                var go = Object.Instantiate(r.Prefab, position, rotation);
                var parent = go.GetComponent<EnemyParent>();
                spawned.Add(parent);
                if (parent && !spawnDespawned) parent.Spawn();
            }
            return spawned;
        }
    }
}
