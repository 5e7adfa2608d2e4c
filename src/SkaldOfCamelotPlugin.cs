/*
 * Changes the Bragi music features when the plugin loads. It removes Bragi's default songs and
 * recipes, registers three Bardheim instruments, and patches audio loading, ObjectDB startup,
 * Bragi's rest-buff extension and Bragi's song menu through Harmony. The ObjectDB postfix creates
 * the two status effects that the rest-buff postfix later applies by name hash, so those names
 * must match in both places. The song menu prefix turns the menu key into a toggle: it stops the
 * current song, or it starts the first song for the equipped instrument, subject to a
 * per-instrument cooldown kept in a shared static dictionary. Bragi members are reached by
 * reflection on their names, and each setup method skips its work when a Bragi type or member is
 * not found.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace SkaldOfCamelot
{
    [BepInPlugin("com.selrezo.skaldofcamelot", "Skald Of Camelot", "1.0.6")]
    [BepInDependency("com.bragi.valheim", BepInDependency.DependencyFlags.SoftDependency)]
    public class SkaldOfCamelotPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id is used for every patch this plugin installs, so all of its patches are
        /// grouped under one Harmony owner.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("com.selrezo.skaldofcamelot");
        /// <summary>
        /// Maps an instrument type's ToString() text to the Time.time at which a song last started
        /// on it. The map is static, so it is shared across every SongSelectUI instance, and it
        /// lasts only for the running session.
        /// </summary>
        public static Dictionary<string, float> _lastPlayTimes = new Dictionary<string, float>();
        private const float COOLDOWN_SECONDS = 900f; // 15 Minutes

        private void Awake()
        {
            // Each setup step has its own try/catch, so one step that throws is logged and the
            // steps after it still run.
            try { CleanupSongsDirectly(); } catch (Exception e) { base.Logger.LogError("SongLibrary cleanup failed: " + e); }
            try { PatchAudio(); } catch (Exception e) { base.Logger.LogError("Audio patch failed: " + e); }
            try { PatchRecipes(); } catch (Exception e) { base.Logger.LogError("Recipes patch failed: " + e); }
            try { PatchBuff(); } catch (Exception e) { base.Logger.LogError("Buff patch failed: " + e); }
            try { AddInstruments(); } catch (Exception e) { base.Logger.LogError("Add instruments failed: " + e); }
            try { PatchSongSelectUI(); } catch (Exception e) { base.Logger.LogError("SongSelectUI patch failed: " + e); }
        }

        private void CleanupSongsDirectly()
        {
            // Directly access the _songs list in SongLibrary and remove every song except the custom ones
            Type libType = AccessTools.TypeByName("Bragi.SongLibrary");
            if (libType != null)
            {
                var songsField = AccessTools.Field(libType, "_songs");
                if (songsField != null)
                {
                    // GetValue(null) reads `_songs` as a static field, so the shared song list is
                    // edited in place.
                    var songs = songsField.GetValue(null) as System.Collections.IList;
                    if (songs != null)
                    {
                        // We collect the songs to remove
                        List<object> toRemove = new List<object>();
                        // Songs to drop are gathered first and removed afterwards, because
                        // removing items while the foreach enumerates the same list would break
                        // the enumeration.
                        foreach (var song in songs)
                        {
                            // Every song object is expected to expose a string `Id` property, and
                            // the id is read through reflection on each song's runtime type.
                            string id = (string)AccessTools.Property(song.GetType(), "Id").GetValue(song);
                            // Everything that is not one of our custom songs goes
                            if (id != "epic_flute_custom" && id != "tambour_midgard_custom" && id != "lyre_hibernia_custom")
                            {
                                toRemove.Add(song);
                            }
                        }
                        
                        // Remove the collected songs
                        foreach (var song in toRemove)
                        {
                            songs.Remove(song);
                        }
                        
                        // The count is read after removal, so it reports how many songs were kept,
                        // at most the three custom ids.
                        Logger.LogInfo($"[SkaldOfCamelot] Cleaned up default Bragi songs. Custom songs loaded: {songs.Count}");
                    }
                }
            }
        }

        private void PatchAudio()
        {
            Type webMultimediaType = AccessTools.TypeByName("UnityEngine.Networking.UnityWebRequestMultimedia");
            Type audioTypeEnum = AccessTools.TypeByName("UnityEngine.AudioType");
            if (webMultimediaType != null && audioTypeEnum != null)
            {
                // The target is the overload that takes (string, AudioType). Both types are found
                // by name, and nothing is patched if either lookup returns null.
                var method = AccessTools.Method(webMultimediaType, "GetAudioClip", new Type[] { typeof(string), audioTypeEnum });
                var prefixMethod = AccessTools.Method(typeof(SkaldOfCamelotPlugin), nameof(GetAudioClipPrefix));
                _harmony.Patch(method, prefix: new HarmonyMethod(prefixMethod));
            }
        }

        public static void GetAudioClipPrefix(ref string uri)
        {
            if (uri != null && uri.StartsWith("file:///") && uri.Contains(" "))
                uri = Uri.EscapeUriString(uri);
        }

        private void PatchRecipes()
        {
            // A postfix runs after ObjectDB.Awake has filled its recipe and status-effect lists,
            // so it can edit both lists.
            var awakeMethod = AccessTools.Method(typeof(ObjectDB), "Awake");
            var postfixMethod = AccessTools.Method(typeof(SkaldOfCamelotPlugin), nameof(ObjectDBAwakePostfix));
            _harmony.Patch(awakeMethod, postfix: new HarmonyMethod(postfixMethod));
        }

        /// <summary>
        /// Returns the first icon of the named item prefab. It returns null when the database is
        /// missing, the prefab is not found, the item data is incomplete, or the icon array is
        /// empty.
        /// </summary>
        private static Sprite GetIconFromObjectDB(ObjectDB db, string prefabName)
        {
            if (db == null) return null;
            GameObject prefab = db.GetItemPrefab(prefabName);
            if (prefab != null)
            {
                var itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                {
                    return itemDrop.m_itemData.m_shared.m_icons.Length > 0 ? itemDrop.m_itemData.m_shared.m_icons[0] : null;
                }
            }
            return null;
        }

        public static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            // 1. Remove Bragi's recipes
            if (__instance != null && __instance.m_recipes != null)
            {
                // Recipes are matched by the name of the result item's GameObject, so any recipe
                // producing an item whose prefab name starts with "Bragi" is dropped. Null recipes
                // or items are kept.
                __instance.m_recipes.RemoveAll(r => r != null && r.m_item != null && r.m_item.gameObject != null && r.m_item.gameObject.name.StartsWith("Bragi"));
            }

            // 2. Add custom status effects
            if (__instance.m_StatusEffects != null)
            {
                // The existence check stops a second copy from being added if Awake runs again on
                // a list that already holds the effect.
                if (!__instance.m_StatusEffects.Exists(se => se.name == "Bardheim_CarryBuff"))
                {
                    var carryBuff = ScriptableObject.CreateInstance<SE_Stats>();
                    carryBuff.name = "Bardheim_CarryBuff";
                    carryBuff.m_name = "Tambours de Midgard";
                    carryBuff.m_tooltip = "Capacite de charge +150";
                    carryBuff.m_addMaxCarryWeight = 150f;
                    // The carry buff lasts 300 seconds, five minutes.
                    carryBuff.m_ttl = 300f;
                    carryBuff.m_icon = GetIconFromObjectDB(__instance, "BeltStrength");
                    __instance.m_StatusEffects.Add(carryBuff);
                }
                else
                {
                    // When the effect already exists, only its duration, tooltip and icon are
                    // refreshed. Its display name and carry bonus stay as they were first set.
                    var effect = __instance.m_StatusEffects.Find(se => se.name == "Bardheim_CarryBuff") as SE_Stats;
                    if (effect != null)
                    {
                        effect.m_ttl = 300f;
                        effect.m_tooltip = "Capacite de charge +150";
                        effect.m_icon = GetIconFromObjectDB(__instance, "BeltStrength");
                    }
                }

                if (!__instance.m_StatusEffects.Exists(se => se.name == "Bardheim_HealBuff"))
                {
                    var healBuff = ScriptableObject.CreateInstance<SE_Stats>();
                    healBuff.name = "Bardheim_HealBuff";
                    healBuff.m_name = "Aura de Guerison";
                    healBuff.m_tooltip = "Regeneration de vie +200%";
                    // A multiplier of 3.0 means three times the normal regeneration, which matches
                    // the +200% in the tooltip.
                    healBuff.m_healthRegenMultiplier = 3.0f;
                    healBuff.m_ttl = 60f;
                    healBuff.m_icon = GetIconFromObjectDB(__instance, "MeadHealthMedium");
                    __instance.m_StatusEffects.Add(healBuff);
                }
                else
                {
                    // The heal effect is refreshed the same way as the carry buff, keeping its
                    // name and multiplier.
                    var effect = __instance.m_StatusEffects.Find(se => se.name == "Bardheim_HealBuff") as SE_Stats;
                    if (effect != null)
                    {
                        effect.m_ttl = 60f;
                        effect.m_tooltip = "Regeneration de vie +200%";
                        effect.m_icon = GetIconFromObjectDB(__instance, "MeadHealthMedium");
                    }
                }
            }
        }


        private void PatchBuff()
        {
            Type bardBuffType = AccessTools.TypeByName("Bragi.BardBuff");
            if (bardBuffType != null)
            {
                // Nothing is patched when the method is missing, so the postfix below runs only
                // where Bragi defines ExtendRestBuff.
                var method = AccessTools.Method(bardBuffType, "ExtendRestBuff");
                if (method != null)
                {
                    var postfix = AccessTools.Method(typeof(SkaldOfCamelotPlugin), nameof(ExtendRestBuffPostfix));
                    _harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                }
            }
        }

        /// <summary>
        /// Harmony binds the `player` parameter by name, so the patched ExtendRestBuff must have a
        /// parameter called `player`. The buff and effect go to that player, but the instrument is
        /// read from the local player's equipment.
        /// </summary>
        public static void ExtendRestBuffPostfix(Player player)
        {
            if (player != null && ZNetScene.instance != null && Player.m_localPlayer != null)
            {
                // Scan equipped items to find which Bardheim instrument is worn
                string bardheimName = "";
                // Only the first equipped item whose drop prefab name starts with "Bardheim_" is
                // used. If none is equipped, the name stays empty and the final branch runs.
                foreach (var item in Player.m_localPlayer.GetInventory().GetEquippedItems())
                {
                    if (item.m_dropPrefab != null)
                    {
                        string pName = item.m_dropPrefab.name;
                        if (pName.StartsWith("Bardheim_"))
                        {
                            bardheimName = pName;
                            break;
                        }
                    }
                }

                // The drum gives the carry buff. The effect prefab is spawned one unit above the
                // player's position.
                if (bardheimName == "Bardheim_Drum")
                {
                    GameObject vfx = ZNetScene.instance.GetPrefab("vfx_sledge_iron_hit");
                    if (vfx != null) UnityEngine.Object.Instantiate(vfx, player.transform.position + Vector3.up, Quaternion.identity);

                    // The effect is looked up by the stable hash of its name, so this string must
                    // match the name set on the effect in ObjectDBAwakePostfix.
                    player.GetSEMan().AddStatusEffect("Bardheim_CarryBuff".GetStableHashCode(), true, 0, 0f, -1);
                }
                else if (bardheimName == "Bardheim_Lyre")
                {
                    GameObject vfx = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
                    if (vfx != null) UnityEngine.Object.Instantiate(vfx, player.transform.position + Vector3.up, Quaternion.identity);

                    // The lyre gives the heal buff defined in ObjectDBAwakePostfix, looked up by
                    // the stable hash of the same name.
                    player.GetSEMan().AddStatusEffect("Bardheim_HealBuff".GetStableHashCode(), true, 0, 0f, -1);
                }
                else
                {
                    // Any other case, such as the flute or no Bardheim item, only shows an effect
                    // and adds no status effect.
                    GameObject vfx = ZNetScene.instance.GetPrefab("vfx_Potion_stamina_medium");
                    if (vfx != null) UnityEngine.Object.Instantiate(vfx, player.transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }

        private void AddInstruments()
        {
            Type defType = AccessTools.TypeByName("Bragi.InstrumentDefinitions");
            if (defType != null)
            {
                var mapField = AccessTools.Field(defType, "ItemNameToType");
                if (mapField != null)
                {
                    // `ItemNameToType` is read as a static dictionary and changed in place, so
                    // Bragi's own lookups will find the added item names.
                    var dict = (System.Collections.IDictionary)mapField.GetValue(null);
                    if (dict != null)
                    {
                        // Each name is added only if missing, so an entry Bragi already holds
                        // keeps its value. The values are added as plain boxed ints.
                        if (!dict.Contains("Bardheim_Lyre")) dict.Add("Bardheim_Lyre", 0);
                        if (!dict.Contains("Bardheim_Flute")) dict.Add("Bardheim_Flute", 1);
                        if (!dict.Contains("Bardheim_Drum")) dict.Add("Bardheim_Drum", 2);
                    }
                }
            }
        }

        private void PatchSongSelectUI()
        {
            Type ssuType = AccessTools.TypeByName("Bragi.SongSelectUI");
            if (ssuType != null)
            {
                // Nothing is patched when Update is not found, and the menu then works unchanged.
                var updateMethod = AccessTools.Method(ssuType, "Update");
                if (updateMethod != null)
                {
                    var prefix = AccessTools.Method(typeof(SkaldOfCamelotPlugin), nameof(SongSelectUI_Update_Prefix));
                    _harmony.Patch(updateMethod, prefix: new HarmonyMethod(prefix));
                }
            }
        }

        /// <summary>
        /// On a frame where the menu key goes down, this returns false, so Bragi's Update is
        /// skipped even if no instrument is equipped. On other frames, or if any reflection call
        /// throws, it returns true and the original Update runs.
        /// </summary>
        public static bool SongSelectUI_Update_Prefix(MonoBehaviour __instance)
        {
            try
            {
                Type ssuType = __instance.GetType();
                var getKeyMethod = AccessTools.Method(ssuType, "GetMenuKey");
                // GetMenuKey is called on the instance, while IsInstrumentEquipped and
                // GetEquippedInstrumentType below are called with a null target, so they are
                // static members.
                KeyCode menuKey = (KeyCode)getKeyMethod.Invoke(__instance, null);

                var inputType = AccessTools.TypeByName("UnityEngine.Input");
                bool isKeyDown = (bool)AccessTools.Method(inputType, "GetKeyDown", new Type[] { typeof(KeyCode) }).Invoke(null, new object[] { menuKey });

                if (isKeyDown)
                {
                    var isInstrumentEquippedMethod = AccessTools.Method(ssuType, "IsInstrumentEquipped");
                    bool isEquipped = (bool)isInstrumentEquippedMethod.Invoke(null, null);

                    if (isEquipped)
                    {
                        Type songPlayerType = AccessTools.TypeByName("Bragi.SongPlayer");
                        object playerInstance = AccessTools.Property(songPlayerType, "Instance").GetValue(null);
                        if (playerInstance != null)
                        {
                            // The same key press toggles: if a song is playing it is stopped, and
                            // stopping does not change the cooldown timestamp.
                            bool isPlaying = (bool)AccessTools.Property(songPlayerType, "IsPlaying").GetValue(playerInstance);
                            if (isPlaying)
                            {
                                AccessTools.Method(songPlayerType, "StopPlaying").Invoke(playerInstance, null);
                            }
                            else
                            {
                                var getInstTypeMethod = AccessTools.Method(ssuType, "GetEquippedInstrumentType");
                                var instrumentType = getInstTypeMethod.Invoke(null, null);
                                if (instrumentType != null)
                                {
                                    string instName = instrumentType.ToString();
                                    // A first use is seeded with -9999, so Time.time minus it is
                                    // at least 9999 and always passes the 900-second check.
                                    if (!_lastPlayTimes.ContainsKey(instName)) _lastPlayTimes[instName] = -9999f;
                                    
                                    // For example, with a last start at 100 and Time.time at 225,
                                    // 125 seconds have passed. The remaining 775 seconds show as
                                    // 12m 55s.
                                    float timeSinceLast = Time.time - _lastPlayTimes[instName];
                                    if (timeSinceLast < COOLDOWN_SECONDS)
                                    {
                                        float remaining = COOLDOWN_SECONDS - timeSinceLast;
                                        int mins = Mathf.FloorToInt(remaining / 60f);
                                        int secs = Mathf.FloorToInt(remaining % 60f);
                                        if (Player.m_localPlayer != null)
                                        {
                                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"L'instrument {instName} doit se recharger... {mins}m {secs}s");
                                        }
                                    }
                                    else
                                    {
                                        Type slType = AccessTools.TypeByName("Bragi.SongLibrary");
                                        // GetSongsForInstrument is static and takes the instrument
                                        // type object. Only the first returned song is played, so
                                        // the order of the list decides which song plays.
                                        var songsList = AccessTools.Method(slType, "GetSongsForInstrument").Invoke(null, new object[] { instrumentType }) as System.Collections.IList;
                                        if (songsList != null && songsList.Count > 0)
                                        {
                                            object songToPlay = songsList[0];
                                            AccessTools.Method(songPlayerType, "StartNewSession").Invoke(playerInstance, new object[] { songToPlay });
                                            // The cooldown starts only when a song actually
                                            // starts. Cooldowns are keyed by instrument type name,
                                            // so each instrument type has its own timer.
                                            _lastPlayTimes[instName] = Time.time;
                                        }
                                        else
                                        {
                                            if (Player.m_localPlayer != null)
                                            {
                                                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Aucune musique trouvée pour l'instrument " + instName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                // The error is logged through Unity's Debug log rather than the plugin logger,
                // because this static method has no plugin instance.
                UnityEngine.Debug.LogError("Error in SongSelectUI Prefix: " + e.ToString());
            }
            return true;
        }
    }
}
