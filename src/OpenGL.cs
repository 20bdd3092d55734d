/*
 * Declares the GL primitive modes for the public OpenGL namespace and, inside OpenGLCanvasBase, an
 * internal static class also called OpenGL holding GL, GLU, WGL and GDI entry points, handle types
 * and constants. Within OpenGLCanvasBase the name OpenGL resolves to that class, so calls such as
 * OpenGL.SelectObject there reach these declarations. The example reaches GLPrimitiveType through
 * its using OpenGL directive.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace OpenGL
{
    /// <summary>
    /// The GL primitive modes; Render casts them to uint.
    /// </summary>
    public enum GLPrimitiveType : uint
    {
        /// <summary>
        /// Each value is the GL mode number handed to the draw call, so Triangles (4) draws one
        /// triangle for every three vertices.
        /// </summary>
        Points = 0x0000,
        Lines = 0x0001,
        LineLoop = 0x0002,
        LineStrip = 0x0003,
        Triangles = 0x0004,
        TriangleStrip = 0x0005,
        TriangleFan = 0x0006,
        Quads = 0x0007,
        QuadStrip = 0x0008,
        Polygon = 0x0009
    }
}

namespace OpenGLCanvasBase
{
    /// <summary>
    /// The GL, GLU, WGL and GDI declarations that the exception, the resource manager and the
    /// rendering context call, as the Windows DLLs name them.
    /// </summary>
    internal static unsafe class OpenGL
    {
        //---- H a n d l e s ------------------------
        public struct HFONT__ { }
        /// <summary>
        /// Like HFONT__, an empty struct used only as a pointer target for the handle.
        /// </summary>
        public struct HGLRC__ { }

        //---- K o n s t a n t e n ------------------
        public static class ConstGL
        {
            /// <summary>
            /// What glGetError returns when no error is recorded.
            /// </summary>
            public const uint GL_NO_ERROR = 0;
            public const uint GL_VENDOR = 0x1F00;
            public const uint GL_RENDERER = 0x1F01;
            public const uint GL_VERSION = 0x1F02;
            public const uint GL_EXTENSIONS = 0x1F03;
        }

        public static class ConstWinGDI
        {
            /// <summary>
            /// Values for the iOutPrecision and iQuality arguments of CreateFontW.
            /// </summary>
            public const int OUT_TT_PRECIS = 4;
            public const int ANTIALIASED_QUALITY = 4;
        }

        /// <summary>
        /// Debug output values: sources, then message types, then severities, as a
        /// DebugOutputDelegate receives them. A delegate handed to native code must stay referenced
        /// while it is registered, or the garbage collector may collect it.
        /// </summary>
        public const uint GL_DEBUG_SOURCE_API_ARB = 0x8246;
        public const uint GL_DEBUG_SOURCE_WINDOW_SYSTEM_ARB = 0x8247;
        public const uint GL_DEBUG_SOURCE_SHADER_COMPILER_ARB = 0x8248;
        public const uint GL_DEBUG_SOURCE_THIRD_PARTY_ARB = 0x8249;
        public const uint GL_DEBUG_SOURCE_APPLICATION_ARB = 0x824A;
        public const uint GL_DEBUG_SOURCE_OTHER_ARB = 0x824B;
        public const uint GL_DEBUG_TYPE_ERROR_ARB = 0x824C;
        public const uint GL_DEBUG_TYPE_DEPRECATED_BEHAVIOR_ARB = 0x824D;
        public const uint GL_DEBUG_TYPE_UNDEFINED_BEHAVIOR_ARB = 0x824E;
        public const uint GL_DEBUG_TYPE_PORTABILITY_ARB = 0x824F;
        public const uint GL_DEBUG_TYPE_PERFORMANCE_ARB = 0x8250;
        public const uint GL_DEBUG_TYPE_OTHER_ARB = 0x8251;
        public const uint GL_DEBUG_SEVERITY_HIGH_ARB = 0x9146;
        public const uint GL_DEBUG_SEVERITY_MEDIUM_ARB = 0x9147;
        public const uint GL_DEBUG_SEVERITY_LOW_ARB = 0x9148;

        /// <summary>
        /// GLDEBUGPROCARB / GLDEBUGPROC of ARB_debug_output and KHR_debug.
        /// </summary>
        public delegate void DebugOutputDelegate(uint source, uint type, uint id, uint severity,
                                                 int length, sbyte* message, void* userParam);

        //---- o p e n g l 3 2 -----------------------
        [DllImport("opengl32.dll")] public static extern byte* glGetString(uint name);
        /// <summary>
        /// Returns and clears one error flag at a time, so draining all errors takes repeated calls
        /// until GL_NO_ERROR.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern uint glGetError();
        /// <summary>
        /// Returns the first of range consecutive list names, or 0 on failure; FontInfo keeps that
        /// first name for its 96 lists.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern uint glGenLists(int range);
        [DllImport("opengl32.dll")] public static extern void glDeleteLists(uint list, int range);
        /// <summary>
        /// The returned string belongs to GLU and is not to be freed.
        /// </summary>
        [DllImport("glu32.dll")] public static extern byte* gluErrorString(uint errCode);

        [DllImport("opengl32.dll")] public static extern HGLRC__* wglCreateContext(DeviceContextHandle* hdc);
        [DllImport("opengl32.dll")] public static extern int wglDeleteContext(HGLRC__* hglrc);
        [DllImport("opengl32.dll")] public static extern int wglMakeCurrent(DeviceContextHandle* hdc, HGLRC__* hglrc);
        /// <summary>
        /// Null when no context is current on the calling thread.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern HGLRC__* wglGetCurrentContext();
        /// <summary>
        /// Lets hglrc2 use the display lists and textures of hglrc1.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern int wglShareLists(HGLRC__* hglrc1, HGLRC__* hglrc2);
        /// <summary>
        /// The name is marshalled as ANSI without best-fit mapping. The returned address is valid
        /// only for the context current at the time, and may be zero for an unknown name.
        /// </summary>
        [DllImport("opengl32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr wglGetProcAddress(string name);
        /// <summary>
        /// Builds count bitmap lists from listBase for characters first to first + count - 1 of the
        /// font selected into hdc; first 32 and count 96 give FontInfo's layout.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern int wglUseFontBitmapsW(DeviceContextHandle* hdc, uint first, uint count, uint listBase);

        //---- g d i 3 2 -----------------------------
        [DllImport("gdi32.dll")]
        public static extern HFONT__* CreateFontW(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight,
                                                 uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet,
                                                 uint iOutPrecision, uint iClipPrecision, uint iQuality,
                                                 uint iPitchAndFamily, char* pszFaceName);
        /// <summary>
        /// Returns the object it replaced, which GetTextSize selects back afterwards.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern void* SelectObject(DeviceContextHandle* hdc, void* h);
        [DllImport("gdi32.dll")] public static extern int DeleteObject(void* ho);
        /// <summary>
        /// c counts UTF-16 characters, not bytes, and the extent comes back in the context's
        /// logical units.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int GetTextExtentPoint32W(DeviceContextHandle* hdc, char* lpString, int c, Size* psizl);
    }
}
