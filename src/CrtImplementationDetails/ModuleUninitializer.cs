/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the application domain unloads
 * or the process exits. AddHandler pushes each handler under a shared lock after preparing it, and
 * the singleton's constructor subscribes SingletonDomainUnload to both shutdown events. On either
 * event the handlers are invoked under the same lock, last added first, because a Stack enumerates
 * from its top.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Threading;

namespace CrtImplementationDetails
{
    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception 
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context) {}
        public OpenMPWithMultipleAppdomainsException(){}
    }
    class ModuleUninitializer : System.Collections.Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload so that no handler can be pushed while
        /// the stack is being walked.
        /// </summary>
        private static Object @lock = new Object();
        /// <summary>
        /// Created by the static initializer; creating it is what registers the two shutdown
        /// subscriptions.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        [System.Security.SecuritySafeCriticalAttribute]
        internal void AddHandler(EventHandler handler)
        {
            bool lockAcquired = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockAcquired);
                // Preparing the delegate now readies it to run inside the constrained region at
                // shutdown.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally { if (lockAcquired) Monitor.Exit(@lock); }
        }
        [System.Security.SecurityCriticalAttribute]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockAcquired = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockAcquired);
                // Handlers are enumerated rather than popped, so the stack still holds them after
                // they run.
                foreach (EventHandler handler in this)
                    handler(source, arguments);
            }
            finally { if (lockAcquired) Monitor.Exit(@lock); }
        }

        [System.Security.SecurityCriticalAttribute]
        static ModuleUninitializer() { }

        [System.Security.SecuritySafeCriticalAttribute]
        private ModuleUninitializer()
        {
            // Register the handler in the constructor.
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;

            // As an aggressive attempt to prevent leaking, also release our expensive/unmanaged pointers when the process shuts down.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }
}
