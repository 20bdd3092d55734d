/*
 * Records where in a float buffer the vertex, colour, texture coordinate and one generic attribute
 * array start, and how many floats each element has, then turns that layout into GL array state.
 * The setters only store values; Activate binds the buffer and points and enables the arrays.
 * Deactivate must follow before the layout changes, since both decide from the same counts.
 */
namespace OpenGLCanvasBase
{
    public sealed partial class ManagedGenericArrayBuffer
    {
        const uint GL_FLOAT = 0x1406;
        const uint GL_VERTEX_ARRAY = 0x8074;
        const uint GL_COLOR_ARRAY = 0x8076;
        const uint GL_TEXTURE_COORD_ARRAY = 0x8078;

        //---- L a y o u t -------------------
        // Each array is packed on its own (stride 0) from its start, counted in floats from the
        // beginning of the buffer. A count of 0 leaves the array out.

        public void SetVertexArray(int start, int floatsPerVertex)
        {
            // Stored only; it takes effect at the next Activate.
            m_vertexArrayStart = start;
            m_floatsPerVertex = floatsPerVertex;
        }

        public void SetColorArray(int start, int floatsPerColor)
        {
            m_colorArrayStart = start;
            m_floatsPerColor = floatsPerColor;
        }

        public void SetTextureCoordArray(int start, int floatsPerTextureCoord)
        {
            m_textureCoordArrayStart = start;
            m_floatsPerTextureCoord = floatsPerTextureCoord;
        }

        public void SetVertexAttribArray(uint index, int start, int floatsPerVertexAttrib)
        {
            m_vertexAttribIndex = index;
            m_vertexAttribArrayStart = start;
            m_floatsPerVertexAttrib = floatsPerVertexAttrib;
        }

        /// <summary>
        /// Binds the buffer and points and enables each array of the layout.
        /// </summary>
        public unsafe void Activate()
        {
            // The buffer must be bound first: with a buffer bound, each pointer argument below is
            // read as a byte offset into it, not as a memory address.
            Bind();
            if (m_floatsPerVertex != 0)
            {
                NativeMethods.glVertexPointer(m_floatsPerVertex, GL_FLOAT, 0, (void*)(ElementSize * m_vertexArrayStart));
                NativeMethods.glEnableClientState(GL_VERTEX_ARRAY);
            }
            if (m_floatsPerColor != 0)
            {
                // The offset is ElementSize times the start: with an ElementSize of 4, a colour
                // start of 6 gives byte 24.
                NativeMethods.glColorPointer(m_floatsPerColor, GL_FLOAT, 0, (void*)(ElementSize * m_colorArrayStart));
                NativeMethods.glEnableClientState(GL_COLOR_ARRAY);
            }
            if (m_floatsPerTextureCoord != 0)
            {
                NativeMethods.glTexCoordPointer(m_floatsPerTextureCoord, GL_FLOAT, 0, (void*)(ElementSize * m_textureCoordArrayStart));
                NativeMethods.glEnableClientState(GL_TEXTURE_COORD_ARRAY);
            }
            if (m_floatsPerVertexAttrib != 0)
            {
                // Not normalized and stride 0, so the attribute is read as tightly packed floats
                // from its start.
                GLExtensions.glVertexAttribPointer(m_vertexAttribIndex, m_floatsPerVertexAttrib, GL_FLOAT, 0, 0, (void*)(ElementSize * m_vertexAttribArrayStart));
                GLExtensions.glEnableVertexAttribArray(m_vertexAttribIndex);
            }
            // Records that the client states are on; Deactivate clears it again.
            m_clientStatesActive = true;
        }

        /// <summary>
        /// Disables the arrays that Activate enabled and unbinds the buffer.
        /// </summary>
        public void Deactivate()
        {
            // Uses the counts as they are now, so changing the layout between Activate and
            // Deactivate would leave enabled arrays on or disable ones that were never enabled.
            if (m_floatsPerVertex != 0)
                NativeMethods.glDisableClientState(GL_VERTEX_ARRAY);
            if (m_floatsPerColor != 0)
                NativeMethods.glDisableClientState(GL_COLOR_ARRAY);
            if (m_floatsPerTextureCoord != 0)
                NativeMethods.glDisableClientState(GL_TEXTURE_COORD_ARRAY);
            if (m_floatsPerVertexAttrib != 0)
                GLExtensions.glDisableVertexAttribArray(m_vertexAttribIndex);
            Unbind();
            m_clientStatesActive = false;
        }
    }
}
