// The host's part, done in the game by BepInEx and the game itself: Bragi's songs are loaded, the
// plug-in is woken after it, then the game wakes its objects and runs frames. The start and the
// tests both go through it.
using System.Reflection;
using Bragi;
using SkaldOfCamelot;
using UnityEngine;

public static class Host
{
    public static ObjectDB ObjectDB { get; private set; }
    public static Player Player { get; private set; }
    public static SongSelectUI SongSelect { get; private set; }

    /// <summary>Runs once a process, as Harmony's patches last for the whole process.</summary>
    public static void Start()
    {
        if (Player != null) return;
        SongLibrary._songs.AddRange(new[]
        {
            new Song { Id = "lyre_default", Instrument = InstrumentType.Lyre, AudioPath = "/bragi/lyre.ogg" },
            new Song { Id = "flute_default", Instrument = InstrumentType.Flute, AudioPath = "/bragi/flute.ogg" },
            new Song { Id = "drum_default", Instrument = InstrumentType.Drum, AudioPath = "/bragi/drum.ogg" },
            new Song { Id = "epic_flute_custom", Instrument = InstrumentType.Flute, AudioPath = "/bragi/custom/Epic Flute.ogg" },
            new Song { Id = "tambour_midgard_custom", Instrument = InstrumentType.Drum, AudioPath = "/bragi/custom/Tambour de Midgard.ogg" },
            new Song { Id = "lyre_hibernia_custom", Instrument = InstrumentType.Lyre, AudioPath = "/bragi/custom/Lyre of Hibernia.ogg" },
        });
        Call(new GameObject("BepInEx_Manager").AddComponent<SkaldOfCamelotPlugin>(), "Awake");

        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        foreach (string vfx in new[] { "vfx_sledge_iron_hit", "vfx_Potion_health_medium", "vfx_Potion_stamina_medium" })
        {
            scene.m_prefabs.Add(new GameObject(vfx));
        }
        Call(scene, "Awake");
        ObjectDB = WakeObjectDB(new[] { Item("BeltStrength", new Sprite { name = "belt" }), Item("MeadHealthMedium", new Sprite { name = "mead" }) });

        Player = new GameObject("Player").AddComponent<Player>();
        Player.transform.position = new Vector3(10f, 0f, 5f);
        Player.m_localPlayer = Player;
        SongSelect = new GameObject("Bragi").AddComponent<SongSelectUI>();
    }

    public static GameObject Item(string name, params Sprite[] icons)
    {
        GameObject item = new GameObject(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = icons;
        return item;
    }

    /// <summary>Wakes an ObjectDB with these items and effects, one recipe of a Bragi item and one other.</summary>
    public static ObjectDB WakeObjectDB(GameObject[] items, params StatusEffect[] effects)
    {
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.Add(new Recipe { m_item = Item("BragiLute").GetComponent<ItemDrop>() });
        db.m_recipes.Add(new Recipe { m_item = Item("Club").GetComponent<ItemDrop>() });
        db.m_StatusEffects.AddRange(effects);
        Call(db, "Awake");
        return db;
    }

    /// <summary>The local player's equipment becomes this item alone, or nothing when it is null.</summary>
    public static void Equip(string itemName)
    {
        Player.GetInventory().m_equipped.Clear();
        if (itemName != null) Player.GetInventory().m_equipped.Add(new ItemDrop.ItemData { m_dropPrefab = new GameObject(itemName) });
    }

    /// <summary>Runs one frame of Bragi's song menu with its menu key pressed.</summary>
    public static void PressMenuKey()
    {
        Input.KeysDown.Add(SongSelect.GetMenuKey());
        Call(SongSelect, "Update");
        Input.KeysDown.Clear();
    }

    private static void Call(object component, string method)
    {
        component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, null);
    }
}
