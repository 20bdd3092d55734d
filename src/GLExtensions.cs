/*
 * Probes the OpenGL driver once and exposes what it offers. InitializeAndCheckVersion makes a
 * throwaway context current on a device context, parses the version, stores the GL and WGL
 * extension strings, and fills the public delegate fields by reflection through LoadEntryPoints.
 * All state is static and shared by every caller in the process. Other code calls the delegates
 * directly and asks the Is...Supported methods, each of which combines a minimum core version with
 * an extension name. Before initialization those methods return false and the delegates stay null.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OpenGLCanvasBase
{
    internal static unsafe class GLExtensions
    {
        /// <summary>
        /// Set only at the very end of a successful InitializeAndCheckVersion; any throw before
        /// that leaves it false.
        /// </summary>
        private static bool m_extensionsInitialized = false;
        private static int m_majorVersion;
        private static int m_minorVersion;
        private static string m_extensions;
        private static string m_wglExtensions;

        //---- E n t r y   p o i n t s  beyond GL 1.1 (loaded by name, see LoadEntryPoints) ----
        public delegate void UintProc(uint value);
        public delegate void UintUintProc(uint value0, uint value1);
        public delegate void NamesProc(int n, uint* names);
        public delegate void GetivProc(uint name, uint pname, int* parameters);
        public delegate void InfoLogProc(uint name, int bufSize, int* length, sbyte* infoLog);
        /// <summary>
        /// transpose is a byte because GLboolean is one byte wide.
        /// </summary>
        public delegate void UniformMatrixProc(int location, int count, byte transpose, float* value);
        public delegate uint CreateShaderProc(uint type);
        public delegate uint CreateProgramProc();
        public delegate void BufferDataProc(uint target, IntPtr size, void* data, uint usage);
        public delegate void BufferSubDataProc(uint target, IntPtr offset, IntPtr size, void* data);
        public delegate void VertexAttribPointerProc(uint index, int size, uint type, byte normalized, int stride, void* pointer);
        public delegate void ShaderSourceProc(uint shader, int count, sbyte** source, int* length);
        public delegate int GetUniformLocationProc(uint program, sbyte* name);
        public delegate void Uniform1iProc(int location, int v0);
        public delegate void Uniform1fProc(int location, float v0);
        public delegate void Uniform3fProc(int location, float v0, float v1, float v2);
        public delegate void Uniform4fProc(int location, float v0, float v1, float v2, float v3);
        public delegate void TexStorage1DProc(uint target, int levels, uint internalformat, int width);
        public delegate void TexStorage2DProc(uint target, int levels, uint internalformat, int width, int height);
        public delegate void ObjectLabelProc(uint identifier, uint name, int length, sbyte* label);
        public delegate void DebugMessageCallbackProc(IntPtr callback, void* userParam);
        public delegate sbyte* GetExtensionsStringProc(DeviceContextHandle* hdc);
        public delegate int ChoosePixelFormatProc(DeviceContextHandle* hdc, int* iAttribs, float* fAttribs, uint maxFormats, int* formats, uint* numFormats);
        public delegate OpenGL.HGLRC__* CreateContextAttribsProc(DeviceContextHandle* hdc, OpenGL.HGLRC__* shareContext, int* attribs);

        /// <summary>
        /// Field names must match the exported entry point names exactly, since LoadEntryPoints
        /// looks each one up by its field name; renaming a field leaves it null.
        /// </summary>
        public static NamesProc glGenBuffers, glDeleteBuffers;
        public static UintUintProc glBindBuffer, glAttachShader, glDetachShader;
        public static BufferDataProc glBufferData;
        public static BufferSubDataProc glBufferSubData;
        public static VertexAttribPointerProc glVertexAttribPointer;
        public static UintProc glEnableVertexAttribArray, glDisableVertexAttribArray, glActiveTexture, glGenerateMipmap;
        public static CreateShaderProc glCreateShader;
        public static CreateProgramProc glCreateProgram;
        public static ShaderSourceProc glShaderSource;
        public static UintProc glCompileShader, glLinkProgram, glUseProgram, glDeleteShader, glDeleteProgram;
        public static GetivProc glGetShaderiv, glGetProgramiv;
        public static InfoLogProc glGetShaderInfoLog, glGetProgramInfoLog;
        public static GetUniformLocationProc glGetUniformLocation;
        public static Uniform1iProc glUniform1i;
        public static Uniform1fProc glUniform1f;
        public static Uniform3fProc glUniform3f;
        public static Uniform4fProc glUniform4f;
        public static UniformMatrixProc glUniformMatrix3fv, glUniformMatrix4fv;
        public static TexStorage1DProc glTexStorage1D;
        public static TexStorage2DProc glTexStorage2D;
        public static ObjectLabelProc glObjectLabel;
        public static DebugMessageCallbackProc glDebugMessageCallback;
        /// <summary>
        /// Stays null when the driver does not offer it; then the WGL extension list is empty and
        /// IsPixelFormatSupported returns false.
        /// </summary>
        public static GetExtensionsStringProc wglGetExtensionsStringARB;
        public static ChoosePixelFormatProc wglChoosePixelFormatARB;
        public static CreateContextAttribsProc wglCreateContextAttribsARB;

        public static bool Initialized
        {
            get
            {
                return m_extensionsInitialized;
            }
        }

        /// <summary>
        /// Throws when called before a successful InitializeAndCheckVersion.
        /// </summary>
        public static void ThrowIfNotInitialized()
        {
            if (!m_extensionsInitialized)
                OpenGLCanvasException.Throw("Extensions must be initialized first!");
        }

        /// <summary>
        /// Reads the GL version and the GL and WGL extensions through a temporary context on the
        /// given DC, whose pixel format must be set, and loads the entry points. Below OpenGL 2.0
        /// it throws.
        /// </summary>
        public static void InitializeAndCheckVersion(DeviceContextHandle* hdc)
        {
            // wglGetProcAddress answers only while a context is current, so a temporary context is
            // created and made current before anything is queried.
            OpenGL.HGLRC__* hglrc = OpenGL.wglCreateContext(hdc);
            if (hglrc == null)
                OpenGLCanvasException.Throw("wglCreateContext() failed");
            try
            {
                if (OpenGL.wglMakeCurrent(hdc, hglrc) == 0)
                    OpenGLCanvasException.Throw("wglMakeCurrent() failed");

                string version = new string((sbyte*)OpenGL.glGetString(OpenGL.ConstGL.GL_VERSION));
                // Worked example: the version string "3.3.0 build text" gives the first token
                // "3.3.0", so major is 3 and minor is 3; a string "4" without a dot gives minor 0.
                string[] numbers = version.Split(' ')[0].Split('.');
                m_majorVersion = int.Parse(numbers[0], CultureInfo.InvariantCulture);
                m_minorVersion = numbers.Length > 1 ? int.Parse(numbers[1], CultureInfo.InvariantCulture) : 0;
                m_extensions = new string((sbyte*)OpenGL.glGetString(OpenGL.ConstGL.GL_EXTENSIONS));

                LoadEntryPoints();
                // Without this entry point the WGL list is the empty string, so every WGL
                // extension check returns false.
                m_wglExtensions = wglGetExtensionsStringARB != null ? new string(wglGetExtensionsStringARB(hdc)) : "";

                // Checked after loading and inside the try, so the finally block still releases
                // the context when the version is too low; the initialized flag then stays false.
                if (m_majorVersion < 2)
                    OpenGLCanvasException.Throw("OpenGL 2.0 or higher is required, found " + version);
            }
            finally
            {
                // Runs on success and on every throw above, so the temporary context never stays
                // current or alive.
                OpenGL.wglMakeCurrent(null, null);
                OpenGL.wglDeleteContext(hglrc);
            }
            m_extensionsInitialized = true;
        }

        /// <summary>
        /// Each delegate field above is loaded from the entry point of its own name; one that the
        /// driver does not offer stays null.
        /// </summary>
        private static void LoadEntryPoints()
        {
            // Reflection picks every public static field of a delegate type, which covers all
            // entry point fields declared above.
            foreach (FieldInfo field in typeof(GLExtensions).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                    continue;
                IntPtr address = OpenGL.wglGetProcAddress(field.Name);
                // A zero address becomes null, so a missing entry point shows up as a null field.
                field.SetValue(null, address == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(address, field.FieldType));
            }
        }

        private static bool IsVersion(int major, int minor)
        {
            // Example with a 4.2 driver: IsVersion(4, 3) is false, while IsVersion(4, 2) and
            // IsVersion(3, 0) are true.
            return m_majorVersion > major || (m_majorVersion == major && m_minorVersion >= minor);
        }

        private static bool HasExtension(string extensions, string name)
        {
            // Padding both the list and the name with spaces matches whole names only: in the list
            // "GL_AB GL_C", the name "GL_A" is not found, while "GL_C" is; a null list returns
            // false.
            return extensions != null && (" " + extensions + " ").Contains(" " + name + " ");
        }

        public static bool IsPixelFormatSupported()
        {
            return HasExtension(m_wglExtensions, "WGL_ARB_pixel_format");
        }

        public static bool IsFloatTextureSupported()
        {
            // Each check passes when the core version already includes the feature or when the
            // named extension is listed.
            return IsVersion(3, 0) || HasExtension(m_extensions, "GL_ARB_texture_float");
        }

        public static bool IsDebugOutputSupported()
        {
            return IsVersion(4, 3) || HasExtension(m_extensions, "GL_KHR_debug");
        }

        public static bool IsImmutableTextureStorageSupported()
        {
            return IsVersion(4, 2) || HasExtension(m_extensions, "GL_ARB_texture_storage");
        }

        public static bool IsGenerateMipmapsSupported()
        {
            return IsVersion(3, 0) || HasExtension(m_extensions, "GL_ARB_framebuffer_object");
        }
    }
}
