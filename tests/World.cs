using System;
using System.IO;
using DortaLia;
using LetMeTameYou;
using PassiveTree;
using UnityEngine;
using Xunit;

// The patch, the scene and the clock are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaLia.Tests
{
    // What the game and BepInEx do before LetMeTameYou sets up its creatures; cleared after each test.
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Console output is captured so that tests can look for the plug-in's log lines.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        protected readonly ZNetScene Prefabs;
        protected readonly Plugin Plugin;

        protected World()
        {
            Console.SetOut(Log);
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            Prefabs = game.AddComponent<ZNetScene>();
            ObjectDB db = game.AddComponent<ObjectDB>();
            foreach (string itemName in new[] { "RawMeat", "Raspberry" })
            {
                GameObject prefab = new GameObject(itemName);
                // Item prefabs are inactive and registered in both ObjectDB and ZNetScene, as the
                // game's are.
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + itemName.ToLowerInvariant();
                prefab.SetActive(false);
                db.m_items.Add(prefab);
                Prefabs.m_prefabs.Add(prefab);
            }

            // LetMeTameYou is loaded before the plug-in looks it up by name.
            Assert.NotNull(typeof(TameManager).Assembly);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public void Dispose()
        {
            Scene.Clear();
        }

        /// <summary>
        /// The default name "Boar(Clone)" is what gives the group "Boar".
        /// </summary>
        protected static GameObject Creature<TAI>(string name = "Boar(Clone)") where TAI : BaseAI, new()
        {
            GameObject creature = new GameObject(name);
            creature.AddComponent<TAI>();
            creature.AddComponent<Character>();
            creature.AddComponent<ZNetView>();
            return creature;
        }

        // LetMeTameYou's call for a creature, with the settings that the test changes.
        protected static GameObject Tame(GameObject creature = null, Action<TameSettings> configure = null)
        {
            creature = creature ?? Creature<BeastAI>();
            // RawMeat as food and a taming time of 30 make the adapter's work visible against the
            // 1800 default.
            TameSettings settings = new TameSettings { consumeItems = "RawMeat", tamingTime = 30f };
            configure?.Invoke(settings);
            TameManager.AddTame(creature, settings);
            return creature;
        }

        // An item dropped in the world: a clone of the registered prefab, sharing its item data.
        protected static ItemDrop Drop(string prefabName, int stack, float x)
        {
            ItemDrop drop = new GameObject(prefabName + "(Clone)").AddComponent<ItemDrop>();
            // The drop shares the prefab's shared data, so it matches by that data and not just by
            // name.
            drop.m_itemData.m_shared = ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData.m_shared;
            drop.m_itemData.m_stack = stack;
            drop.transform.position = new Vector3(x, 0f, 0f);
            return drop;
        }

        protected static void Run(float seconds)
        {
            // The end time is fixed once, so frames run until the game clock has moved on by the
            // given seconds.
            for (float end = Time.time + seconds; Time.time < end;)
                Scene.RunFrame();
        }
    }
}
