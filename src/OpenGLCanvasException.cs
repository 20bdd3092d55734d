/*
 * Exception for GL and WGL failures. Throw appends the GL error text when glGetError reports an
 * error, and every instance records the version, vendor and renderer strings of the current
 * context.
 */
using System;
using System.Globalization;


namespace OpenGLCanvasBase
{
    public sealed class OpenGLCanvasException : Exception
    {
        private string m_versionInfo;

        private unsafe OpenGLCanvasException(string message) : base(message)
        {
            // Captured at construction and formatted as version (vendor renderer).
            m_versionInfo = String.Format(CultureInfo.InvariantCulture, "{0} ({1} {2})",
                                          new string((SByte*)OpenGL.glGetString(OpenGL.ConstGL.GL_VERSION)),
                                          new string((SByte*)OpenGL.glGetString(OpenGL.ConstGL.GL_VENDOR)),
                                          new string((SByte*)OpenGL.glGetString(OpenGL.ConstGL.GL_RENDERER)));
        }

        public string VersionInfo
        {
            get
            {
                return m_versionInfo;
            }
        }

        public static unsafe void Throw(string message)
        {
            // Reading the error also clears the GL error flag.
            uint error = OpenGL.glGetError();
            OpenGLCanvasException exception;
            if (error == OpenGL.ConstGL.GL_NO_ERROR)
                exception = new OpenGLCanvasException(message);
            else
                exception = new OpenGLCanvasException(message + ": " + new string((SByte*)OpenGL.gluErrorString(error)));
            throw exception;
        }


    }
}
