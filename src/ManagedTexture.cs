using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;


namespace OpenGLCanvasBase
{
    public sealed partial class ManagedTexture : IDisposable
    {
        //---- F e l d e r ------------------------------------
        private readonly bool m_useObjectLabels;
        /// <summary>
        /// Immutable storage fixes size and format when the texture is allocated.
        /// </summary>
        private readonly bool m_useImmutableStorage;
        private readonly bool m_useGeneratedMipmaps;
        private readonly String m_label;
        private UInt32 m_identifier;
        private TextureType m_type;
        private int m_mipmapCount;
        private int m_width;
        private int m_height;
        private bool m_interpolationEnabled;

        //---- P r o p e r t i e s ------------------------
        public uint Identifier { get { return m_identifier; } }

        public string Label { get { return m_label; } }

        public TextureType Type { get { return m_type; } }

        public int MimpmapCount { get { return m_mipmapCount; } }

        public int Width { get { return m_width; } }

        public int Height { get { return m_height; } }

        public bool InterpolationEnabled { get { return m_interpolationEnabled; } }


        //---- K o n s t r u k t o r e n ----------------------
        internal ManagedTexture(String label, bool doNotUseImmutableStorage)
        {
            // Feature flags are read once, from extension support. doNotUseImmutableStorage can
            // turn immutable storage off but never forces it on.
            m_useObjectLabels = GLExtensions.IsDebugOutputSupported();
            m_useImmutableStorage = GLExtensions.IsImmutableTextureStorageSupported() && !doNotUseImmutableStorage;
            m_useGeneratedMipmaps = GLExtensions.IsGenerateMipmapsSupported();
            
            m_label = label;
        }

        //---- P r i v a t e   S t u f f ------

        // returns true if parameters has changed
        private bool UpdateParameters(TextureType type, int mipmapCount, int width, int height,
                                     bool interpolationEnabled)
        {
            // do only something on change
            if (this.m_type == type && m_mipmapCount == mipmapCount && m_width == width && m_height == height
                && m_interpolationEnabled == interpolationEnabled)
                return false;

            // Reached only when at least one of type, mipmap count, width, height or interpolation
            // differs. Equal values change nothing and return false.
            m_type = type;
            m_mipmapCount = mipmapCount;
            m_width = width;
            m_height = height;
            m_interpolationEnabled = interpolationEnabled;

            return true;
        }

        //---- P r i v a t e   M e t h o d s -----------------------------------
        private unsafe sbyte* GetObjectLabel()
        {
            sbyte* labelPtr;
            // Labels are passed only when debug output is supported; otherwise null is returned.
            // The caller frees the copy with Marshal.FreeHGlobal once GL has read it.
            if (m_useObjectLabels)
            {
                labelPtr = (sbyte*)Marshal.StringToHGlobalAnsi(m_label).ToPointer();
            }
            else
            {
                labelPtr = null;
            }
            return labelPtr;
        }

        //---- D e s t r u k t o r ----------------------------
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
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
