/*
 * Builds a window with one canvas whose native window hands its drawing to a custom rendering
 * service. The service fills the shared vertex buffer and compiles a pass-through shader once in
 * Init. After that, the window's two overlay hooks call it every frame: first to draw the
 * triangle, then to draw the text. GL work starts only from the form's Shown handler, and the
 * canvas is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenGL;
using OpenGLCanvasBase;

namespace Example
{
    /// <summary>
    /// A form with one canvas: a triangle drawn through a shader from the rendering service's
    /// vertex buffer, and one line of text. Ctrl+M flips multisampling, Ctrl+C copies the image.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var form = new Form { Text = "OpenGLCanvasBase example", ClientSize = new Size(480, 360) };
            var canvas = new ExampleCanvas { Dock = DockStyle.Fill, BackgroundColor = Color.FromArgb(30, 60, 90) };
            form.Controls.Add(canvas);
            // Fires for any property change and prints the current multisampling state, whichever
            // property actually changed.
            canvas.PropertyChanged += (s, e) => Console.WriteLine("Multisampling " + (canvas.MultisamplingEnabled ? "on" : "off"));
            canvas.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.C) Console.WriteLine("Image copied to the clipboard"); };
            // InitGL is called only once the form is on screen, and the canvas takes focus so that
            // key presses such as the Ctrl+C handled above reach it.
            form.Shown += (s, e) => { canvas.InitGL(false); canvas.Focus(); canvas.RefreshWindow(); };
            form.FormClosed += (s, e) => canvas.Dispose();
            Application.Run(form);
        }
    }

    class ExampleCanvas : GLCanvasBase
    {
        protected override GLNativeWindowBase CreateNativeWindow() { return new ExampleWindow(this); }
    }

    class ExampleWindow : GLNativeWindowBase
    {
        public ExampleWindow(Control parent) : base(parent) { }

        /// <summary>
        /// The cast relies on CreateRenderingService returning an ExampleService.
        /// </summary>
        ExampleService Service { get { return (ExampleService)m_renderingService; } }

        protected override GLRenderingServiceBase CreateRenderingService() { return new ExampleService(HDeviceContext, m_glrc); }
        protected override void RenderSceneOverlays() { Service.DrawTriangle(); }
        /// <summary>
        /// Width and Height are the window's size in pixels, which DrawText needs to turn pixel
        /// measures into normalized coordinates.
        /// </summary>
        protected override void RenderScreenOverlays() { Service.DrawText(Width, Height); }
    }

    class ExampleService : GLRenderingServiceBase
    {
        [DllImport("opengl32.dll")] static extern void glColor3f(float red, float green, float blue);
        [DllImport("opengl32.dll")] static extern void glRasterPos2f(float x, float y);
        [DllImport("opengl32.dll")] static extern void glListBase(uint listBase);
        [DllImport("opengl32.dll")] static extern void glCallLists(int n, uint type, byte[] lists);

        const string Text = "Hello from OpenGLCanvasBase";
        ManagedShader m_shader;
        Font m_font;

        public ExampleService(IntPtr hdc, ManagedRenderingContext glrc) : base(hdc, glrc) { }

        protected override void Init()
        {
            base.Init();
            // Positions (x, y) of the three corners, then their colours (r, g, b).
            float[] data = { -0.6f, -0.5f, 0.6f, -0.5f, 0.0f, 0.6f, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            // Fifteen floats: three 2D positions from float 0 and three RGB colours from float 6.
            // Corner k has position floats 2k and 2k+1 and colour floats 6+3k to 8+3k, so corner 2
            // is (0, 0.6) in blue.
            VBO.Reallocate(data.Length);
            VBO.Update(0, data);
            VBO.SetVertexArray(0, 2);
            VBO.SetColorArray(6, 3);

            m_shader = new ManagedShader();
            // The vertex stage copies gl_Vertex straight to gl_Position, so the positions above
            // are clip coordinates, with z 0 and w 1 filled in for two-component vertices. The
            // interpolated vertex colour becomes the fragment colour.
            m_shader.RecompileShader(
                "#version 120\nvoid main() { gl_FrontColor = gl_Color; gl_Position = gl_Vertex; }",
                "#version 120\nvoid main() { gl_FragColor = gl_Color; }");
            m_font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold);
        }

        public void DrawTriangle()
        {
            m_shader.Activate();
            VBO.Render(GLPrimitiveType.Triangles);
            m_shader.Deactivate();
        }

        public void DrawText(int width, int height)
        {
            FontInfo font = GLResourceManager.Instance.GetFont(HDeviceContext, m_font);
            SizeF size = GetTextSize(m_font, Text);
            // The raster position is given in normalized device coordinates: centred, near the top.
            glColor3f(1, 1, 1);
            // With a 480 by 360 window and a text 250 by 22 pixels, x is 230/480 - 1, about -0.52,
            // which is half of the text's 1.04 NDC width left of centre. y is 1 - 64/360, about
            // 0.82, which is 32 pixels below the top edge.
            glRasterPos2f((width - size.Width) / width - 1, 1 - 2 * (size.Height + 10) / height);
            // The font's lists start at character 32, so shifting the base down by 32 lets each
            // byte of the text pick its own list: 'H' (72) calls list GLFontDLs + 40.
            glListBase(font.GLFontDLs - 32);
            // Text is plain ASCII, so one byte per character matches both Text.Length and the 32
            // to 127 range of the lists.
            glCallLists(Text.Length, 0x1401 /* GL_UNSIGNED_BYTE */, System.Text.Encoding.ASCII.GetBytes(Text));
        }

        protected override void Destroy()
        {
            // The shader and font are released before base.Destroy, the reverse of Init, which set
            // them up after base.Init.
            m_shader.Dispose();
            m_font.Dispose();
            base.Destroy();
        }
    }
}
