/*
 * Declares the native side shared by the canvas parts: opaque handle types, the font and
 * texture-target types, the native callback structures, and the Win32 and GL entry points. Every
 * callback structure holds a NativeCallbackBase as its only field, so a pointer to any of them can
 * be cast to NativeCallbackBase* and run or freed through the same few helpers. A callback is torn
 * down by zeroing its function address, after which invoking it does nothing, and freed with
 * Marshal.FreeHGlobal. Release does both, in that order.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenGLCanvasBase
{
    //---- Opaque handles ---------------------------------------------
    /// <summary>HDC: only ever handled through a pointer.</summary>
    internal struct DeviceContextHandle { }

    /// <summary>HWND: only ever handled through a pointer.</summary>
    internal struct WindowHandle { }

    /// <summary>
    /// A font's 96 display lists (characters 32 to 127) and its GDI font handle.
    /// </summary>
    public struct FontInfo
    {
        /// <summary>
        /// First of 96 consecutive display lists: character c is list GLFontDLs + c - 32, so 'A'
        /// (65) is GLFontDLs + 33.
        /// </summary>
        public uint GLFontDLs;
        /// <summary>
        /// The GDI font handle; it is selected into a device context for measuring and freed with
        /// DeleteObject.
        /// </summary>
        public IntPtr FontID;
    }

    /// <summary>
    /// The GL texture targets.
    /// </summary>
    public enum TextureType : uint
    {
        /// <summary>
        /// Cast to uint and passed straight to GL as the texture target, as SetUniformSampler does.
        /// </summary>
        Texture1D = 0x0DE0,
        Texture2D = 0x0DE1
    }

    //---- Native callbacks -------------------------------------------
    /// <summary>
    /// Every native callback starts with the address of a native function that takes no
    /// arguments; zero once it is torn down.
    /// </summary>
    internal struct NativeCallbackBase { public IntPtr Function; }
    /// <summary>
    /// Each wrapper's only field is the base at offset 0, so the casts to NativeCallbackBase* in
    /// Invoke and Release reach the same Function field whatever the wrapper type.
    /// </summary>
    internal struct NativeCallbackStub { public NativeCallbackBase Base; }
    internal struct NativeActionStub { public NativeCallbackBase Base; }
    internal struct BufferCallbackFunctor { public NativeCallbackBase Base; }
    internal struct ElementCallbackFunctor { public NativeCallbackBase Base; }
    internal struct StateCallbackFunctor { public NativeCallbackBase Base; }
    internal struct PointerCallbackFunctor { public NativeCallbackBase Base; }
    internal struct SyncCallbackFunctor { public NativeCallbackBase Base; }
    internal struct ReleaserFunctor { public NativeCallbackBase Base; }

    internal unsafe partial class NativeActionHandle
    {
        /// <summary>
        /// Nulling m_func after freeing makes a second clean-up call a no-op, since Delete ignores
        /// null.
        /// </summary>
        private void NativeCleanUp() { NativeMethods.Delete(m_func); m_func = null; }
    }

    internal unsafe partial class BufferCallbackHandle
    {
        /// <summary>
        /// Zeroes the function address, frees the block and drops the pointer, so the handle cannot
        /// free it twice; the four handles below repeat this.
        /// </summary>
        void Release() { NativeMethods.Release((NativeCallbackBase*)m_func); m_func = null; }
    }

    internal unsafe partial class ElementCallbackHandle
    {
        void Release() { NativeMethods.Release((NativeCallbackBase*)m_func); m_func = null; }
    }

    internal unsafe partial class StateCallbackHandle
    {
        void Release() { NativeMethods.Release((NativeCallbackBase*)m_func); m_func = null; }
    }

    internal unsafe partial class PointerCallbackHandle
    {
        void Release() { NativeMethods.Release((NativeCallbackBase*)m_func); m_func = null; }
    }

    internal unsafe partial class SyncCallbackHandle
    {
        void Release() { NativeMethods.Release((NativeCallbackBase*)m_func); m_func = null; }
    }

    //---- Declarations -----------------------------------------------
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void NativeFunction();

    /// <summary>
    /// Win32 and GL declarations of the canvas, its native window, the rendering service, the
    /// buffers, the textures and the shader, and the native callback helpers.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Flags for dwFlags, combined with |: PFD_DOUBLEBUFFER | PFD_DRAW_TO_WINDOW |
        /// PFD_SUPPORT_OPENGL is 0x25.
        /// </summary>
        public const uint PFD_DOUBLEBUFFER = 0x00000001;
        public const uint PFD_DRAW_TO_WINDOW = 0x00000004;
        public const uint PFD_SUPPORT_OPENGL = 0x00000020;
        public const uint PFD_SWAP_COPY = 0x00000400;

        /// <summary>
        /// Sequential layout in the Win32 field order: 2 + 2 + 4 bytes, then 20 single bytes, then
        /// three uints at offset 28, for 40 bytes with no padding. nSize holds that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PIXELFORMATDESCRIPTOR
        {
            public ushort nSize, nVersion;
            public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
            public byte cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
            public byte cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }

        [DllImport("user32.dll")] public static extern DeviceContextHandle* GetDC(WindowHandle* hWnd);
        [DllImport("user32.dll")] public static extern int IsWindow(WindowHandle* hWnd);
        /// <summary>
        /// SetWindowPos and DestroyWindow return non-zero on success; ShowWindow instead returns
        /// whether the window was visible before.
        /// </summary>
        [DllImport("user32.dll")] public static extern int SetWindowPos(WindowHandle* hWnd, WindowHandle* hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] public static extern int ShowWindow(WindowHandle* hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern int DestroyWindow(WindowHandle* hWnd);

        /// <summary>
        /// ChoosePixelFormat returns a 1-based format index, or 0 on failure, which SetPixelFormat
        /// then takes together with the same descriptor.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(DeviceContextHandle* hdc, PIXELFORMATDESCRIPTOR* ppfd);
        [DllImport("gdi32.dll")] public static extern int SetPixelFormat(DeviceContextHandle* hdc, int format, PIXELFORMATDESCRIPTOR* ppfd);
        [DllImport("gdi32.dll")] public static extern int SwapBuffers(DeviceContextHandle* hdc);

        [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int width, int height);
        [DllImport("opengl32.dll")] public static extern void glClearColor(float red, float green, float blue, float alpha);
        [DllImport("opengl32.dll")] public static extern void glClearStencil(int s);
        [DllImport("opengl32.dll")] public static extern void glClear(uint mask);
        [DllImport("opengl32.dll")] public static extern void glEnable(uint cap);
        [DllImport("opengl32.dll")] public static extern void glDisable(uint cap);
        [DllImport("opengl32.dll")] public static extern void glReadBuffer(uint mode);
        [DllImport("opengl32.dll")] public static extern void glPixelStorei(uint pname, int param);
        [DllImport("opengl32.dll")] public static extern void glReadPixels(int x, int y, int width, int height, uint format, uint type, void* pixels);
        [DllImport("opengl32.dll")] public static extern void glDepthFunc(uint func);
        [DllImport("opengl32.dll")] public static extern void glBlendFunc(uint sfactor, uint dfactor);
        [DllImport("opengl32.dll")] public static extern void glLineStipple(int factor, ushort pattern);
        [DllImport("opengl32.dll")] public static extern void glHint(uint target, uint mode);
        [DllImport("opengl32.dll")] public static extern void glTexEnvi(uint target, uint pname, int param);
        [DllImport("opengl32.dll")] public static extern void glDrawArrays(uint mode, int first, int count);
        /// <summary>
        /// With an element buffer bound, indices is a byte offset into it rather than an address.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glDrawElements(uint mode, int count, uint type, void* indices);
        [DllImport("opengl32.dll")] public static extern void glEnableClientState(uint array);
        [DllImport("opengl32.dll")] public static extern void glDisableClientState(uint array);
        [DllImport("opengl32.dll")] public static extern void glVertexPointer(int size, uint type, int stride, void* pointer);
        [DllImport("opengl32.dll")] public static extern void glColorPointer(int size, uint type, int stride, void* pointer);
        [DllImport("opengl32.dll")] public static extern void glTexCoordPointer(int size, uint type, int stride, void* pointer);
        [DllImport("opengl32.dll")] public static extern void glGenTextures(int n, uint* textures);
        [DllImport("opengl32.dll")] public static extern void glDeleteTextures(int n, uint* textures);
        [DllImport("opengl32.dll")] public static extern void glBindTexture(uint target, uint texture);
        [DllImport("opengl32.dll")] public static extern void glTexParameteri(uint target, uint pname, int param);
        [DllImport("opengl32.dll")] public static extern void glTexImage1D(uint target, int level, int internalformat, int width, int border, uint format, uint type, void* pixels);
        [DllImport("opengl32.dll")] public static extern void glTexImage2D(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, void* pixels);
        [DllImport("opengl32.dll")] public static extern void glTexSubImage1D(uint target, int level, int xoffset, int width, uint format, uint type, void* pixels);
        [DllImport("opengl32.dll")] public static extern void glTexSubImage2D(uint target, int level, int xoffset, int yoffset, int width, int height, uint format, uint type, void* pixels);

        /// <summary>
        /// Detaches and deletes the non-zero shaders and deletes the program.
        /// </summary>
        public static void DestroyShader(uint vertexShader, uint fragmentShader, uint geometryShader, uint shaderProgram)
        {
            // Zero names are skipped, so the same call frees a program with or without a geometry
            // stage.
            foreach (uint shader in new[] { vertexShader, fragmentShader, geometryShader })
            {
                if (shader == 0)
                    continue;
                // Detaching before deleting lets each shader go at once instead of waiting for the
                // program to go; the program is deleted last.
                if (shaderProgram != 0)
                    GLExtensions.glDetachShader(shaderProgram, shader);
                GLExtensions.glDeleteShader(shader);
            }
            if (shaderProgram != 0)
                GLExtensions.glDeleteProgram(shaderProgram);
        }

        /// <summary>
        /// Calls the native function whose address the callback value is.
        /// </summary>
        public static void InvokeCallback(long function)
        {
            // A zero address means a torn-down callback, which is skipped. Otherwise a delegate is
            // made for the address and called at once with the Cdecl convention of NativeFunction.
            if (function != 0)
                Marshal.GetDelegateForFunctionPointer<NativeFunction>(new IntPtr(function))();
        }

        public static void InvokeAction(NativeActionStub* stub)
        {
            // A null stub does nothing, and neither does one whose function address is zero.
            if (stub != null)
                InvokeCallback((long)stub->Base.Function);
        }

        /// <summary>
        /// Frees a native stub allocated with Marshal.AllocHGlobal.
        /// </summary>
        public static void Delete(void* stub)
        {
            // Only blocks from Marshal.AllocHGlobal may be passed here; null is ignored.
            if (stub != null)
                Marshal.FreeHGlobal((IntPtr)stub);
        }

        //---- Native callbacks -------------------
        static void Invoke(NativeCallbackBase* callback)
        {
            // Shared by the typed invokers below: a null pointer or a zero address both do
            // nothing.
            if (callback != null)
                InvokeCallback((long)callback->Function);
        }

        public static void InvokeBufferCallback(BufferCallbackFunctor* f) { Invoke((NativeCallbackBase*)f); }
        public static void InvokeElementCallback(ElementCallbackFunctor* f) { Invoke((NativeCallbackBase*)f); }
        public static void InvokeStateCallback(StateCallbackFunctor* f) { Invoke((NativeCallbackBase*)f); }
        public static void InvokePointerCallback(PointerCallbackFunctor* f) { Invoke((NativeCallbackBase*)f); }
        public static void InvokeSyncCallback(SyncCallbackFunctor* f) { Invoke((NativeCallbackBase*)f); }
        public static void InvokeReleaser(ReleaserFunctor* f) { Invoke((NativeCallbackBase*)f); }

        /// <summary>
        /// Tears the callback down: it no longer calls anything.
        /// </summary>
        public static void DestroyNativeCallback(NativeCallbackBase* callback)
        {
            // No null check here; Release checks before calling it.
            callback->Function = IntPtr.Zero;
        }

        /// <summary>
        /// Tears a callback down, then frees it.
        /// </summary>
        public static void Release(NativeCallbackBase* callback)
        {
            if (callback != null)
            {
                // The address is zeroed while the memory is still owned, then the block is freed.
                DestroyNativeCallback(callback);
                Delete(callback);
            }
        }
    }
}
