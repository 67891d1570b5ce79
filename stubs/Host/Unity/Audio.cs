// Stand-in for UnityEngine.AudioClip — the real engine is not on this machine; the host makes the clips.
namespace UnityEngine;

public class AudioClip : Object
{
    public AudioClip(string name, float length) { this.name = name; this.length = length; }
    /// <summary>Seconds.</summary>
    public float length { get; }
}
