// Stand-in for Il2CppInterop: the managed face of IL2CPP objects, arrays and delegates, here plain
// .NET ones. Nothing is collected behind the plugin's back, and a delegate converts as it is.
using System;

namespace Il2CppSystem
{
    public class Object
    {
        public bool WasCollected => false;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
        {
            return (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppSystem.Object
    {
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Overlay imports this namespace; in plain .NET no class needs injecting.
    public static class ClassInjector
    {
    }
}
