/*
 * Stand-in for Il2CppInterop: in this managed-only engine there is no native runtime, so wrapped
 * objects just keep the pointer they were made with and type injection has nothing to register.
 */
using System;

namespace Il2CppInterop.Runtime
{
    public abstract class Il2CppObjectBase
    {
        public IntPtr Pointer { get; }

        protected Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
