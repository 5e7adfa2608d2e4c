// Each test goes through the plug-in as BepInEx and the game join it (example/Host.cs), woken once;
// the tests of this one class run one at a time.
using System.Linq;
using Bragi;
using HarmonyLib;
using SkaldOfCamelot;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>
/// The constructor calls Host.Start for every test, but Start returns at once after the first call
/// because Player is set by then. The plug-in and its patches are therefore woken once, and all
/// tests share the songs, the instrument map, SongPlayer.Instance, ObjectDB.instance and Time.time.
/// </summary>
public class PluginTests
{
    public PluginTests()
    {
        Host.Start();
    }

    /// <summary>
    /// Resets the shared state a test depends on: it stops a song left playing by an earlier test
    /// and clears the plug-in's play times, so no cooldown carries over. Then it equips the given
    /// item.
    /// </summary>
    private static void Ready(string item)
    {
        if (SongPlayer.Instance.IsPlaying) SongPlayer.Instance.StopPlaying();
        SkaldOfCamelotPlugin._lastPlayTimes.Clear();
        Host.Equip(item);
    }

    [Fact]
    public void Wake_PatchesTheFourMethods()
    {
        // Each of these four methods must list the plug-in's Harmony ID among its patch owners.
        foreach (var method in new[]
        {
            AccessTools.Method(typeof(ObjectDB), "Awake"),
            AccessTools.Method(typeof(UnityWebRequestMultimedia), "GetAudioClip"),
            AccessTools.Method(typeof(BardBuff), "ExtendRestBuff"),
            AccessTools.Method(typeof(SongSelectUI), "Update"),
        })
        {
            Assert.Contains("com.selrezo.skaldofcamelot", Harmony.GetPatchInfo(method).Owners);
        }
    }

    [Fact]
    public void Wake_KeepsOnlyTheCustomSongs()
    {
        // Host.Start loaded three default songs and three custom ones. Only the custom ones should
        // remain, and sorting the IDs makes the check independent of their order.
        Assert.Equal(new[] { "epic_flute_custom", "lyre_hibernia_custom", "tambour_midgard_custom" }, SongLibrary._songs.Select(s => s.Id).OrderBy(id => id));
    }

    [Fact]
    public void GetAudioClip_EscapesSpacesOfFileUrisOnly()
    {
        // Only file URIs get their spaces escaped as %20. A file URI without spaces stays as it
        // is, and the https URL keeps its space.
        Assert.Equal("file:///a%20b/c%20d.ogg", UnityWebRequestMultimedia.GetAudioClip("file:///a b/c d.ogg", AudioType.OGGVORBIS).url);
        Assert.Equal("file:///a/c.ogg", UnityWebRequestMultimedia.GetAudioClip("file:///a/c.ogg", AudioType.OGGVORBIS).url);
        Assert.Equal("https://host/a b.ogg", UnityWebRequestMultimedia.GetAudioClip("https://host/a b.ogg", AudioType.OGGVORBIS).url);
    }

    [Fact]
    public void ObjectDBWake_DropsBragiRecipes()
    {
        // WakeObjectDB adds a BragiLute recipe and a Club recipe, and only Club should survive the
        // wake.
        Assert.Equal(new[] { "Club" }, Host.ObjectDB.m_recipes.Select(r => r.m_item.gameObject.name));
    }

    [Fact]
    public void ObjectDBWake_RegistersTheBuffs()
    {
        var carry = (SE_Stats)Host.ObjectDB.m_StatusEffects.Single(se => se.name == "Bardheim_CarryBuff");
        var heal = (SE_Stats)Host.ObjectDB.m_StatusEffects.Single(se => se.name == "Bardheim_HealBuff");
        // The expected icons are the sprites that Host.Start gave BeltStrength and
        // MeadHealthMedium.
        Assert.Equal((150f, 300f, "belt"), (carry.m_addMaxCarryWeight, carry.m_ttl, carry.m_icon.name));
        Assert.Equal((3f, 60f, "mead"), (heal.m_healthRegenMultiplier, heal.m_ttl, heal.m_icon.name));
    }

    [Fact]
    public void ObjectDBWake_RefreshesBuffsAlreadyThere()
    {
        var carry = ScriptableObject.CreateInstance<SE_Stats>();
        carry.name = "Bardheim_CarryBuff";
        carry.m_icon = new Sprite();
        var heal = ScriptableObject.CreateInstance<SE_Stats>();
        heal.name = "Bardheim_HealBuff";
        Sprite mead = new Sprite();
        // This ObjectDB already holds both buffs. The wake must update them in place and add no
        // copies. BeltStrength has no icons here, so the carry buff's icon is expected to become
        // null. Waking this ObjectDB also makes it ObjectDB.instance, which SEMan uses for every
        // later lookup.
        ObjectDB db = Host.WakeObjectDB(new[] { Host.Item("BeltStrength"), Host.Item("MeadHealthMedium", mead) }, carry, heal);
        Assert.Equal(new StatusEffect[] { carry, heal }, db.m_StatusEffects);
        Assert.Equal((300f, "Capacite de charge +150", (Sprite)null), (carry.m_ttl, carry.m_tooltip, carry.m_icon));
        Assert.Equal((60f, "Regeneration de vie +200%", mead), (heal.m_ttl, heal.m_tooltip, heal.m_icon));
    }

