// Stand-in for the Bragi bard add-on, which can't be had here: only the members that Skald Of
// Camelot reaches by reflection, written from its calls. Its songs are loaded by the host.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Bragi
{
    public enum InstrumentType { Lyre, Flute, Drum }

    public class Song
    {
        public string Id { get; set; }
        public InstrumentType Instrument { get; set; }
        public string AudioPath { get; set; }
    }

    public static class SongLibrary
    {
        public static List<Song> _songs = new List<Song>();

        public static List<Song> GetSongsForInstrument(InstrumentType instrument)
        {
            return _songs.FindAll(song => song.Instrument == instrument);
        }
    }

    public static class InstrumentDefinitions
    {
        /// <summary>Item prefab names to the int of their InstrumentType.</summary>
        public static Dictionary<string, int> ItemNameToType = new Dictionary<string, int>();
    }

    public class SongSelectUI : MonoBehaviour
    {
        public bool IsMenuOpen { get; private set; }

        public KeyCode GetMenuKey()
        {
            return KeyCode.B;
        }

        public static bool IsInstrumentEquipped()
        {
            return GetEquippedInstrumentType() != null;
        }

        public static InstrumentType? GetEquippedInstrumentType()
        {
            if (Player.m_localPlayer == null) return null;
            foreach (var item in Player.m_localPlayer.GetInventory().GetEquippedItems())
            {
                if (item.m_dropPrefab != null && InstrumentDefinitions.ItemNameToType.TryGetValue(item.m_dropPrefab.name, out int type))
                    return (InstrumentType)type;
            }
            return null;
        }

        private void Update()
        {
            if (Input.GetKeyDown(GetMenuKey()) && IsInstrumentEquipped())
                IsMenuOpen = !IsMenuOpen;
        }
    }

    public class SongPlayer
    {
        public static SongPlayer Instance { get; } = new SongPlayer();
        public Song CurrentSong { get; private set; }
        public UnityWebRequest AudioRequest { get; private set; }
        public bool IsPlaying => CurrentSong != null;

        public void StartNewSession(Song song)
        {
            CurrentSong = song;
            AudioRequest = UnityWebRequestMultimedia.GetAudioClip("file://" + song.AudioPath, AudioType.OGGVORBIS);
        }

        public void StopPlaying()
        {
            CurrentSong = null;
            BardBuff.ExtendRestBuff(Player.m_localPlayer);
        }
    }

    public static class BardBuff
    {
        public static void ExtendRestBuff(Player player)
        {
            if (player != null) player.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true, 0, 0f, -1);
        }
    }
}
