using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;


namespace OpenGLCanvasBase
{
    /// <summary>
    /// Owns one rendering context bound to a dedicated thread. Other threads hand work to that
    /// thread and block until it has run.
    /// </summary>
    public sealed class ManagedRenderingContext : IDisposable
    {
        //---------------------------------------------------------------------

        //---- F e l d e r ----------------------------------
        private readonly unsafe DeviceContextHandle* m_hdc;
        private readonly unsafe OpenGL.HGLRC__* m_hglrc;
        private readonly bool m_isDebugContext;
        /// <summary>
        /// Released for every request handed to the RC thread: an action, the exit request or
        /// a share context.
        /// </summary>
        private readonly SemaphoreSlim m_requestSemaphore;
        /// <summary>
        /// A caller that dispatched an action waits on this.
        /// </summary>
        private readonly SemaphoreSlim m_actionDoneSemaphore;
        /// <summary>
        /// A caller that handed over a share context waits on this.
        /// </summary>
        private readonly SemaphoreSlim m_shareDoneSemaphore;
        private readonly Thread m_renderingContextThread;
        private bool m_disposed;
        private bool m_exitRequested;
        /// <summary>
        /// The action pending on this context, so Busy reports this context alone. The static lock
        /// keeps only one pending action across every instance at a time.
        /// </summary>
        private Action m_action;
        private static readonly object m_actionLock = new object();
        /// <summary>
        /// What the last action threw, handed back to the caller of RunBlocking.
        /// </summary>
        private static ExceptionDispatchInfo m_actionException;

        private const int WGL_CONTEXT_FLAGS_ARB = 0x2094;
        private const int WGL_CONTEXT_DEBUG_BIT_ARB = 0x0001;
        private const uint GL_DEBUG_OUTPUT_SYNCHRONOUS = 0x8242;
        private const uint GL_DEBUG_SEVERITY_NOTIFICATION = 0x826B;
        private const uint GL_DEBUG_CATEGORY_API_ERROR_AMD = 0x9149;
        private const uint GL_DEBUG_CATEGORY_WINDOW_SYSTEM_AMD = 0x914A;
        private const uint GL_DEBUG_CATEGORY_DEPRECATION_AMD = 0x914B;
        private const uint GL_DEBUG_CATEGORY_UNDEFINED_BEHAVIOR_AMD = 0x914C;
        private const uint GL_DEBUG_CATEGORY_PERFORMANCE_AMD = 0x914D;
        private const uint GL_DEBUG_CATEGORY_SHADER_COMPILER_AMD = 0x914E;
        private const uint GL_DEBUG_CATEGORY_APPLICATION_AMD = 0x914F;
        private const uint GL_DEBUG_CATEGORY_OTHER_AMD = 0x9150;

        //---- E r w e i t e r t e r ------------------------
        public void RunBlocking(Action action)
        {
            // After Dispose the action is dropped without running.
            if (m_disposed)
                return;

            // no invoke needed if on rendering context thread
            if (Thread.CurrentThread.ManagedThreadId == m_renderingContextThread.ManagedThreadId)
            {
                action();
            }
            else // dispatch via invoke
            {
                // The lock is held until the RC thread signals that the action is done, so
                // m_action cannot be overwritten before it has run.
                lock (m_actionLock)
                {
                    m_action = action;
                    m_requestSemaphore.Release();
                    m_actionDoneSemaphore.Wait();
                    ExceptionDispatchInfo exception = m_actionException;
                    m_actionException = null;
                    exception?.Throw();
                } // m_actionLock gets released here
            }
        }

        /// <summary>
        /// Runs a deletion of GL objects: at once when this thread has a current context, else on
        /// the first active context, and not at all when no context is left.
        /// </summary>
        internal static unsafe void RunOnAnyContext(Action action)
        {
            if (OpenGL.wglGetCurrentContext() != null)
                action();
            else if (m_activeRCStorage.Count > 0)
                m_activeRCStorage[0].RunBlocking(action);
        }

        //---- L o c a l e   D e f i n i t i o n e n  ( E v e n t s  e t c )

        public static event EventHandler DestroyingLastActiveRC;

        //---- P u b l i c   S t u f f ------

