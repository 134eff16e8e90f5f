// Stand-in for Il2CppInterop, the bridge that lets BepInEx plug-ins use IL2CPP objects. Here every engine
// object is a plain .NET object: its Pointer is only a distinct number, and type registration has nothing to do.
namespace Il2CppInterop.Runtime
{
    public abstract class Il2CppObjectBase
    {
        static long _next;

        /// <summary>Where the object lives on the IL2CPP side: one distinct value per object.</summary>
        public nint Pointer { get; } = (nint)System.Threading.Interlocked.Increment(ref _next);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
