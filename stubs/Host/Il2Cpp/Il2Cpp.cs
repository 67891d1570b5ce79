// Stand-in for Il2CppInterop.Runtime and Il2CppSystem (object base, casts, arrays, Nullable) — the real interop layer is not on this machine.
using System.Collections;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Managed copy of an Il2Cpp array: built from and converted to T[] by copying, as the real one is.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        // Allocated on the pinned heap, so Pointer stays valid as long as this array lives.
        public Il2CppStructArray(long length) : base(GC.AllocateArray<T>((int)length, pinned: true)) { }
        public Il2CppStructArray(T[] src) : this(src.Length) { src.CopyTo(Items, 0); }

        /// <summary>Address of the first element; Il2CppSystem.Array(IntPtr) resolves it back to this array.</summary>
        public IntPtr Pointer
        {
            get
            {
                var p = Marshal.UnsafeAddrOfPinnedArrayElement(Items, 0);
                Il2CppSystem.Array.Register(p, this, Items.Length * Marshal.SizeOf<T>());
                return p;
            }
        }

        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a == null ? null : (T[])a.Items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] src) : base((T[])src.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new(a);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a == null ? null : (T[])a.Items.Clone();
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>An array seen through its native pointer (what GraphicsBuffer.GetData writes into).</summary>
    public class Array : Object
    {
        static readonly Dictionary<IntPtr, (WeakReference Owner, int Bytes)> _known = new();
        internal static void Register(IntPtr p, object owner, int bytes) { lock (_known) _known[p] = (new WeakReference(owner), bytes); }

        public IntPtr Pointer { get; }
        /// <summary>Size in bytes of the array behind Pointer.</summary>
        public int ByteLength { get; }
        readonly object _owner; // keeps the pinned array alive while this view exists

        public Array(IntPtr pointer) : base(pointer)
        {
            lock (_known)
                if (!_known.TryGetValue(pointer, out var k) || (_owner = k.Owner.Target) == null)
                    throw new ArgumentException("not a live array pointer");
                else ByteLength = k.Bytes;
            Pointer = pointer;
        }

        /// <summary>Copies bytes into the array at byteOffset (bounds-checked).</summary>
        public void Write(int byteOffset, ReadOnlySpan<byte> src)
        {
            if (byteOffset < 0 || byteOffset + src.Length > ByteLength) throw new ArgumentOutOfRangeException(nameof(byteOffset));
            unsafe { src.CopyTo(new Span<byte>((byte*)Pointer + byteOffset, src.Length)); }
        }
    }

    public struct Nullable<T> where T : struct
    {
        public Nullable(T value) { HasValue = true; Value = value; }
        public bool HasValue { get; }
        public T Value { get; }
    }
}
