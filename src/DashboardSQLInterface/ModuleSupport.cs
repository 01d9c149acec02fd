/*
 * Runtime support for a C++ module: exceptions raised when the module fails to load, and a
 * process-wide registry of cleanup handlers. ModuleLoadExceptionHandlerException carries a nested
 * exception next to the primary inner one, keeps it across serialization and prints both in
 * ToString. ModuleUninitializer is a single Stack of EventHandler delegates created on first use
 * of the type. AddHandler pushes under a shared lock, and when the AppDomain unloads or the
 * process exits the stored handlers are invoked, most recently added first.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace b
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Prefix text for a failure raised while a primary load failure was being handled; it ends
        /// in a newline so more text can follow.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        /// <summary>
        /// Exception raised while handling the primary failure, which is kept in InnerException.
        /// </summary>
        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the value stored under the same key by GetObjectData; the key strings must
            // match or deserialization throws.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this.nestedException;
            }

            set
            {
                this.nestedException = value;
            }
        }

        /// <summary>
        /// Fills formatString with the type, message, inner and nested text, using empty strings
        /// for nulls; with no inner exception the primary section is an empty line between its
        /// start and end markers.
        /// </summary>
        public override string ToString()
        {
            object[] formatArgs;
            string nestedText;
            string innerText;
            if (this.InnerException != null)
            {
                innerText = this.InnerException.ToString();
            }
            else
            {
                innerText = string.Empty;
            }

            if (this.NestedException != null)
            {
                nestedText = this.NestedException.ToString();
            }
            else
            {
                nestedText = string.Empty;
            }

            formatArgs = new object[4];
            formatArgs[0] = this.GetType();
            string messageText;
            if (this.Message != null)
            {
                messageText = this.Message;
            }
            else
            {
                messageText = string.Empty;
            }

            formatArgs[1] = messageText;
            formatArgs[2] = innerText;
            formatArgs[3] = nestedText;
            return string.Format(formatString, formatArgs);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
        }
    }

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload so a handler cannot be pushed while the
        /// stack is being run.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try/finally as a constrained region so the lock-releasing
            // finally is prepared ahead of time; PrepareDelegate does the same for the handler so
            // it can run during unload.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref overload sets lockTaken only once the lock is held, so the finally exits
                // only a lock that was taken.
                Monitor.Enter(@lock, ref lockTaken);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the singleton is built, and both are set once per
            // AppDomain on first use of the type.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate is attached to both events, so either unload or process exit runs the
            // stored handlers.
            EventHandler unloadHandler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += unloadHandler;
            AppDomain.CurrentDomain.ProcessExit += unloadHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator;
            IDisposable disposable;
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Stack enumeration runs from top to bottom, so the last handler added runs first;
                // an exception from a handler ends the loop and propagates once the enumerator is
                // disposed and the lock released.
                enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
