/*
 * Float buffer carrying vertex, colour, texture-coordinate and one generic attribute array, each
 * described by a start offset and a floats-per-item count. Render draws with glDrawArrays. It
 * activates the buffer and its client states around the call only if both were not already active.
 * Reallocate clears the whole layout, so any layout set before it is lost.
 */
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedGenericArrayBuffer : ManagedArrayBufferBase
    {
        const uint GL_ARRAY_BUFFER = 0x8892;

        static uint m_boundArrayBuffer;

        /// <summary>
        /// The four floats-per counts add up to the floats one vertex uses, and DefaultCount
        /// divides the allocated floats by that sum.
        /// </summary>
        int m_floatsPerVertex;
        int m_floatsPerColor;
        int m_floatsPerTextureCoord;
        int m_floatsPerVertexAttrib;
        int m_vertexArrayStart;
        int m_colorArrayStart;
        int m_textureCoordArrayStart;
        int m_vertexAttribArrayStart;
        uint m_vertexAttribIndex;

        public ManagedGenericArrayBuffer(bool isStatic)
            : base(isStatic)
        {
        }

        public sealed override void Reallocate(int numFloats)
        {
            base.Reallocate(numFloats);

            m_vertexArrayStart = 0;
            m_floatsPerVertex = 0;
            m_colorArrayStart = 0;
            m_floatsPerColor = 0;
            m_textureCoordArrayStart = 0;
            m_floatsPerTextureCoord = 0;
            m_vertexAttribArrayStart = 0;
            m_floatsPerVertexAttrib = 0;
            m_vertexAttribIndex = 0;
        }

        /// <summary>
        /// Writes the values into the buffer from float firstFloat on.
        /// </summary>
        public unsafe void Update(int firstFloat, float[] values)
        {
            fixed (float* data = values)
                Update(firstFloat, data, values.Length);
        }

        protected override uint BoundArrayBuffer
        {
            get { return m_boundArrayBuffer; }
            set { m_boundArrayBuffer = value; }
        }

        protected override uint Target
        { get { return GL_ARRAY_BUFFER; } }

        protected override long ElementSize
        { get { return sizeof(float); } }

        protected override int DefaultCount
        {
            // Example: 3 position floats plus 4 colour floats make 7 per vertex, so 70 allocated
            // floats give a default count of 10 vertices.
            get { return m_allocatedElements / (m_floatsPerVertexAttrib + m_floatsPerTextureCoord +
                                                m_floatsPerColor + m_floatsPerVertex); }
        }

        protected sealed override void Render(uint mode, int start, int count)
        {
            if (m_allocatedElements != 0)
            {
                // Both conditions are checked: a bound buffer whose client states are off is still
                // activated here, and so deactivated again after the draw.
                bool wasActive = Bound && m_clientStatesActive;
                if (wasActive == false)
                    Activate();

                NativeMethods.glDrawArrays(mode, start, count);

                if (wasActive == false)
                    Deactivate();
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected sealed override void Dispose(bool isDisposing)
        {
            if (isDisposing == false)
                try { base.Dispose(false); } finally { }
            else
                try { } finally { base.Dispose(true); }
        }
    }
}
