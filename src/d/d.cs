using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace d
{
    /// <summary>
    /// The serialization constructor lets this [Serializable] exception be rebuilt when it is
    /// deserialized, including across app domains.
    /// </summary>
    [Serializable]
    internal class Exception : System.Exception
    {
        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public Exception(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadException : System.Exception
    {
        /// <summary>
        /// The message that ThrowNestedModuleLoadException passes.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The exception raised while handling the one that stopped the load, or null.
        /// </summary>
        public System.Exception NestedException { get; }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    internal enum Progress
    {
        NotInitialized
    }

    /// <summary>
    /// Starts with the handle block that the load stages write their messages to.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
    }

    /// <summary>
    /// Names this module for GetThisModuleHandle.
    /// </summary>
    internal class ThisModule
    {
    }
}
