// Stand-in for the Unity engine (AOT.MonoPInvokeCallbackAttribute): plain marker attribute; .NET needs no ahead-of-time hint.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public partial class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
