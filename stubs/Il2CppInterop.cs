// Stand-in for the Il2Cpp interop layer (Il2CppInterop.Runtime and the Il2CppSystem types it
// exposes): managed objects stand for themselves, so casts and type objects are plain .NET ones.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        readonly T[] items;
        public Il2CppReferenceArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int i] => items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(Type type) => new Il2CppSystem.Type(type);
    }

    public static class DelegateSupport
    {
        /// <summary>Rebinds a managed delegate as the delegate type TIl2Cpp.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate =>
            (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed classes with the runtime; nothing to do here.</summary>
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() { }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public System.Type Managed { get; }
        public Type(System.Type managed) { Managed = managed; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
