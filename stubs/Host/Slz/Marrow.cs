// Stand-in for the game's Il2CppSLZ.Marrow classes (surfaces, attacks, guns, rig, props) — the game is not on this machine.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>Lookup of a component on a GameObject (the game keeps these registered; here it is GetComponent).</summary>
    public class ComponentCache<T> where T : Component
    {
        public T Get(GameObject go) => go.GetComponent<T>();
    }

    public class ImpactProperties : MonoBehaviour
    {
        public static readonly ComponentCache<ImpactProperties> Cache = new();
        public SurfaceData surfaceData, _cachedSurfaceData;
        public object decalType, _surfaceDataCard; // not modelled: only copied across

        /// <summary>The game calls this when an attack lands; a real method so Harmony patches apply.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { }
    }

    public class ImpactSFX : MonoBehaviour { public AudioClip[] destruction, impactHard; }

    public class Gun : MonoBehaviour
    {
        /// <summary>The muzzle; set by the host (null = the gun's own transform).</summary>
        public Transform firePointTransform { get; set; }
    }

    public class RigManager : MonoBehaviour { }
    public class Grip : MonoBehaviour { }
    public class Hand : MonoBehaviour { }

    public class BaseController : MonoBehaviour
    {
        private Haptor _haptor;
        public Haptor haptor => _haptor ??= new Haptor(this);
    }

    /// <summary>Controller vibration: prints and records each pulse.</summary>
    public class Haptor
    {
        public static readonly List<(string Controller, string Kind, float Amplitude)> Pulses = new();
        static Haptor() => StandIn.Host.Resetting += Pulses.Clear;

        private readonly BaseController _owner;
        public Haptor(BaseController owner) { _owner = owner; }

        public void Haptic_Hit(float amplitude) => Pulse("Hit", amplitude);
        public void Haptic_Knock() => Pulse("Knock", 1f);

        private void Pulse(string kind, float amp)
        {
            Pulses.Add((_owner.name, kind, amp));
            Console.WriteLine($"[haptics] {_owner.name} {kind} {amp:0.00}");
        }
    }
}

namespace Il2CppSLZ.Marrow.AI { public class AIBrain : UnityEngine.MonoBehaviour { } }
namespace Il2CppSLZ.Marrow.Interaction
{
    public class InteractableHost : UnityEngine.MonoBehaviour { }
    public class MarrowEntity : UnityEngine.MonoBehaviour { }
}
namespace Il2CppSLZ.Marrow.Pool { public class Poolee : UnityEngine.MonoBehaviour { } }
namespace Il2CppSLZ.Marrow.Data { public class SurfaceData { public string name; } }

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None, RANGED }

    public class Attack
    {
        public AttackType attackType;
        public UnityEngine.Collider collider;
        public UnityEngine.Vector3 origin, normal, direction;
        public float damage;
    }
}
