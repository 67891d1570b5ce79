// Stand-in for the game's Il2CppSLZ.Marrow.Audio.Audio3dManager (3D sound playback) and Unity's AudioMixerGroup — plays are printed and recorded.
using UnityEngine;

namespace UnityEngine.Audio { public class AudioMixerGroup { public string name; } }

namespace Il2CppSLZ.Marrow.Audio
{
    public static class Audio3dManager
    {
        public static UnityEngine.Audio.AudioMixerGroup impact = new() { name = "impact" };
        public static readonly List<(string Clip, Vector3 Position, float Volume)> Played = new();
        static Audio3dManager() => StandIn.Host.Resetting += Played.Clear;

        public static void PlayAtPoint(AudioClip clip, Vector3 position, UnityEngine.Audio.AudioMixerGroup group, float volume, float pitch,
            Il2CppSystem.Nullable<float> a, Il2CppSystem.Nullable<float> b, Il2CppSystem.Nullable<float> c)
        {
            Played.Add((clip.name, position, volume));
            Console.WriteLine($"[sound] {clip.name} at ({position.x:0.##}, {position.y:0.##}, {position.z:0.##}) volume {volume:0.00} pitch {pitch:0.00} ({group?.name})");
        }
    }
}
