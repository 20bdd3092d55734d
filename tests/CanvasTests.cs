/*
 * Drives TestCanvas on a shown form to check the canvas end to end: clearing and overlay order,
 * keyboard toggles, resizing from the control and from the X server, running work on the context
 * thread, context sharing and disposal events, and GL error reporting. Each test renders or reads
 * back through Frame or GetDisplayedImage and samples pixels with AssertFilled. The X11 test talks
 * to the display server through Xlib as an outside client would, while GL work always goes through
 * Run so it executes on the context's own thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OpenGLCanvasBase.Tests
{
    public class CanvasTests
    {
        /// <summary>
        /// Samples two opposite corners and one interior point, which catches a frame that is only
        /// partly cleared or has the wrong size.
        /// </summary>
        static void AssertFilled(Bitmap frame, Color color)
        {
            foreach (Point p in new[] { new Point(0, 0), new Point(frame.Width - 1, frame.Height - 1), new Point(frame.Width / 2, frame.Height / 3) })
                Assert.Equal(color.ToArgb(), frame.GetPixel(p.X, p.Y).ToArgb());
        }

        [Fact]
        public void CanvasRendersBackgroundAndOverlaysInOrder()
        {
            using (var canvas = new TestCanvas(width: 80, height: 40))
            {
                var order = new List<string>();
                canvas.SceneOverlay = () => order.Add("scene");
                canvas.ScreenOverlay = () => order.Add("screen");
                canvas.BackgroundColor = Color.FromArgb(255, 10, 200, 30);
                // Setting the properties above may already render, so the list is cleared to
                // record only the frame that Frame() draws below.
                order.Clear();
                using (Bitmap frame = canvas.Frame())
                {
                    Assert.Equal(new Size(80, 40), frame.Size);
                    AssertFilled(frame, Color.FromArgb(255, 10, 200, 30));
                }
                // Within one frame, scene overlays run before screen overlays.
                Assert.Equal(new[] { "scene", "screen" }, order);

                canvas.BackgroundColor = Color.FromArgb(128, 200, 100, 50);
                // Without includeAlphaInRGB, alpha 128 comes back as it is, alongside the
                // unchanged colour channels.
                using (Bitmap frame = canvas.Frame(false))
                    AssertFilled(frame, Color.FromArgb(128, 200, 100, 50));
                // With it, the colour is scaled by alpha and alpha turns opaque: 200 × 128 / 255 ≈
                // 100, 100 becomes 50 and 50 becomes 25.
                using (Bitmap frame = canvas.Frame(true))
                    AssertFilled(frame, Color.FromArgb(255, 100, 50, 25));

                // An empty capture area yields no image rather than an empty bitmap.
                canvas.Aoi = Rectangle.Empty;
                Assert.Null(canvas.GetDisplayedImage(false));
            }
        }

        [Fact]
        public void KeysInitAndResize()
        {
            using (var canvas = new TestCanvas())
            {
                int frames = 0, changes = 0;
                canvas.SceneOverlay = () => frames++;
                canvas.PropertyChanged += (s, e) => changes++;
                bool before = canvas.MultisamplingEnabled;
                // Ctrl+M toggles multisampling, raising exactly one PropertyChanged and rendering
                // exactly one frame.
                canvas.PressKeys(Keys.Control | Keys.M);
                Assert.Equal(!before, canvas.MultisamplingEnabled);
                Assert.Equal(1, changes);
                Assert.Equal(1, frames);

                // The constructor already called InitGL, so a second call is refused.
                Assert.Throws<InvalidOperationException>(() => canvas.InitGL(false));

                canvas.BackgroundColor = Color.Navy;
                // Resizing the control is enough; the next frame reads back at the new size.
                canvas.Size = new Size(100, 70);
                using (Bitmap frame = canvas.Frame())
                {
                    Assert.Equal(new Size(100, 70), frame.Size);
                    AssertFilled(frame, Color.Navy);
                }
            }
        }

        /// <summary>
        /// Xlib entry points used to resize the window from a separate client connection.
        /// </summary>
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] static extern int XResizeWindow(IntPtr display, IntPtr window, uint width, uint height);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        [Fact]
        public void FormResizedFromOutsideRendersAFrameAtTheNewSize()
        {
            using (var canvas = new TestCanvas { Dock = DockStyle.Fill, BackgroundColor = Color.Olive })
            {
                // Processes pending form events first, so the frames counted below come only from
                // the resize.
                Application.DoEvents();
                int frames = 0;
                canvas.SceneOverlay = () => frames++;
                // As a window manager does: from another X connection, closed (and so flushed) at
                // once, on the form's top-level window, the X parent of its client window.
                IntPtr display = XOpenDisplay(null), root, form, children;
                // The returned parent is the form's top-level window; count is not used.
                XQueryTree(display, canvas.Parent.Handle, out root, out form, out children, out uint count);
                // XQueryTree allocates the child list, and the caller must free it with XFree.
                XFree(children);
                XResizeWindow(display, form, 150, 90);
                XCloseDisplay(display);
                // Pumps WinForms events for 300 ms so the configure event from the X server
                // reaches the canvas and triggers a render.
                for (var wait = Stopwatch.StartNew(); wait.ElapsedMilliseconds < 300; )
                    Application.DoEvents();
                Assert.NotEqual(0, frames);
                // Reads the frame already displayed without rendering another, so its size shows
                // that the resize itself rendered at 150 by 90.
                using (Bitmap frame = canvas.GetDisplayedImage(false))
                {
                    Assert.Equal(new Size(150, 90), frame.Size);
                    AssertFilled(frame, Color.Olive);
                }
            }
        }

        [Fact]
        public void RunBlockingRunsOnTheContextThreadAndPassesExceptionsOn()
        {
            using (var canvas = new TestCanvas())
            {
                int threadId = 0;
                // The sleep shows that Run blocks until the action finishes, since threadId is
                // only set at its end.
                canvas.Run(() => { Thread.Sleep(20); threadId = Thread.CurrentThread.ManagedThreadId; });
                Assert.NotEqual(0, threadId);
                // Actions run on a thread other than the caller's.
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threadId);

                // An exception thrown by the action reaches the caller with its type and message.
                var e = Assert.Throws<ArgumentException>(() => canvas.Run(() => { throw new ArgumentException("in action"); }));
                Assert.Equal("in action", e.Message);
                // The context thread still runs actions after one has failed.
                canvas.Run(() => threadId = -1);
                Assert.Equal(-1, threadId);

                // A service left to the finalizer does not hold finalization up while an action runs.
                WeakReference service = DropService(canvas);
                bool finalized = false;
                // While the context thread is busy with this action, a second thread collects and
                // waits for finalizers; Join returns false if that takes over 5 seconds, as it
                // would if the service's finalizer waited on the busy context thread.
                canvas.Run(() =>
                {
                    var collector = new Thread(() => { GC.Collect(); GC.WaitForPendingFinalizers(); });
                    collector.Start();
                    finalized = collector.Join(5000);
                });
                Assert.True(finalized);
                // The collection reclaimed the dropped service.
                Assert.False(service.IsAlive);
            }
        }

        static WeakReference DropService(TestCanvas canvas)
        {
            // Made on a thread that then ends, so no stack keeps the service.
            WeakReference service = null;
            // The service is created on the canvas's existing device context and rendering
            // context, and only a weak reference leaves the thread.
            var maker = new Thread(() => service = new WeakReference(new TestService(canvas.Window.HDC, canvas.GLRC)));
            maker.Start();
            maker.Join();
            return service;
        }

        [Fact]
        public unsafe void SecondContextSharesListsAndLastDisposeIsAnnounced()
        {
            int announced = 0;
            EventHandler handler = (s, e) => announced++;
            ManagedRenderingContext.DestroyingLastActiveRC += handler;
            try
            {
                var first = new TestCanvas();
                var second = new TestCanvas();
                uint buffer = 0;
                // The bind is what creates the buffer object, since glIsBuffer reports false for a
                // name that was only generated; the second canvas then sees it through the shared
                // lists.
                first.Run(() => { uint b; GL.glGenBuffers(1, &b); GL.glBindBuffer(0x8892, b); GL.glBindBuffer(0x8892, 0); buffer = b; });
                bool shared = false;
                second.Run(() => shared = GL.glIsBuffer(buffer) != 0);
                Assert.True(shared);

                // Disposing one of two contexts raises nothing; the event fires only when the last
                // one goes.
                first.Dispose();
                Assert.Equal(0, announced);
                second.Dispose();
                Assert.Equal(1, announced);
            }
            finally
            {
                // The event is static, so the handler is removed even when an assertion fails, to
                // keep later tests from counting into it.
                ManagedRenderingContext.DestroyingLastActiveRC -= handler;
            }
        }

        /// <summary>
        /// Collects WriteLine messages only; Write is ignored, so the test matches whole lines.
        /// </summary>
        sealed class Listener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            /// <summary>
            /// Locked because trace lines from the debug context can be written from the context
            /// thread.
            /// </summary>
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
        }

        [Fact]
        public void DebugContextTracesGLErrors()
        {
            var listener = new Listener();
            Trace.Listeners.Add(listener);
            try
            {
                // Made while another canvas lives, so that its context shares that one's lists.
                using (new TestCanvas())
                using (var canvas = new TestCanvas(createDebugContext: true))
                    canvas.Run(() => GL.glEnable(0xFFFF));
                // Matches the formatted prefix of the traced debug message: source API and type
                // Error.
                Assert.Contains(listener.Lines, l => l.StartsWith("[Source = API, Type = Error, "));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void ExceptionCarriesGLErrorAndVersion()
        {
            using (var canvas = new TestCanvas())
            {
                OpenGLCanvasException e = null;
                canvas.Run(() =>
                {
                    // Leaves an invalid-enumerant error pending for Throw to pick up.
                    GL.glEnable(0xFFFF);
                    e = Assert.Throws<OpenGLCanvasException>(() => OpenGLCanvasException.Throw("failed"));
                });
                // Throw appends the pending GL error's text to the message after a colon.
                Assert.Equal("failed: invalid enumerant", e.Message);
                // VersionInfo holds the context's version string, expected to start with 4.
                Assert.StartsWith("4.", e.VersionInfo);
            }
        }
    }
}
