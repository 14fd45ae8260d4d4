/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the AppDomain unloads or the
 * process exits. A static constructor creates the lock and the single instance, and that
 * instance's constructor subscribes one callback to both events. AddHandler pushes handlers under
 * the lock, and the callback runs them newest first while holding the same lock.
 */
namespace CrtImplementationDetails {
  using System;
  using System.Collections;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using System.Security;
  using System.Runtime.ConstrainedExecution;

  internal sealed class ModuleUninitializer : Stack {
    private static object @lock;

    internal static ModuleUninitializer _ModuleUninitializer;

    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler) {
      Boolean lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
        RuntimeHelpers.PrepareConstrainedRegions();
        Monitor.Enter(@lock, ref lockTaken);
        // Prepares the handler at registration, so calling it at unload does not need it prepared
        // then.
        RuntimeHelpers.PrepareDelegate(handler);
        this.Push(handler);
      } finally {
        if (lockTaken)
          Monitor.Exit(@lock);
      }
    }

    [System.Security.SecurityCritical]
    static ModuleUninitializer() {
      @lock = new Object();
      // The lock is created before the instance, so it exists before any handler can be added or
      // run.
      _ModuleUninitializer = new ModuleUninitializer();
    }

    [SecuritySafeCritical]
    private ModuleUninitializer() {
      EventHandler eventHandler = new EventHandler(SingletonDomainUnload);
      AppDomain.CurrentDomain.DomainUnload += eventHandler;
      AppDomain.CurrentDomain.ProcessExit += eventHandler;
    }

    [PrePrepareMethod]
    [System.Security.SecurityCritical]
    private void SingletonDomainUnload(Object source, EventArgs arguments) {
      Boolean lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
        RuntimeHelpers.PrepareConstrainedRegions();
        Monitor.Enter(@lock, ref lockTaken);
        // Stack enumeration starts at the top, so the most recently added handler runs first.
        var enumerator = this.GetEnumerator();
        try {
          while (enumerator.MoveNext()) {
            var current = (EventHandler)enumerator.Current;
            current(source, arguments);
          }
        } finally {
          var disposable = enumerator as IDisposable;
          if (disposable != null) disposable.Dispose();
        }
      } finally {
        if (lockTaken)
          Monitor.Exit(@lock);
      }
    }
  }
}
