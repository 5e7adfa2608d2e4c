// Stand-in for the game's own classes, which can't run here: only the members that the plug-in,
// Bragi's stand-in and the host use, under the game's m_ names.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters alone (FNV-1a), the same in every process, unlike GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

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

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public string m_tooltip;
    public Sprite m_icon;
    public float m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_healthRegenMultiplier = 1f;
}

public class SEMan
{
    /// <summary>The effects active on the character.</summary>
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>Makes ObjectDB's effect whose name's stable hash is nameHash active, once.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, int casterID)
    {
        StatusEffect effect = m_statusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
        if (effect == null && ObjectDB.instance != null)
        {
            effect = ObjectDB.instance.m_StatusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
            if (effect != null) m_statusEffects.Add(effect);
        }
        return effect;
    }
}

public class Character : MonoBehaviour
{
    private readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan()
    {
        return m_seman;
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_lastMessage;

    /// <summary>Shows the message as the HUD would: here it is printed.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        Console.WriteLine($"[{type}] {msg}");
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_equipped = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_equipped;
    }
}

public class MessageHud
{
    public enum MessageType { Center }
}
