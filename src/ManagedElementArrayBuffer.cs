/*
 * Index buffer of 32-bit unsigned indices, drawn with glDrawElements over vertex arrays whose
 * client states must already be active. Render binds the buffer only for the duration of the draw
 * when it is not already bound. The static bound-name field is shared by every instance and tracks
 * which index buffer is current.
 */
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
    public sealed class ManagedElementArrayBuffer : ManagedArrayBufferBase
    {
        const uint GL_ELEMENT_ARRAY_BUFFER = 0x8893;
        const uint GL_UNSIGNED_INT = 0x1405;

        /// <summary>
        /// Static, so one value serves all element buffers in the process, separate from the one
        /// kept for vertex buffers.
        /// </summary>
        static uint m_boundElementArrayBuffer;

        public ManagedElementArrayBuffer(bool isStatic)
            : base(isStatic)
        {
        }

        /// <summary>
        /// Writes the indices into the buffer from index firstIndex on.
        /// </summary>
        public unsafe void Update(int firstIndex, uint[] indices)
        {
            fixed (uint* data = indices)
                Update(firstIndex, data, indices.Length);
        }

        protected override uint BoundArrayBuffer
        {
            get { return m_boundElementArrayBuffer; }
            set { m_boundElementArrayBuffer = value; }
        }

        protected override uint Target
        { get { return GL_ELEMENT_ARRAY_BUFFER; } }

        protected override long ElementSize
        { get { return sizeof(uint); } }

        protected override int DefaultCount
        { get { return m_allocatedElements; } }

        protected sealed override unsafe void Render(uint mode, int start, int count)
        {
            if (m_allocatedElements != 0)
            {
                if (m_clientStatesActive == false)
                    OpenGLCanvasException.Throw("Client states are not active - activate associated array buffers first!");

                bool wasBound = Bound;
                if (wasBound == false)
                    Bind();

                // Because an element array buffer is bound, the last argument is a byte offset
                // into it, not a client pointer: start 6 becomes 6 * 4 = 24 bytes.
                NativeMethods.glDrawElements(mode, count, GL_UNSIGNED_INT, (void*)(ElementSize * start));

                if (wasBound == false)
                    Unbind();
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected sealed override void Dispose(bool isDisposing)
        {
            // base.Dispose(true) runs in a finally block, which a thread abort on .NET Framework
            // does not interrupt.
            if (isDisposing == false)
                try { base.Dispose(false); } finally { }
            else
                try { } finally { base.Dispose(true); }
        }
    }
}
