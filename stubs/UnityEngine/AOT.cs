// Stand-in for AOT.MonoPInvokeCallbackAttribute (Unity engine): marks a static method that native code calls back, which
// an ahead-of-time (IL2CPP) build needs; here it only marks.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
