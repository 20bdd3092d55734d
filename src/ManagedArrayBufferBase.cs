/*
 * Wraps one GL buffer object for derived buffers. Each derived class supplies the binding target,
 * the element size in bytes, a default draw count, a cached record of the currently bound buffer,
 * and the draw call. The buffer name is generated on construction, Reallocate sizes its storage
 * and Update fills it; both bind only when needed and leave the target unbound afterwards.
 * Disposal deletes the name through any available context.
 */
using System;

using OpenGL;

namespace OpenGLCanvasBase
{
    public abstract partial class ManagedArrayBufferBase : IDisposable
    {
        protected static bool m_clientStatesActive = false;

        //---- F e l d e r -------------------
        protected int m_allocatedElements;
        private UInt32 m_usage;
        private UInt32 m_bufferObject;

        protected abstract UInt32 BoundArrayBuffer { get; set; }
        protected abstract UInt32 Target { get; }
        protected abstract Int64 ElementSize { get; }
        protected abstract int DefaultCount { get; }

        const UInt32 GL_STATIC_DRAW = 0x88E4;
        const UInt32 GL_DYNAMIC_DRAW = 0x88E8;

        //-----------------
        /// <summary>
        /// Makes the buffer object on the calling thread, whose context must be current.
        /// </summary>
        protected unsafe ManagedArrayBufferBase(bool isStatic)
        {
            // Usage is only a hint to the driver: static suits data written once, dynamic suits
            // data rewritten often.
            m_usage = isStatic ? GL_STATIC_DRAW : GL_DYNAMIC_DRAW;
            UInt32 bufferObject;
            // Needs GLExtensions initialized, since glGenBuffers is loaded there.
            GLExtensions.glGenBuffers(1, &bufferObject);
            m_bufferObject = bufferObject;
        }

        /// <summary>
        /// Storage for that many elements; its contents are undefined.
        /// </summary>
        public virtual unsafe void Reallocate(int numElements)
        {
            bool wasBound = Bound;
            if (!wasBound)
                Bind();
            // Sizes are multiplied as Int64, so 1000 elements of 12 bytes request 12000 bytes; the
            // data pointer is null, so nothing is copied.
            GLExtensions.glBufferData(Target, new IntPtr(numElements * ElementSize), null, m_usage);
            m_allocatedElements = numElements;
            // When this buffer was not bound before, the target ends bound to 0, whichever buffer
            // had been bound earlier.
            if (!wasBound)
                Unbind();
        }

        /// <summary>
        /// Writes numElements elements from data into the storage, from element firstElement on.
        /// </summary>
        protected unsafe void Update(int firstElement, void* data, int numElements)
        {
            bool wasBound = Bound;
            if (!wasBound)
                Bind();
            // Offsets are in bytes: firstElement 10 with 12-byte elements starts at byte 120.
            GLExtensions.glBufferSubData(Target, new IntPtr(firstElement * ElementSize), new IntPtr(numElements * ElementSize), data);
            if (!wasBound)
                Unbind();
        }

        protected void Bind()
        {
            GLExtensions.glBindBuffer(Target, m_bufferObject);
            BoundArrayBuffer = m_bufferObject;
        }

        protected void Unbind()
        {
            GLExtensions.glBindBuffer(Target, 0);
            BoundArrayBuffer = 0;
        }

        private unsafe void DestroyUnmanaged()
        {
            UInt32 bufferObject = m_bufferObject;
            if (bufferObject == 0)
                return;
            // The cached binding is reset to 0 because the name is about to be deleted.
            if (Bound)
                BoundArrayBuffer = 0;
            // Zeroing the fields first makes a repeated disposal return early.
            m_bufferObject = 0;
            m_allocatedElements = 0;
            // The name is copied to a local because the field is already zero and glDeleteBuffers
            // needs an address; with no context left, the deletion does not run.
            ManagedRenderingContext.RunOnAnyContext(() => { UInt32 name = bufferObject; GLExtensions.glDeleteBuffers(1, &name); });
        }
        //-----------------
        public bool Empty
        {
            get
            {
                return m_allocatedElements == 0;
            }
        }

        //-----------------
        public void Render(GLPrimitiveType primitiveType, int start, int count)
        {
            Render((UInt32)primitiveType, start, count);
        }

        public void Render(GLPrimitiveType primitiveType)
        {
            // Draws DefaultCount elements starting at element 0.
            Render((UInt32)primitiveType, 0, DefaultCount);
        }

        protected abstract void Render(UInt32 mode, int start, int count);

        //--------------------------------------
        protected bool Bound
        {
            get
            {
                // Compares the cached binding, not the real GL state.
                return BoundArrayBuffer == m_bufferObject;
            }
        }

        //---- I m p l e m e n t a t i o n  o f  I D i s p o s a b l e -------
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing)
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
