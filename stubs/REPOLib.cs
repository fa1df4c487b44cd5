// Stand-in for the REPOLib mod library: its plug-in, EnemyContent, and the registration and spawning of enemies.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.0.0")]
    public class LibraryPlugin : BaseUnityPlugin { }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup;
        [SerializeField] List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        // Adds a PrefabRef per spawn object to the setup, and the setup to the director's list of its difficulty.
        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            EnemyParent.Difficulty tier = EnemyParent.Difficulty.Difficulty1;
            foreach (var go in content.SpawnObjects)
            {
                setup.spawnObjects.Add(new PrefabRef { PrefabName = go.name, ResourcePath = "Enemies/" + go.name, Prefab = go });
                var parent = go.GetComponent<EnemyParent>();
                if (parent) tier = parent.difficulty;
            }
            EnemyDirector.instance.ListOf(tier).Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned) =>
            Game.SpawnSetup(setup, position, rotation, spawnDespawned);
    }
}