    [Theory]
    [InlineData("Bardheim_Drum", "vfx_sledge_iron_hit", "Bardheim_CarryBuff")]
    [InlineData("Bardheim_Lyre", "vfx_Potion_health_medium", "Bardheim_HealBuff")]
    [InlineData("Bardheim_Flute", "vfx_Potion_stamina_medium", null)]
    public void SongEnd_GivesTheInstrumentsBuff(string item, string vfx, string buff)
    {
        Ready(item);
        // Effects are cleared after Ready, because the stop inside Ready may already have added
        // some. This leaves only the effects from the stop below. Note that StopPlaying is called
        // with no song playing.
        Host.Player.GetSEMan().m_statusEffects.Clear();
        SongPlayer.Instance.StopPlaying();
        GameObject spawned = GameObject.Spawned.Last();
        // The effect is expected one unit above the player, who stands at (10, 0, 5).
        Assert.Equal((vfx, new Vector3(10f, 1f, 5f)), (spawned.name, spawned.transform.position));
        Assert.Equal(buff == null ? new string[0] : new[] { buff }, Host.Player.GetSEMan().m_statusEffects.Select(se => se.name));
    }

    [Fact]
    public void Wake_MapsTheInstruments()
    {
        var map = InstrumentDefinitions.ItemNameToType;
        // The values 0, 1 and 2 are the int values of Lyre, Flute and Drum in InstrumentType.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { map["Bardheim_Lyre"], map["Bardheim_Flute"], map["Bardheim_Drum"] });
    }

    [Fact]
    public void AddInstruments_LeavesAMappingAlreadyThere()
    {
        var map = InstrumentDefinitions.ItemNameToType;
        map.Remove("Bardheim_Lyre");
        map.Remove("Bardheim_Drum");
        // Flute is remapped to Drum (2). Calling AddInstruments on a new plug-in should fill in
        // the two removed entries and keep this one. The finally block restores Flute for the
        // other tests.
        map["Bardheim_Flute"] = (int)InstrumentType.Drum;
        try
        {
            AccessTools.Method(typeof(SkaldOfCamelotPlugin), "AddInstruments").Invoke(new GameObject("BepInEx_Manager").AddComponent<SkaldOfCamelotPlugin>(), null);
            Assert.Equal(new[] { 0, 2, 2 }, new[] { map["Bardheim_Lyre"], map["Bardheim_Flute"], map["Bardheim_Drum"] });
        }
        finally
        {
            map["Bardheim_Flute"] = (int)InstrumentType.Flute;
        }
    }

    [Fact]
    public void MenuKey_PlaysStopsAndCoolsDown()
    {
        Ready("Bardheim_Lyre");
        // The first press at 100 s plays the custom lyre song with its spaces escaped, and the
        // menu stays closed. The second press stops the song.
        Time.time = 100f;
        Host.PressMenuKey();
        Assert.Equal(("lyre_hibernia_custom", "file:///bragi/custom/Lyre%20of%20Hibernia.ogg"), (SongPlayer.Instance.CurrentSong?.Id, SongPlayer.Instance.AudioRequest.url));
        Assert.False(Host.SongSelect.IsMenuOpen);
        Host.PressMenuKey();
        Assert.False(SongPlayer.Instance.IsPlaying);
        Time.time = 345.5f;
        Host.PressMenuKey();
        Assert.False(SongPlayer.Instance.IsPlaying);
        // This press at 345.5 s comes 245.5 s after the play at 100 s. The message expects 10m
        // 54s, that is 654 whole seconds, still to wait. By 1000 s the wait is over.
        Assert.Equal("L'instrument Lyre doit se recharger... 10m 54s", Host.Player.m_lastMessage);
        Time.time = 1000f;
        Host.PressMenuKey();
        Assert.True(SongPlayer.Instance.IsPlaying);
    }

    [Fact]
    public void MenuKey_WithoutSongOrInstrument_PlaysNothing()
    {
        Ready("Bardheim_Flute");
        // Single checks that exactly one flute song is left. Removing it leaves the flute with no
        // songs for one press, and it is added back afterward so that later presses and tests find
        // it.
        Song flute = SongLibrary._songs.Single(s => s.Instrument == InstrumentType.Flute);
        SongLibrary._songs.Remove(flute);
        Host.PressMenuKey();
        SongLibrary._songs.Add(flute);
        Assert.False(SongPlayer.Instance.IsPlaying);
        Assert.Equal("Aucune musique trouvée pour l'instrument Flute", Host.Player.m_lastMessage);
        Host.PressMenuKey();
        Assert.True(SongPlayer.Instance.IsPlaying);

        // With nothing equipped, the key neither plays a song nor opens the menu.
        Ready(null);
        Host.PressMenuKey();
        Assert.False(SongPlayer.Instance.IsPlaying || Host.SongSelect.IsMenuOpen);
    }
}
