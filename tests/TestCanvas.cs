/*
 * Wraps the library's canvas, native window and rendering service in the smallest subclasses that
 * tests can drive. TestCanvas places itself on a shown form and initializes GL in its constructor,
 * then exposes the native window, rendering context and service through casts of the base class's
 * fields. The window's overlay hooks call delegates stored on the canvas, so tests choose what
 * each frame draws, while Frame renders and reads back and Run executes work on the context
 * thread. The GL class binds the GL functions that tests call directly to query state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenGLCanvasBase;

namespace OpenGLCanvasBase.Tests
{
    /// <summary>
    /// A canvas, native window and rendering service derived as a program using the library
    /// derives them, on a shown form.
    /// </summary>
    public sealed class TestCanvas : GLCanvasBase
    {
        /// <summary>
        /// Called from the render hooks on the context thread each frame; null draws nothing extra.
        /// </summary>
        public Action SceneOverlay, ScreenOverlay;
        /// <summary>
        /// When set, replaces the capture area the base class would report.
        /// </summary>
        public Rectangle? Aoi;
        readonly Form m_form;

        public TestCanvas(bool createDebugContext = false, int width = 64, int height = 48)
        {
            // The client area is 20 pixels larger each way, so the canvas fits inside at its own
            // size.
            m_form = new Form { ClientSize = new Size(width + 20, height + 20) };
            Size = new Size(width, height);
            m_form.Controls.Add(this);
            m_form.Show();
            // The form is shown and its events pumped so that the window exists before InitGL
            // runs.
            Application.DoEvents();
            InitGL(createDebugContext);
        }

        /// <summary>
        /// The cast holds because CreateNativeWindow below always returns a TestWindow.
        /// </summary>
        public TestWindow Window { get { return (TestWindow)m_nativeWindow; } }
        public ManagedRenderingContext GLRC { get { return Window.GLRC; } }
        public TestService Service { get { return Window.Service; } }

        /// <summary>Renders one frame and reads it back.</summary>
        public Bitmap Frame(bool includeAlphaInRGB = false)
        {
            // Renders first, so the read-back reflects the current delegates and properties rather
            // than an older frame.
            RefreshWindow();
            return GetDisplayedImage(includeAlphaInRGB);
        }

        /// <summary>
        /// Blocks until the action has run on the context thread and passes on any exception it
        /// throws.
        /// </summary>
        public void Run(Action action) { GLRC.RunBlocking(action); }

        /// <summary>
        /// Calls the key handler directly, with no focused window or real input.
        /// </summary>
        public void PressKeys(Keys keys) { OnKeyDown(new KeyEventArgs(keys)); }

        public override Rectangle GetCapturedAoi() { return Aoi ?? base.GetCapturedAoi(); }

        protected override GLNativeWindowBase CreateNativeWindow() { return new TestWindow(this); }

        /// <summary>
        /// The canvas's own resources are released first, then the form it sits on.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) m_form.Dispose();
        }
    }

    public sealed class TestWindow : GLNativeWindowBase
    {
        readonly TestCanvas m_canvas;

        public TestWindow(TestCanvas canvas) : base(canvas) { m_canvas = canvas; }

        public ManagedRenderingContext GLRC { get { return m_glrc; } }
        public TestService Service { get { return (TestService)m_renderingService; } }
        public IntPtr HDC { get { return HDeviceContext; } }

        /// <summary>
        /// Each window gets a TestService on its device context and rendering context, which
        /// Service casts back.
        /// </summary>
        protected override GLRenderingServiceBase CreateRenderingService() { return new TestService(HDeviceContext, m_glrc); }
        /// <summary>
        /// Invokes the canvas's delegate, so each test decides what the scene pass draws.
        /// </summary>
        protected override void RenderSceneOverlays() { m_canvas.SceneOverlay?.Invoke(); }
        protected override void RenderScreenOverlays() { m_canvas.ScreenOverlay?.Invoke(); }
    }

    public sealed class TestService : GLRenderingServiceBase
    {
        public TestService(IntPtr hdc, ManagedRenderingContext glrc) : base(hdc, glrc) { }
        /// <summary>
        /// Exposes the base service's vertex and element buffers to the tests.
        /// </summary>
        public ManagedGenericArrayBuffer Vertices { get { return VBO; } }
        public ManagedElementArrayBuffer Elements { get { return EBO; } }
    }

    /// <summary>GL queries the tests read results with (Mesa's libGL, called directly).</summary>
    public static unsafe class GL
    {
        /// <summary>
        /// Every call below needs a current GL context, so the tests make them inside Run.
        /// </summary>
        const string Lib = "libGL.so.1";
        [DllImport(Lib)] public static extern uint glGetError();
        [DllImport(Lib)] public static extern void glEnable(uint cap);
        [DllImport(Lib)] public static extern byte glIsBuffer(uint name);
        [DllImport(Lib)] public static extern byte glIsList(uint name);
        [DllImport(Lib)] public static extern byte glIsTexture(uint name);
        [DllImport(Lib)] public static extern byte glIsProgram(uint name);
        [DllImport(Lib)] public static extern byte glIsShader(uint name);
        [DllImport(Lib)] public static extern void glGenBuffers(int n, uint* names);
        [DllImport(Lib)] public static extern void glBindBuffer(uint target, uint name);
        [DllImport(Lib)] public static extern void glGetIntegerv(uint pname, int* data);
        [DllImport(Lib)] public static extern void glGetUniformfv(uint program, int location, float* parameters);
        /// <summary>
        /// Returns -1 for a name that is not an active uniform.
        /// </summary>
        [DllImport(Lib)] public static extern int glGetUniformLocation(uint program, string name);
        [DllImport(Lib)] public static extern void glBindTexture(uint target, uint texture);
        [DllImport(Lib)] public static extern void glGetTexImage(uint target, int level, uint format, uint type, void* pixels);
        [DllImport(Lib)] public static extern void glGetTexLevelParameteriv(uint target, int level, uint pname, int* parameters);
        [DllImport(Lib)] public static extern void glRasterPos2f(float x, float y);
        [DllImport(Lib)] public static extern void glListBase(uint listBase);
        [DllImport(Lib)] public static extern void glCallLists(int n, uint type, byte[] lists);
        [DllImport(Lib)] public static extern void glColor3f(float r, float g, float b);
    }
}
