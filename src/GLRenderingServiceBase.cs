/*
 * Sets up fixed-function OpenGL state and one vertex buffer plus one index buffer for a device
 * context. Init and Destroy run through the rendering context passed in. Derived services reach
 * the device context, the rendering context and both buffers through protected properties. Reset
 * empties the buffers without recreating them. Because the base constructor calls the virtual
 * Init, an override runs before the derived constructor's body.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace OpenGLCanvasBase
{
    public abstract class GLRenderingServiceBase : IDisposable
    {
        const uint GL_DEPTH_TEST = 0x0B71;
        const uint GL_LEQUAL = 0x0203;
        const uint GL_BLEND = 0x0BE2;
        const uint GL_SRC_ALPHA = 0x0302;
        const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        const uint GL_POINT_SMOOTH = 0x0B10;
        const uint GL_GENERATE_MIPMAP_HINT = 0x8192;
        const uint GL_FASTEST = 0x1101;
        const uint GL_TEXTURE_ENV = 0x2300;
        const uint GL_TEXTURE_ENV_MODE = 0x2200;

        readonly IntPtr m_hdc;
        readonly ManagedRenderingContext m_glrc;

        ManagedGenericArrayBuffer m_vbo;
        ManagedElementArrayBuffer m_ebo;

        /// <summary>
        /// The constructor waits on RunBlocking until Init has run through glrc, so VBO and EBO are
        /// already created when construction returns.
        /// </summary>
        protected GLRenderingServiceBase(IntPtr hdc, ManagedRenderingContext glrc)
        {
            m_hdc = hdc;
            m_glrc = glrc;
            m_glrc.RunBlocking(Init);
        }

        ~GLRenderingServiceBase()
        {
            Dispose(false);
        }

        public SizeF GetTextSize(Font font, string text)
        {
            return GLResourceManager.Instance.GetTextSize(m_hdc, font, text);
        }

        protected IntPtr HDeviceContext
        { get { return m_hdc; } }

        protected ManagedRenderingContext GLRC
        { get { return m_glrc; } }

        protected ManagedGenericArrayBuffer VBO
        { get { return m_vbo; } }

        protected ManagedElementArrayBuffer EBO
        { get { return m_ebo; } }

        protected virtual void Init()
        {
            // LEQUAL lets a fragment at the same depth as the stored one pass, so geometry drawn
            // twice at one depth still shows. The blend function mixes as src*a + dst*(1-a); an
            // alpha of 0.25 keeps a quarter of the new colour.
            NativeMethods.glEnable(GL_DEPTH_TEST);
            NativeMethods.glDepthFunc(GL_LEQUAL);
            NativeMethods.glEnable(GL_BLEND);
            NativeMethods.glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);
            NativeMethods.glEnable(GL_POINT_SMOOTH);
            NativeMethods.glLineStipple(3, 0xAAAA);
            NativeMethods.glHint(GL_GENERATE_MIPMAP_HINT, GL_FASTEST);
            NativeMethods.glTexEnvi(GL_TEXTURE_ENV, GL_TEXTURE_ENV_MODE, 7681);
            m_vbo = new ManagedGenericArrayBuffer(false);
            m_ebo = new ManagedElementArrayBuffer(false);
        }

        protected virtual void Destroy()
        {
            // The null checks cover buffers that Init never created.
            m_vbo?.Dispose();
            m_ebo?.Dispose();
        }

        void DestroyOnRenderingThread()
        {
            m_glrc.RunBlocking(Destroy);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reallocating to zero empties both buffers but keeps the objects, and for the vertex
        /// buffer it also clears the stored attribute layout.
        /// </summary>
        public virtual void Reset()
        {
            m_vbo.Reallocate(0);
            m_ebo.Reallocate(0);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool isDisposing)
        {
            // Only Dispose() destroys the buffers, through the rendering context rather than on the
            // calling thread. The finalizer must not wait on a context that may be busy or stopped.
            if (isDisposing)
                DestroyOnRenderingThread();
        }
    }
}
