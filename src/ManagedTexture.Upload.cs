using System;
using System.Runtime.InteropServices;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedTexture
    {
        //---- F e l d e r ------------------------------------
        const UInt32 GL_TEXTURE = 0x1702;
        const UInt32 GL_TEXTURE_MAG_FILTER = 0x2800;
        const UInt32 GL_TEXTURE_MIN_FILTER = 0x2801;
        const UInt32 GL_TEXTURE_MAX_LEVEL = 0x813D;
        const UInt32 GL_UNPACK_ALIGNMENT = 0x0CF5;
        const int GL_NEAREST = 0x2600;
        const int GL_LINEAR = 0x2601;
        const int GL_NEAREST_MIPMAP_NEAREST = 0x2700;
        const int GL_LINEAR_MIPMAP_LINEAR = 0x2703;

        /// <summary>
        /// Writes the pixels (rows of width texels in format and pixelType, height rows for a 2D
        /// texture) to the base level, first specifying the storage anew when type, size, mipmap
        /// count or interpolation changed. Runs on a rendering-context thread.
        /// </summary>
        internal unsafe void Upload(TextureType type, int numMipmaps, int width, int height,
                                    bool useInterpolation,
                                    UInt32 internalFormat, UInt32 format, UInt32 pixelType, void* pixels)
        {
            UInt32 target = (UInt32)type;
            // Immutable storage cannot be specified again, and a name keeps the target it was
            // first bound to, so either change takes a new name.
            bool needsNewName = m_useImmutableStorage || m_type != type;
            bool changed = UpdateParameters(type, numMipmaps, width, height, useInterpolation);
            if (changed && needsNewName)
            {
                UInt32 name = m_identifier;
                NativeMethods.glDeleteTextures(1, &name);
                NativeMethods.glGenTextures(1, &name);
                m_identifier = name;
            }
            NativeMethods.glBindTexture(target, m_identifier);
            if (changed)
            {
                if (m_useImmutableStorage && type == TextureType.Texture1D)
                    GLExtensions.glTexStorage1D(target, numMipmaps + 1, internalFormat, width);
                else if (m_useImmutableStorage)
                    GLExtensions.glTexStorage2D(target, numMipmaps + 1, internalFormat, width, height);
                else if (type == TextureType.Texture1D)
                    NativeMethods.glTexImage1D(target, 0, (int)internalFormat, width, 0, format, pixelType, null);
                else
                    NativeMethods.glTexImage2D(target, 0, (int)internalFormat, width, height, 0, format, pixelType, null);

                int magFilter = useInterpolation ? GL_LINEAR : GL_NEAREST;
                int minFilter = numMipmaps == 0 ? magFilter : (useInterpolation ? GL_LINEAR_MIPMAP_LINEAR : GL_NEAREST_MIPMAP_NEAREST);
                NativeMethods.glTexParameteri(target, GL_TEXTURE_MIN_FILTER, minFilter);
                NativeMethods.glTexParameteri(target, GL_TEXTURE_MAG_FILTER, magFilter);
                NativeMethods.glTexParameteri(target, GL_TEXTURE_MAX_LEVEL, numMipmaps);
                if (m_useObjectLabels)
                {
                    sbyte* label = GetObjectLabel();
                    GLExtensions.glObjectLabel(GL_TEXTURE, m_identifier, -1, label);
                    Marshal.FreeHGlobal((IntPtr)label);
                }
            }

            NativeMethods.glPixelStorei(GL_UNPACK_ALIGNMENT, 1);
            if (type == TextureType.Texture1D)
                NativeMethods.glTexSubImage1D(target, 0, 0, width, format, pixelType, pixels);
            else
                NativeMethods.glTexSubImage2D(target, 0, 0, 0, width, height, format, pixelType, pixels);
            // Without generation the levels beyond the base one stay undefined.
            if (numMipmaps > 0 && m_useGeneratedMipmaps)
                GLExtensions.glGenerateMipmap(target);
            NativeMethods.glBindTexture(target, 0);
        }

        private unsafe void DestroyUnmanaged()
        {
            UInt32 identifier = m_identifier;
            if (identifier == 0)
                return;
            m_identifier = 0;
            ManagedRenderingContext.RunOnAnyContext(() => { UInt32 name = identifier; NativeMethods.glDeleteTextures(1, &name); });
        }
    }
}
