/*
 * Checks what Registry builds when the network starts. Each character gets one EnemyType with its
 * stats, and one inactive networked prefab with the AnimatronicAI, its nine behaviour states and
 * the built-in ModelBuilder rig. The tests also check that each prefab's network id comes from the
 * character alone. They check that a second Registry.Init reuses what exists, and that
 * RegisterNetworkPrefabs logs each refused prefab and goes on with the rest. The last test drives
 * the built-in model's eye modes and stage props directly.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // One EnemyType and one inactive networked prefab per character at GameNetworkManager.Start, with the
    // built-in model and rig.
    public class RegistryTests
    {
        /// <summary>
        /// GlobalObjectIdHash is not public on NetworkObject, so it is read through reflection.
        /// </summary>
        static readonly FieldInfo HashField = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic);

        [Fact]
        public void AtNetworkStartEachCharacterGetsAnEnemyTypeAndARegisteredInactivePrefabWithItsBuiltInModel()
        {
            TestHost.NewGame();
            // The prefabs the NetworkManager knows, gathered once so each character's prefab can
            // be looked up in them.
            var registered = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).ToList();
            foreach (var def in CharacterDef.All)
            {
                var type = Registry.Type(def.id);
                Assert.NotNull(type);
                Assert.Equal(def.name, type.enemyName);
                Assert.Equal(def.powerLevel, type.PowerLevel);
                // Every type allows a count of 1, whatever the character.
                Assert.Equal(1, type.MaxCount);
                // Only YellowBear cannot be stunned.
                Assert.Equal(def.id != CharacterId.YellowBear, type.canBeStunned);
                // Foxy opens doors at 4x speed, Springtrap at 1.6x, and every other character at
                // 1.2x.
                Assert.Equal(def.id == CharacterId.Foxy ? 4f : def.id == CharacterId.Springtrap ? 1.6f : 1.2f, type.doorSpeedMultiplier);

                var prefab = type.enemyPrefab;
                Assert.NotNull(prefab);
                // The prefab is inactive, so none of its components run until the game
                // instantiates it.
                Assert.False(prefab.activeInHierarchy);
                Assert.Contains(prefab, registered);
                Assert.NotNull(prefab.GetComponent<NetworkObject>());
                // The NavMeshAgent's speed comes straight from the character's walkSpeed.
                Assert.Equal(def.walkSpeed, prefab.GetComponent<UnityEngine.AI.NavMeshAgent>().speed);

                var ai = prefab.GetComponent<AnimatronicAI>();
                Assert.Equal(def.id, ai.character);
                Assert.Same(type, ai.enemyType);
                // The order fixes the indices: state 0 is Dormant, the index the other tests read
                // as "still".
                Assert.Equal(new[] { "Dormant", "Roam", "Chase", "Special1", "Special2", "Special3", "Hidden", "Appear", "Return" },
                    ai.enemyBehaviourStates.Select(s => s.name));
                Assert.Equal(0, ai.currentBehaviourStateIndex);
                // The touch collider's detector points back to this AI, so a hit on it reaches the
                // right enemy.
                Assert.Same(ai, ai.touchCollider.GetComponent<EnemyAICollisionDetect>().mainScript);
                Assert.Equal(def.name, prefab.GetComponentInChildren<ScanNodeProperties>(true).headerText);

                // the built-in model: a rig of primitive parts on the enemy layer, its eyes and jaw in place
                Assert.NotNull(ai.rig);
                Assert.Equal(def.id, ai.rig.id);
                // A null skin marks the rig as the built-in model rather than a loaded one.
                Assert.Null(ai.rig.skin);
                // The rig hangs directly under the prefab's root.
                Assert.Same(prefab.transform, ai.rig.transform.parent);
                Assert.NotEmpty(ai.rig.visuals);
                Assert.All(ai.rig.visuals, r => Assert.Equal(19, r.gameObject.layer));
                Assert.NotEmpty(ai.rig.pupils);
                Assert.NotNull(ai.rig.jaw);
            }
            // The prefabs never woke: no animatronic is alive in orbit.
            Assert.Empty(AnimatronicAI.Active);
        }

        [Fact]
        public void EveryPrefabCarriesAFixedNetworkIdFromItsCharacterSoHostAndClientsAgree()
        {
            TestHost.NewGame();
            // Reads each character's prefab id, in CharacterDef.All order.
            var ids = CharacterDef.All.Select(d => (uint)HashField.GetValue(Registry.Type(d.id).enemyPrefab.GetComponent<NetworkObject>())).ToList();
            // The expected id is the first four bytes of the MD5 hash of "LethalFazbear." plus the
            // character id, read by BitConverter. It depends on the character alone, so every
            // machine computes the same value.
            using (var md5 = MD5.Create())
                Assert.Equal(CharacterDef.All.Select(d => BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes("LethalFazbear." + d.id)), 0)), ids);
            // No two characters share an id.
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void InitTwiceKeepsThePrefabsAndARefusedPrefabIsLoggedWithoutStoppingTheRest()
        {
            TestHost.NewGame();
            var before = CharacterDef.All.Select(d => Registry.Type(d.id)).ToList();
            // A second Init must reuse the existing types rather than build new ones.
            Registry.Init();
            Assert.Equal(before, CharacterDef.All.Select(d => Registry.Type(d.id)));
            // Only one holder object for the prefabs exists after two Inits.
            Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g != null && g.name == "LethalFazbear Prefabs"));

            var nm = NetworkManager.Singleton;
            int count = nm.NetworkConfig.Prefabs.Prefabs.Count;
            nm.NetworkConfig.ForceSamePrefabs = true;   // a listening manager now refuses new prefabs
            try
            {
                // The stub logger keeps its lines in a static list, so it is cleared to count only
                // this call's messages.
                ManualLogSource.StubLines.Clear();
                Registry.RegisterNetworkPrefabs(nm);
                // One AddNetworkPrefab: log line per character shows each refusal is logged and
                // the loop goes on to the next prefab.
                Assert.Equal(CharacterDef.All.Length, ManualLogSource.StubLines.Count(l => l.Contains("AddNetworkPrefab:")));
                // None of the refused prefabs was added.
                Assert.Equal(count, nm.NetworkConfig.Prefabs.Prefabs.Count);
            }
            finally { nm.NetworkConfig.ForceSamePrefabs = false; }
        }

        [Fact]
        public void TheBuiltInModelsEyesFollowTheirModeAndTheBandCarriesItsStageProps()
        {
            TestHost.NewGame();
            var holder = new GameObject("holder").transform;
            // Builds the rig straight under a bare parent, with no AI or network around it.
            var bonnie = ModelBuilder.Build(CharacterId.Bonnie, holder, 0);
            // Bonnie and Freddy carry their stage props; Springtrap has none.
            Assert.Equal("Guitar", bonnie.propPerform.name);
            Assert.Equal("Mic", ModelBuilder.Build(CharacterId.Freddy, holder, 0).propPerform.name);
            Assert.Null(ModelBuilder.Build(CharacterId.Springtrap, holder, 0).propPerform);
            // The model is scaled evenly by the character's height.
            Assert.Equal(Vector3.one * CharacterDef.Get(CharacterId.Bonnie).height, bonnie.transform.localScale);

            // Off disables both eye whites and pupils.
            bonnie.SetEyes(EyeMode.Off);
            Assert.All(bonnie.eyeWhites.Concat(bonnie.pupils), r => Assert.False(r.enabled));
            bonnie.SetEyes(EyeMode.Hollow);
            // Hollow shows small pins, at 0.03 scale, against black whites.
            Assert.All(bonnie.pupils, p => { Assert.True(p.enabled); Assert.Same(bonnie.matPin, p.sharedMaterial); Assert.Equal(0.03f, p.transform.localScale.x, 4); });
            Assert.All(bonnie.eyeWhites, w => Assert.Same(bonnie.matBlack, w.sharedMaterial));
            bonnie.SetEyes(EyeMode.Glow);
            Assert.All(bonnie.pupils, p => Assert.Same(bonnie.matGlow, p.sharedMaterial));
            // Normal brings back the iris material at 0.06 scale and white whites, so it undoes
            // the changes Hollow made.
            bonnie.SetEyes(EyeMode.Normal);
            Assert.All(bonnie.pupils, p => { Assert.Same(bonnie.matIris, p.sharedMaterial); Assert.Equal(0.06f, p.transform.localScale.x, 4); });
            Assert.All(bonnie.eyeWhites, w => Assert.Same(bonnie.matWhite, w.sharedMaterial));

            // ShowProp only toggles the prop object's active flag.
            bonnie.ShowProp(false);
            Assert.False(bonnie.propPerform.gameObject.activeSelf);
            bonnie.ShowProp(true);
            Assert.True(bonnie.propPerform.gameObject.activeSelf);
        }
    }
}