        internal bool Busy
        {
            get
            {
                return m_action != null;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no context is registered.
        /// </summary>
        internal static ManagedRenderingContext GetFirstActiveRenderingContext()
        {
            if (m_activeRCStorage.Count == 0)
                throw new InvalidOperationException("There is no rendering context available at the moment!");
            return m_activeRCStorage[0];
        }

        // ---- P r i v a t e   S t u f f -------
        private unsafe OpenGL.HGLRC__* m_shareContext; // to share list space with other rendering contexts

        static int m_idCounter = 0;

        /// <summary>
        /// Shared by all contexts; its count decides when DestroyingLastActiveRC fires.
        /// </summary>
        static readonly List<ManagedRenderingContext> m_activeRCStorage = new List<ManagedRenderingContext>();

        //---- K o n s t r u k t o r ------
        public unsafe ManagedRenderingContext(IntPtr hdc, bool createDebugContext)
        {
            m_hdc = (DeviceContextHandle*)hdc.ToPointer();
            m_isDebugContext = createDebugContext;
            if (createDebugContext && GLExtensions.wglCreateContextAttribsARB != null)
            {
                int* attribs = stackalloc int[] { WGL_CONTEXT_FLAGS_ARB, WGL_CONTEXT_DEBUG_BIT_ARB, 0 };
                m_hglrc = GLExtensions.wglCreateContextAttribsARB(m_hdc, null, attribs);
            }
            else
                m_hglrc = OpenGL.wglCreateContext(m_hdc);
            if (m_hglrc == null)
                OpenGLCanvasException.Throw("Failed to create the rendering context!");

            m_requestSemaphore = new SemaphoreSlim(0);
            m_actionDoneSemaphore = new SemaphoreSlim(0);
            m_shareDoneSemaphore = new SemaphoreSlim(0);
            m_renderingContextThread = new Thread(RenderingContextThread);
            m_renderingContextThread.Name = "Rendering context " + Interlocked.Increment(ref m_idCounter);
            m_renderingContextThread.IsBackground = true;
            m_renderingContextThread.Start();

            if (m_activeRCStorage.Count > 0)
                ShareListSpace(GetFirstActiveRenderingContext().m_hglrc);
            m_activeRCStorage.Add(this);
        }

        private unsafe void RenderingContextThread()
        {
            OpenGL.wglMakeCurrent(m_hdc, m_hglrc);
            if (m_isDebugContext && GLExtensions.IsDebugOutputSupported())
            {
                NativeMethods.glEnable(GL_DEBUG_OUTPUT_SYNCHRONOUS);
                GLExtensions.glDebugMessageCallback(Marshal.GetFunctionPointerForDelegate((Delegate)m_hDebugOutputDelegate.Target), null);
            }

            while (true)
            {
                m_requestSemaphore.Wait();
                if (m_exitRequested)
                    break;
                if (m_shareContext != null)
                {
                    OpenGL.wglMakeCurrent(null, null);
                    OpenGL.wglShareLists(m_shareContext, m_hglrc);
                    OpenGL.wglMakeCurrent(m_hdc, m_hglrc);
                    m_shareContext = null;
                    m_shareDoneSemaphore.Release();
                    continue;
                }
                try
                {
                    m_action();
                }
                catch (Exception e)
                {
                    m_actionException = ExceptionDispatchInfo.Capture(e);
                }
                m_action = null;
                m_actionDoneSemaphore.Release();
            }

            OpenGL.wglMakeCurrent(null, null);
            OpenGL.wglDeleteContext(m_hglrc);
        }

        //---- D e s t r u k t o r --------
        private void DestroyUnmanaged()
        {
            if (m_disposed)
                return;

            // Dispose joins the RC thread, so called on that thread it would wait on itself
            // forever.
            if (Thread.CurrentThread.ManagedThreadId == m_renderingContextThread.ManagedThreadId)
                throw new InvalidOperationException("Dispose cannot be called from the RC thread!");

            // Checked before this context is removed and before its thread exits, so a count of 1
            // means this is the last one.
            if (m_activeRCStorage.Count == 1)
            {
                EventHandler handler = DestroyingLastActiveRC;
                if (handler != null)
                    handler(this, new EventArgs());
            }

            m_activeRCStorage.Remove(this);
            // The exit flag is set before the request is released, so the RC thread sees an exit
            // rather than an action.
            m_exitRequested = true;
            m_requestSemaphore.Release();
            m_renderingContextThread.Join();
            // Set only after the join, so a later Dispose returns early.
            m_disposed = true;
        }

        // ---- P r i v a t e   M e t h o d s ------

        private unsafe void ShareListSpace(OpenGL.HGLRC__* shareContext)
        {
            // Stored before the request is released so the RC thread can read it. The caller then blocks
            // until the RC thread signals back.
            m_shareContext = shareContext;
            m_requestSemaphore.Release();

            m_shareDoneSemaphore.Wait();
        }

        //---- D e l e g a t e s ---------
        static readonly unsafe GCHandle m_hDebugOutputDelegate = GCHandle.Alloc(new OpenGL.DebugOutputDelegate(DebugOutputCallback));

        //---- C a l l b a c k  F u n k t i o n e n ---------
        private static unsafe void DebugOutputCallback(uint source, uint type, uint id, uint severity,
                                                  int length, sbyte* message, void* userParam)
        {
            string sourceStr;
            // ARB and AMD debug enums map to the same labels, so messages from either extension
            // read alike. Values that match nothing print "Unknown".
            switch (source)
            {
                case OpenGL.GL_DEBUG_SOURCE_API_ARB:
                case GL_DEBUG_CATEGORY_API_ERROR_AMD: sourceStr = "API"; break;
                case OpenGL.GL_DEBUG_SOURCE_WINDOW_SYSTEM_ARB:
                case GL_DEBUG_CATEGORY_WINDOW_SYSTEM_AMD: sourceStr = "Window System"; break;
                case OpenGL.GL_DEBUG_SOURCE_SHADER_COMPILER_ARB:
                case GL_DEBUG_CATEGORY_SHADER_COMPILER_AMD: sourceStr = "Shader Compiler"; break;
                case OpenGL.GL_DEBUG_SOURCE_THIRD_PARTY_ARB: sourceStr = "Third Party"; break;
                case OpenGL.GL_DEBUG_SOURCE_APPLICATION_ARB:
                case GL_DEBUG_CATEGORY_APPLICATION_AMD: sourceStr = "Application"; break;
                case OpenGL.GL_DEBUG_SOURCE_OTHER_ARB:
                case GL_DEBUG_CATEGORY_OTHER_AMD: sourceStr = "Other"; break;
                default: sourceStr = "Unknown"; break;
            }
            string typeStr;
            switch (type)
            {
                case OpenGL.GL_DEBUG_TYPE_ERROR_ARB: typeStr = "Error"; break;
                case OpenGL.GL_DEBUG_TYPE_DEPRECATED_BEHAVIOR_ARB:
                case GL_DEBUG_CATEGORY_DEPRECATION_AMD: typeStr = "Deprecated Behavior"; break;
                case OpenGL.GL_DEBUG_TYPE_UNDEFINED_BEHAVIOR_ARB:
                case GL_DEBUG_CATEGORY_UNDEFINED_BEHAVIOR_AMD: typeStr = "Undefined Behavior"; break;
                case OpenGL.GL_DEBUG_TYPE_PORTABILITY_ARB: typeStr = "Portability"; break;
                case OpenGL.GL_DEBUG_TYPE_PERFORMANCE_ARB:
                case GL_DEBUG_CATEGORY_PERFORMANCE_AMD: typeStr = "Performance"; break;
                case OpenGL.GL_DEBUG_TYPE_OTHER_ARB:
                case GL_DEBUG_CATEGORY_OTHER_AMD: typeStr = "Other"; break;
                default: typeStr = "Unknown"; break;
            }
            string severityStr;
            switch (severity)
            {
                case OpenGL.GL_DEBUG_SEVERITY_HIGH_ARB: severityStr = "High"; break;
                case OpenGL.GL_DEBUG_SEVERITY_MEDIUM_ARB: severityStr = "Medium"; break;
                case OpenGL.GL_DEBUG_SEVERITY_LOW_ARB: severityStr = "Low"; break;
                case GL_DEBUG_SEVERITY_NOTIFICATION: severityStr = "Info"; break;
                default: severityStr = "Unknown"; break;
            }

            // The text is read up to its terminating zero; length is not used.
            string msg = new string(message);
            // Messages containing "base level inconsistent" are dropped; all others go to Trace.
            if (msg.Contains("base level inconsistent") == false)
                Trace.WriteLine(String.Format("[Source = {0}, Type = {1}, ID = {2}, Severity = {3}] {4}",
                    sourceStr, typeStr, id, severityStr, msg));
        }

        //---- I m p l e m e n t a t i o n  o f  I D i s p o s a b l e -------
        [HandleProcessCorruptedStateExceptions()]
        private void Dispose(bool disposing)
        {
            if (!disposing) // finalizer
            {
                DestroyUnmanaged();
                return;
            }

            DestroyUnmanaged();
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
