namespace OpenGLCanvasBase
{
    internal static class GLExtensions
    {
        private static bool m_extensionsInitialized = false;

        public static bool Initialized
        {
            get
            {
                return m_extensionsInitialized;
            }
        }

        /// <summary>
        /// Throws until the extension flag is set; the flag starts false.
        /// </summary>
        public static void ThrowIfNotInitialized()
        {
            if (!m_extensionsInitialized)
                OpenGLCanvasException.Throw("Extensions must be initialized first!");
        }
    }
}
