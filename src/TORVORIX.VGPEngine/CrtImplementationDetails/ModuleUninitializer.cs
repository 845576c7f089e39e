/*
 * Keeps a process-wide stack of EventHandler callbacks and runs them when the application domain
 * unloads or the process exits. The static constructor creates the lock object and the single
 * shared instance, and the private constructor subscribes SingletonDomainUnload to both AppDomain
 * events. AddHandler pushes a handler while holding the lock. SingletonDomainUnload takes the same
 * lock and calls every handler with the event's source and arguments. Because the class derives
 * from Stack, the most recently added handler runs first.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        // Methods
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref overload sets flag only once the lock is actually taken, so the finally
                // block releases it only when it was acquired.
                Monitor.Enter(@lock, ref flag);
                // Prepares the handler's target ahead of time so it can be called inside the
                // constrained region at unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer() 
        {
            // The lock is created before the instance, so AddHandler and SingletonDomainUnload
            // find it set on first use.
            @lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate is attached to both events, so the same stack of handlers is run by
            // whichever event is raised.
            EventHandler t = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += t;
            AppDomain.CurrentDomain.ProcessExit += t;
        }

        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator;
            IDisposable disposable;
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref flag);
                // The stack is enumerated, not popped, so the handlers stay registered after they
                // run.
                enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // The enumerator is disposed if it supports IDisposable, as foreach would do.
                    disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
