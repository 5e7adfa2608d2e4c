// The start: does the host's part (Host.cs) and prints what comes of it.
using System;
using System.Linq;
using Bragi;
using UnityEngine;

// Host.Start runs only on its first call, so this one call sets up all the state the rest of the
// script reads.
Host.Start();
// Host.Start put six songs into _songs before waking the plug-in, so this shows which of them are
// left after the wake.
Console.WriteLine("Songs left: " + string.Join(", ", SongLibrary._songs.Select(s => s.Id)));
// The map stores each type as an int, so it is cast back to InstrumentType to print its name.
Console.WriteLine("Instruments: " + string.Join(", ", InstrumentDefinitions.ItemNameToType.Select(p => $"{p.Key}={(InstrumentType)p.Value}")));
Console.WriteLine("Recipes left: " + string.Join(", ", Host.ObjectDB.m_recipes.Select(r => r.m_item.gameObject.name)));
Console.WriteLine("Effects: " + string.Join(", ", Host.ObjectDB.m_StatusEffects.Select(se => $"{se.name} ({se.m_ttl} s)")));

// With no command-line argument, the lyre item is equipped.
string item = args.Length > 0 ? args[0] : "Bardheim_Lyre";
Host.Equip(item);
Console.WriteLine("Equipped: " + item);
for (int frame = 1; frame <= 3; frame++)
{
    // Each frame moves the clock 60 s forward before its key press, so the three presses are 60 s
    // apart.
    Time.time += 60f;
    Console.WriteLine($"Frame {frame} at {Time.time} s, menu key pressed:");
    Host.PressMenuKey();
    SongPlayer player = SongPlayer.Instance;
    Console.WriteLine("  " + (player.IsPlaying ? "playing " + player.CurrentSong.Id : "no song playing"));
    // The ?. prints an empty value while no audio request has been made.
    Console.WriteLine("  audio requested: " + player.AudioRequest?.url);
    Console.WriteLine("  effects on the player: " + string.Join(", ", Host.Player.GetSEMan().m_statusEffects.Select(se => se.name)));
    Console.WriteLine("  effects spawned: " + string.Join(", ", GameObject.Spawned.Select(g => $"{g.name} at {g.transform.position}")));
}
