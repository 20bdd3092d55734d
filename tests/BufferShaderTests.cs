/*
 * Draws a red triangle through the library's vertex and element buffers and shader program, then
 * reads pixels back to check what was drawn, which uniforms were set and which GL objects were
 * deleted. Each test builds a TestCanvas whose vertex buffer already holds the triangle, installs
 * a scene overlay that draws with it, and renders and samples a frame through AssertPixels. GL
 * setup goes through canvas.Run, so it executes on the context's thread, and overlays run there
 * during rendering. Raw queries from the GL class then read the state back for comparison with
 * what the library set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpenGL;
using Xunit;

namespace OpenGLCanvasBase.Tests
{
    public unsafe class BufferShaderTests
    {
        // A triangle over the lower left half: 3 positions (x, y), then 3 red RGBA colours.
        static readonly float[] Triangle = { -1, -1, 1, -1, -1, 1, 1, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1 };
        /// <summary>
        /// Every shader source starts with this header; the compatibility profile is what lets the
        /// shaders use gl_Vertex, gl_FrontColor and gl_FragColor.
        /// </summary>
        const string V330 = "#version 330 compatibility\n";
        /// <summary>
        /// Passes positions straight through and takes each vertex's colour from attribute 1, so
        /// colours only arrive when an attribute array is bound at that location.
        /// </summary>
        const string Vs = V330 + "layout(location=1)in vec4 a;void main(){gl_Position=gl_Vertex;gl_FrontColor=a;}";
        /// <summary>
        /// Adds uniform c to the interpolated colour: with c = (0, 1, 0, 0) and red (1, 0, 0, 1)
        /// the result is (1, 1, 0, 1), which is why the tests expect Color.Yellow.
        /// </summary>
        const string Fs = V330 + "uniform vec4 c;void main(){gl_FragColor=c+gl_Color;}";
        // Mirrors the triangle to the lower right half.
        const string Gs = V330 + "layout(triangles)in;layout(triangle_strip,max_vertices=3)out;void main(){for(int i=0;i<3;i++)" +
            "{gl_Position=gl_in[i].gl_Position*vec4(-1,1,1,1);gl_FrontColor=gl_in[i].gl_FrontColor;EmitVertex();}}";
        /// <summary>
        /// Fails to compile because the identifier is never declared; tests look for that name in
        /// the compile log to see that the log was passed on.
        /// </summary>
        const string Bad = V330 + "void main(){gl_Position=undeclaredThing;}";

        /// <summary>
        /// Declared here because the GL class has no binding for it; used to learn the names of the
        /// shaders a built program has attached.
        /// </summary>
        [DllImport("libGL.so.1")] static extern void glGetAttachedShaders(uint program, int max, int* count, uint* shaders);

        /// <summary>
        /// Positions start at float 0 with two components per vertex and colours at float 6 with
        /// four, so 18 floats hold three vertices; the blue background shows wherever the triangle
        /// does not cover.
        /// </summary>
        static TestCanvas TriangleCanvas()
        {
            var canvas = new TestCanvas { BackgroundColor = Color.Blue };
            var v = canvas.Service.Vertices;
            canvas.Run(() => { v.Reallocate(18); v.Update(0, Triangle); v.SetVertexArray(0, 2); v.SetColorArray(6, 4); });
            return canvas;
        }

        /// <summary>Colours of a pixel in the lower left and one in the lower right half.</summary>
        static void AssertPixels(TestCanvas canvas, Color left, Color right)
        {
            using (Bitmap frame = canvas.Frame())
            {
                // On the default 64 by 48 canvas, pixel (4, 40) lies near x = -0.875, y = -0.69 in
                // normalized coordinates, so x + y < 0 puts it inside the triangle; pixel (60, 40)
                // near x = 0.89 gives x + y > 0, outside it but inside the mirrored one.
                Assert.Equal(left.ToArgb(), frame.GetPixel(4, 40).ToArgb());
                Assert.Equal(right.ToArgb(), frame.GetPixel(60, 40).ToArgb());
            }
        }

        [Fact]
        public void ArrayBuffersDrawByVertexAndByIndex()
        {
            using (var canvas = TriangleCanvas())
            {
                var v = canvas.Service.Vertices;
                var e = canvas.Service.Elements;
                // Draws the vertex buffer on its own, with no index buffer, so the left pixel is
                // red and the right one shows background.
                canvas.SceneOverlay = () => v.Render(GLPrimitiveType.Triangles);
                AssertPixels(canvas, Color.Red, Color.Blue);

                // Indices 0-2 are a degenerate triangle: only start 3 draws the triangle.
                canvas.Run(() => { e.Reallocate(6); e.Update(3, new uint[] { 0, 1, 2 }); e.Update(0, new uint[] { 0, 1, 0 }); });
                // Index drawing needs the vertex arrays bound around it; it draws 3 indices from
                // position 3, skipping the degenerate entries at 0-2, and writing offset 3 before
                // offset 0 shows that partial updates leave the other range intact.
                canvas.SceneOverlay = () => { v.Activate(); e.Render(GLPrimitiveType.Triangles, 3, 3); v.Deactivate(); };
                AssertPixels(canvas, Color.Red, Color.Blue);

                // Shrunk to zero, the buffer reports Empty, and the overlay that still renders it
                // draws nothing rather than failing, so both pixels show background.
                canvas.Run(() => e.Reallocate(0));
                Assert.True(e.Empty);
                AssertPixels(canvas, Color.Blue, Color.Blue);

                canvas.Run(() =>
                {
                    // Reallocated to three indices, rendering the element buffer is expected to
                    // throw the library's exception; Assert.Throws runs on the context thread
                    // here, where the call is made.
                    e.Reallocate(3);
                    Assert.Throws<OpenGLCanvasException>(() => e.Render(GLPrimitiveType.Triangles));
                    // Reallocating the vertex buffer again is expected to make rendering it throw
                    // DivideByZeroException instead of drawing.
                    v.Reallocate(18);
                    Assert.Throws<DivideByZeroException>(() => v.Render(GLPrimitiveType.Triangles));
                });
            }
        }

        [Fact]
        public void ShaderProgramDrawsWithUniformColourAndGeometryShader()
        {
            using (var canvas = TriangleCanvas())
            using (var shader = new ManagedShader())
            {
                var v = canvas.Service.Vertices;
                // The program is bound only around this draw, so the shader applies to the
                // triangle alone.
                canvas.SceneOverlay = () => { shader.Activate(); v.Render(GLPrimitiveType.Triangles); shader.Deactivate(); };
                // The red colours go to attribute 1 instead; the uniform adds green.
                canvas.Run(() => { v.SetColorArray(0, 0); v.SetVertexAttribArray(1, 6, 4); shader.RecompileShader(Vs, Fs); shader.SetUniformVector4f("c", 0, 1, 0, 0); });
                AssertPixels(canvas, Color.Yellow, Color.Blue);

                // The geometry shader negates x, so the triangle moves to the right half: the
                // right pixel turns yellow and the left shows background. The uniform is set again
                // because relinking resets it.
                canvas.Run(() => { Assert.True(shader.RecompileShader(Vs, Fs, Gs)); shader.SetUniformVector4f("c", 0, 1, 0, 0); });
                AssertPixels(canvas, Color.Blue, Color.Yellow);
            }
        }

        /// <summary>
        /// Reads a uniform's current value from the program by name; count must match the uniform's
        /// component count, because glGetUniformfv writes all of them into the array.
        /// </summary>
        static float[] Floats(uint program, string name, int count)
        {
            var values = new float[count];
            fixed (float* p = values)
                GL.glGetUniformfv(program, GL.glGetUniformLocation(program, name), p);
            return values;
        }

        /// <summary>
        /// Reads one integer of GL state; like every call in the GL class it needs the context
        /// current, so it is only called inside Run.
        /// </summary>
        static int Integer(uint pname)
        {
            int value;
            GL.glGetIntegerv(pname, &value);
            return value;
        }

        [Fact]
        public void EachUniformKindIsSet()
        {
            // Every uniform takes part in the output so the compiler keeps them all active; an
            // unused uniform would have no location to set or read.
            const string fs = V330 + "uniform bool b;uniform int i;uniform float f;uniform vec3 v;uniform vec4 w;" +
                "uniform mat3 m;uniform mat4 n;uniform sampler2D s;\nvoid main(){gl_FragColor=(b?w:vec4(i))*f+n*vec4(m*v,1)+texture2D(s,v.xy);}";
            using (var canvas = new TestCanvas())
            using (var shader = new ManagedShader())
                canvas.Run(() =>
                {
                    shader.RecompileShader(Vs, fs);
                    // p is the program name, used later to query the uniforms directly.
                    uint p = shader.Shader, texture;
                    NativeMethods.glGenTextures(1, &texture);
                    // Fills a 4 by 4 block with 0 to 15; the mat3 setter takes the first nine of
                    // these, as the read-back below expects.
                    float* matrix = stackalloc float[16];
                    for (int k = 0; k < 16; k++)
                        matrix[k] = k;

                    shader.SetUniformBool("b", true);
                    shader.SetUniformFloat("f", 0.5f);
                    shader.SetUniformVector3f("v", 1, 2, 3);
                    shader.SetUniformVector4f("w", 4, 5, 6, 7);
                    shader.SetUniformMatrix3fv("m", matrix);
                    shader.SetUniformMatrix4fv("n", matrix);
                    // Sampler s gets texture unit 2, and the texture is bound on that unit, as the
                    // last check confirms.
                    shader.SetUniformSampler2D("s", texture, 2);
                    Assert.Equal(0, Integer(0x8B8D)); // GL_CURRENT_PROGRAM: used for each call only
                    shader.Activate();
                    // Set while the program is active; the following check shows the setter leaves
                    // it active rather than unbinding it.
                    shader.SetUniformInt("i", 8);
                    Assert.Equal((int)p, Integer(0x8B8D));
                    shader.Deactivate();

                    // Integer uniforms read back as floats too.
                    Assert.Equal(new[] { 1, 8, 2, 0.5f, 1, 2, 3, 4, 5, 6, 7 }, new[] { "b", "i", "s", "f", "v", "w" }.SelectMany(
                        name => Floats(p, name, name == "v" ? 3 : name == "w" ? 4 : 1)));
                    // The matrices read back in the order they were stored, 0 to 8 for the mat3
                    // and 0 to 15 for the mat4, so the setters pass the data on without
                    // reordering.
                    Assert.Equal(Enumerable.Range(0, 9).Concat(Enumerable.Range(0, 16)).Select(k => (float)k), Floats(p, "m", 9).Concat(Floats(p, "n", 16)));
                    // Switches the active unit to the one given to SetUniformSampler2D, so the
                    // binding query looks at that unit.
                    GLExtensions.glActiveTexture(0x84C0 + 2);
                    Assert.Equal((int)texture, Integer(0x8069)); // GL_TEXTURE_BINDING_2D
                });
        }

        [Fact]
        public void FailedBuildsAndDeletionLeaveNoProgram()
        {
            using (var canvas = new TestCanvas())
            {
                // Created without using, so it can be disposed after Run, off the context thread,
                // and then checked from inside the context.
                var shader = new ManagedShader();
                // Captures trace output, where the three-argument RecompileShader writes its
                // compile log on failure.
                var listener = new TextWriterTraceListener(new StringWriter());
                Trace.Listeners.Add(listener);
                uint program = 0;
                var names = new uint[3];
                // Checks that neither the shader's program nor any shader attached at the last
                // build still exists as a GL object.
                Action assertDeleted = () =>
                {
                    Assert.Equal(0u, shader.Shader);
                    Assert.Equal(0, GL.glIsProgram(program));
                    Assert.All(names, name => Assert.Equal(0, GL.glIsShader(name)));
                };
                // Builds vertex, fragment and geometry shaders and records the program and its
                // three attached shader names for assertDeleted.
                Action build = () =>
                {
                    Assert.True(shader.RecompileShader(Vs, Fs, Gs));
                    program = shader.Shader;
                    fixed (uint* n = names)
                        glGetAttachedShaders(program, 3, null, n);
                };
                canvas.Run(() =>
                {
                    build();
                    // A failed rebuild returns false, and the program and shaders from the earlier
                    // successful build are gone too, not kept as a fallback.
                    Assert.False(shader.RecompileShader(Bad, Fs, null));
                    assertDeleted();
                    Assert.Contains("undeclaredThing", listener.Writer.ToString());
                    // A fragment shader without main compiles, but linking fails.
                    Assert.False(shader.RecompileShader(Vs, V330 + "void f(){}", null));
                    Assert.Equal(0u, shader.Shader);
                    // The two-argument overload throws instead of returning false and carries the
                    // compile log in its message.
                    var e = Assert.Throws<OpenGLCanvasException>(() => shader.RecompileShader(Bad, Fs));
                    Assert.Contains("undeclaredThing", e.Message);
                    Assert.Equal(0u, shader.Shader);

                    build();
                    // DeleteShader is checked the same way as a failed build; the fresh build
                    // after it shows the object can be reused and leaves a program for Dispose to
                    // remove.
                    shader.DeleteShader();
                    assertDeleted();
                    build();
                });
                Trace.Listeners.Remove(listener);
                // Disposed outside Run, on the test thread; the check that follows runs in the
                // context to confirm the program was still deleted.
                shader.Dispose();
                canvas.Run(assertDeleted);
            }
        }
    }
}
