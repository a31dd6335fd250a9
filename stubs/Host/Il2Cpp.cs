// Stands in for Il2CppInterop, the bridge between managed plug-ins and the IL2CPP game, and for the
// Il2CppSystem types the plug-in uses. There is no IL2CPP runtime here: these wrap managed objects.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Managed types made known to IL2CPP; GameObject.AddComponent refuses other behaviours.</summary>
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array of structs; here it wraps a managed array.</summary>
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;

        public Il2CppStructArray(T[] items) => Items = items;
    }
}

namespace Il2CppSystem
{
    /// <summary>A view of a whole IL2CPP array.</summary>
    public readonly struct ArraySegment<T> where T : unmanaged
    {
        internal readonly T[] Array;

        public ArraySegment(Il2CppStructArray<T> array) => Array = array.Items;

        public int Count => Array.Length;
    }
}
