// Small replacement for the mod LetMeTameYou: its AddTame in its plainest form, the young it spawns,
// and its creature settings with the members that the adapter reads by name. It is not that mod.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LetMeTameYou
{
    public static class TameManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddTame(GameObject creature, TameSettings settings)
        {
            Tameable tameable = creature.GetComponent<Tameable>();
            if (settings.removeTameable)
            {
                if (tameable != null)
                    Object.DestroyImmediate(tameable);
                return;
            }

            if (tameable == null)
                tameable = creature.AddComponent<Tameable>();
            tameable.m_commandable = settings.commandable;
            tameable.m_tamingTime = settings.tamingTime;
            tameable.m_fedDuration = settings.fedDuration;
        }

        public static GameObject SpawnMini(GameObject creature, float growTime)
        {
            GameObject mini = new GameObject(creature.name + "_Mini");
            mini.AddComponent<Growup>().m_growTime = growTime;
            return mini;
        }
    }

    public class TameSettings
    {
        public bool removeTameable;
        public string specialGroup = "";
        public bool hostileToSelf;
        public bool commandable = true;
        public float tamingTime = 1800f;
        public float fedDuration = 600f;
        public float consumeRange = 2f;
        public float consumeSearchInterval = 10f;
        public float consumeSearchRange = 10f;
        public string consumeItems = "";
        public bool procreation = true;
        public int maxCreatures = 5;
        public float pregnancyChance = 0.66f;
        public float pregnancyDuration = 60f;
        public float size = 1f;
        public bool offspringOverwrite;
        public float growTime = 1800f;
        public string offspringPrefab = "";
        public string egg = "";
    }
}
