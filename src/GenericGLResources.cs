/*
 * Wraps native callback functors so they can be invoked and freed from managed code. Each handle
 * holds one functor pointer and forwards Callback to the matching NativeMethods invoke. It
 * converts implicitly to Action, so it can be passed wherever a delegate is expected. Dispose and
 * the finalizer both end in Release, so the functor is freed even when Dispose is never called.
 * After an explicit Dispose, finalization is suppressed.
 */
using System;
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
    internal unsafe partial class BufferCallbackHandle: IDisposable
    {
        /// <summary>
        /// Native memory owned by this handle; Dispose, from either path, hands it back through
        /// Release.
        /// </summary>
        BufferCallbackFunctor* m_func;

        ~BufferCallbackHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// The stored pointer is passed as is; the call itself happens on the native side.
        /// </summary>
        public void Callback()
        { NativeMethods.InvokeBufferCallback(m_func); }

        /// <summary>
        /// The returned delegate targets this instance, so while the Action is held the handle, and
        /// with it the functor, cannot be finalized.
        /// </summary>
        public static implicit operator Action(BufferCallbackHandle instance)
        {
            return instance.Callback;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            // Dispose() and the finalizer both release the native functor.
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal unsafe partial class ElementCallbackHandle: IDisposable
    {
        ElementCallbackFunctor* m_func;

        ~ElementCallbackHandle()
        {
            Dispose(false);
        }

        public void Callback()
        { NativeMethods.InvokeElementCallback(m_func); }

        public static implicit operator Action(ElementCallbackHandle instance)
        {
            return instance.Callback;
        }

        /// <summary>
        /// isDisposing is ignored because releasing touches only the native pointer, which is as
        /// usable from the finalizer as from Dispose.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal unsafe partial class StateCallbackHandle: IDisposable
    {
        StateCallbackFunctor* m_func;

        ~StateCallbackHandle()
        {
            Dispose(false);
        }

        public void Callback()
        { NativeMethods.InvokeStateCallback(m_func); }

        public static implicit operator Action(StateCallbackHandle instance)
        {
            return instance.Callback;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal unsafe partial class PointerCallbackHandle: IDisposable
    {
        PointerCallbackFunctor* m_func;

        ~PointerCallbackHandle()
        {
            Dispose(false);
        }

        public void Callback()
        { NativeMethods.InvokePointerCallback(m_func); }

        public static implicit operator Action(PointerCallbackHandle instance)
        {
            return instance.Callback;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal unsafe partial class SyncCallbackHandle: IDisposable
    {
        SyncCallbackFunctor* m_func;

        ~SyncCallbackHandle()
        {
            Dispose(false);
        }

        public void Callback()
        { NativeMethods.InvokeSyncCallback(m_func); }

        public static implicit operator Action(SyncCallbackHandle instance)
        {
            return instance.Callback;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Like the callback handles: wraps a native functor, invokes it through Callback, and frees it
    /// on Dispose or finalization.
    /// </summary>
    internal unsafe class NativeHandleReleaser: IDisposable
    {
        /// <summary>
        /// Set to null by Release, which is how a handle records that its functor is already gone.
        /// </summary>
        ReleaserFunctor* m_func;

        ~NativeHandleReleaser()
        {
            Dispose(false);
        }

        void Release()
        {
            // The local copy plus nulling m_func after the delete make any later Release do
            // nothing, so calling Dispose twice frees the functor once.
            var func = m_func;
            if (func != null)
            {
                // The native callback is torn down through its NativeCallbackBase view before the
                // functor memory is deleted; reversing the two would hand freed memory to
                // DestroyNativeCallback.
                NativeMethods.DestroyNativeCallback((NativeCallbackBase*)func);
                NativeMethods.Delete(func);
                m_func = null;
            }
        }

        public void Callback()
        { NativeMethods.InvokeReleaser(m_func); }

        public static implicit operator Action(NativeHandleReleaser instance)
        {
            return instance.Callback;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
