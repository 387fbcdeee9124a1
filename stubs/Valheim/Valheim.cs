// Plain stand-in for the game Valheim: only the types and members that the plug-in and its host
// call, with the plain behaviour that the plug-in relies on. It is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private const float WalkSpeed = 2f;

    public bool m_alerted;

    public bool IsAlerted()
    {
        return m_alerted;
    }

    /// <summary>
    /// Walks straight at a fixed speed and ignores run, unlike the game, which pathfinds and runs
    /// when asked.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Vector3.Distance(transform.position, point) <= dist)
            return true;

        transform.position = Vector3.MoveTowards(transform.position, point, WalkSpeed * dt);
        return false;
    }
}

/// <summary>
/// Nothing here seeks or eats items, unlike the game's MonsterAI, which uses these fields and then
/// calls m_onConsumedItem.
/// </summary>
public class MonsterAI : BaseAI
{
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public Action<ItemDrop> m_onConsumedItem;
}

public class AnimalAI : BaseAI
{
}

public class Character : MonoBehaviour
{
    public string m_group = "";
}

public class Humanoid : Character
{
}

/// <summary>
/// Nothing here counts TameTimeLeft down or calls Tame, unlike the game's Tameable, which does both
/// on a timer while fed.
/// </summary>
public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    private bool m_tamed;

    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();

    public bool IsHungry()
    {
        DateTime lastFeeding = new DateTime(Zdo.GetLong("TameLastFeeding", 0L));
        return (ZNet.instance.GetTime() - lastFeeding).TotalSeconds > m_fedDuration;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    private float GetRemainingTime()
    {
        return Zdo.GetFloat("TameTimeLeft", m_tamingTime);
    }

    private void DecreaseRemainingTime(float time)
    {
        Zdo.Set("TameTimeLeft", Mathf.Max(0f, GetRemainingTime() - time));
    }

    public void Tame()
    {
        m_tamed = true;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
#pragma warning disable CS0169 // the game's caches, which the adapter clears by reflection
    private GameObject m_offspringPrefab;
    private GameObject m_myPrefab;
#pragma warning restore CS0169
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 0)
            return false;

        m_itemData.m_stack--;
        if (m_itemData.m_stack == 0)
            UnityEngine.Object.DestroyImmediate(gameObject);
        return true;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab.name == name);
    }
}

public class ZNet : MonoBehaviour
{
    private static readonly DateTime WorldStart = new DateTime(2000, 1, 1);

    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    public DateTime GetTime()
    {
        return WorldStart.AddSeconds(Time.time);
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    /// <summary>
    /// Both checks always pass here, unlike the game, where they depend on the ZDO and its network
    /// owner.
    /// </summary>
    public bool IsValid()
    {
        return true;
    }

    public bool IsOwner()
    {
        return true;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    public float GetFloat(string name, float defaultValue)
    {
        return m_floats.TryGetValue(name, out float value) ? value : defaultValue;
    }

    public long GetLong(string name, long defaultValue)
    {
        return m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    }

    public void Set(string name, float value)
    {
        m_floats[name] = value;
    }

    public void Set(string name, long value)
    {
        m_longs[name] = value;
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
}
