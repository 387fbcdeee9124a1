using System;
using System.Globalization;
using System.Reflection;
using DortaLia;
using LetMeTameYou;
using PassiveTree;
using UnityEngine;

// The host's part: what Valheim, BepInEx and LetMeTameYou do for one POV creature, with the stand-ins
// in stubs/. Arguments are LetMeTameYou's settings for the creature, as name=value.
internal static class Program
{
    private static void Main(string[] args)
    {
        // The game: its network clock, prefab registry and item database, the items kept out of the scene.
        GameObject game = new GameObject("_GameMain");
        game.AddComponent<ZNet>();
        ZNetScene prefabs = game.AddComponent<ZNetScene>();
        ObjectDB db = game.AddComponent<ObjectDB>();
        foreach (string itemName in new[] { "Raspberry", "RawMeat", "NeckTail" })
        {
            GameObject prefab = new GameObject(itemName);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + itemName.ToLowerInvariant();
            prefab.SetActive(false);
            db.m_items.Add(prefab);
            prefabs.m_prefabs.Add(prefab);
        }

        // BepInEx: LetMeTameYou is loaded, then this plug-in.
        TameSettings settings = new TameSettings();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        GameObject creature = new GameObject("Boar_POV(Clone)");
        creature.AddComponent<BeastAI>();
        creature.AddComponent<Character>();
        creature.AddComponent<ZNetView>();

        // LetMeTameYou: the creature's settings, then its AddTame.
        foreach (string arg in args)
        {
            int eq = arg.IndexOf('=');
            FieldInfo field = eq > 0 ? typeof(TameSettings).GetField(arg.Substring(0, eq)) : null;
            if (field == null)
            {
                Console.WriteLine("Skipped " + arg + ": no such setting.");
                continue;
            }

            field.SetValue(settings, Convert.ChangeType(arg.Substring(eq + 1), field.FieldType, CultureInfo.InvariantCulture));
        }

        TameManager.AddTame(creature, settings);

        // A stack of every item dropped near the creature, each further away.
        float distance = 3f;
        foreach (GameObject prefab in db.m_items)
        {
            GameObject drop = new GameObject(prefab.name + "(Clone)");
            ItemDrop item = drop.AddComponent<ItemDrop>();
            item.m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_itemData.m_stack = 5;
            drop.transform.position = new Vector3(distance, 0f, 0f);
            distance += 2f;
        }

        Tameable tameable = creature.GetComponent<Tameable>();
        Time.deltaTime = 0.1f;
        while (!(tameable != null && tameable.IsTamed()) && Time.time < 600f)
            Scene.RunFrame();

        Console.WriteLine((tameable != null && tameable.IsTamed() ? "tamed" : "not tamed") +
                          " after " + Time.time.ToString("0.0") + " s of game time");
    }
}
