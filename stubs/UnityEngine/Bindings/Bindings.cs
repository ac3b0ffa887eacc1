// Engine stand-in (stubs/): plain markers for the engine's native-binding attributes; not the engine's code.
using System;

namespace UnityEngine.Bindings
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class NativeHeaderAttribute : Attribute
    {
        /// <summary>
        /// The header argument is discarded in this stub; the engine's attribute keeps it in its
        /// Header property.
        /// </summary>
        public NativeHeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property)]
    public class NativeConditionalAttribute : Attribute
    {
        public NativeConditionalAttribute(string condition)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class NativeMethodAttribute : Attribute
    {
        public bool IsThreadSafe { get; set; }

        public NativeMethodAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ThreadSafeAttribute : Attribute
    {
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class RequiredByNativeCodeAttribute : Attribute
    {
    }
}

namespace UnityEngine.Internal
{
    [AttributeUsage(AttributeTargets.All)]
    public class ExcludeFromDocsAttribute : Attribute
    {
    }
}
