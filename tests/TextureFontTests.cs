/*
 * Exercises GLResourceManager's texture, counted-reference and font services against a live GL
 * context from TestCanvas, with GL calls made inside canvas.Run. Small helpers bind a texture and
 * read back its level size or texels. Each test then compares what GL stored with what it
 * uploaded. The texture tests cover every upload overload, when an update keeps or replaces the GL
 * name, and when unclaimed textures stay findable or are freed. The font test checks display
 * lists, text sizes and rendered pixels, and that the lists are deleted when the last rendering
 * context goes.
 */
using System;
using System.Drawing;
using Xunit;

namespace OpenGLCanvasBase.Tests
{
    public class TextureFontTests
    {
        const uint LUMINANCE = 0x1909, RGB = 0x1907, RGBA = 0x1908, UBYTE = 0x1401;

        /// <summary>
        /// Binds t to its own target and reads one integer level parameter. The default pname gives
        /// the width, and AssertTexture passes another pname to read the height.
        /// </summary>
        static unsafe int Width(ManagedTexture t, int level = 0, uint pname = 0x1000)
        {
            int v;
            GL.glBindTexture((uint)t.Type, t.Identifier);
            GL.glGetTexLevelParameteriv((uint)t.Type, level, pname, &v);
            return v;
        }

        /// <summary>
        /// Reads one whole level into a new array of count elements. count must cover every
        /// component of every texel in the given format and type, because glGetTexImage writes the
        /// full level into the buffer.
        /// </summary>
        static unsafe T[] Texels<T>(ManagedTexture t, uint format, int count, uint type = UBYTE, int level = 0) where T : unmanaged
        {
            var data = new T[count];
            NativeMethods.glPixelStorei(0x0D05, 1);
            GL.glBindTexture((uint)t.Type, t.Identifier);
            // Pinning stops the garbage collector from moving data while GL writes through p.
            fixed (T* p = data)
                GL.glGetTexImage((uint)t.Type, level, format, type, p);
            return data;
        }

        /// <summary>
        /// Checks the target and the level 0 size, so each texture test states its expected shape
        /// in one call.
        /// </summary>
        static void AssertTexture(ManagedTexture t, TextureType type, int width, int height)
        {
            Assert.Equal(type, t.Type);
            Assert.Equal(width, Width(t));
            Assert.Equal(height, Width(t, 0, 0x1001));
        }

        [Fact]
        public unsafe void EachKindOfDataMakesItsTextureAndUpdatesIt()
        {
            using (var canvas = new TestCanvas())
                canvas.Run(() =>
                {
                    var rm = GLResourceManager.Instance;
                    // The 2x3 array becomes a texture 3 wide and 2 high, because the second index
                    // runs along a row: { 1.5, -2, 3 } is the first row. Values outside 0 to 1
                    // read back unchanged as floats.
                    var f = rm.CreateOrUpdateTexture(null, "f", new float[,] { { 1.5f, -2, 3 }, { 4, 5, 6.25f } }, 0, true, false);
                    int bound;
                    GL.glGetIntegerv(0x8069, &bound);
                    Assert.Equal(0, bound);
                    AssertTexture(f.Value, TextureType.Texture2D, 3, 2);
                    Assert.Equal(new[] { 1.5f, -2, 3, 4, 5, 6.25f }, Texels<float>(f.Value, LUMINANCE, 6, 0x1406));

                    // true reads back as 255 and false as 0.
                    var b = rm.CreateOrUpdateTexture(null, "b", new bool[,] { { true, false, false } }, 0, true, false);
                    AssertTexture(b.Value, TextureType.Texture2D, 3, 1);
                    Assert.Equal(new byte[] { 255, 0, 0 }, Texels<byte>(b.Value, LUMINANCE, 3));

                    // RGB rows of 9 bytes need unpack alignment 1.
                    byte[] rgb = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };
                    // 18 bytes at 3x2 give 3 components per texel.
                    var t = rm.CreateOrUpdateTexture(null, "rgb", rgb, 0, 3, 2, true, false, false, true, false);
                    uint name = t.Value.Identifier;
                    rgb[0] = 99;
                    rm.CreateOrUpdateTexture(t, "rgb", rgb, 0, 3, 2, true, false, false, false, false);
                    // The name is unchanged, so the second upload, including rgb[0] = 99, went
                    // into the existing storage.
                    Assert.Equal(name, t.Value.Identifier);
                    AssertTexture(t.Value, TextureType.Texture2D, 3, 2);
                    Assert.Equal(rgb, Texels<byte>(t.Value, RGB, 18));
                    // Immutable storage: a new shape takes a new name and frees the old one.
                    rm.CreateOrUpdateTexture(t, "rgb", new byte[24], 0, 4, 2, true, false, false, false, false);
                    Assert.Equal(0, GL.glIsTexture(name));
                    AssertTexture(t.Value, TextureType.Texture2D, 4, 2);
                    // Mutable storage keeps its name; a mipmap count adds a level.
                    var m = rm.CreateOrUpdateTexture(null, "m", new byte[4], 0, 2, 2, false, false, false, true, true);
                    name = m.Value.Identifier;
                    // Level 1 of this 4x4 texture is half as wide, so its width reads 2.
                    rm.CreateOrUpdateTexture(m, "m", new byte[16], 1, 4, 4, false, false, false, false, true);
                    Assert.Equal(name, m.Value.Identifier);
                    Assert.Equal(2, Width(m.Value, 1));

                    using (var bmp = new Bitmap(2, 2))
                    {
                        // i = 0 and 3 put red with alpha 200 at (0,0) and (1,1), and i = 1 and 2
                        // put opaque blue at (1,0) and (0,1). The expected texels follow in row
                        // order: red, blue, blue, red.
                        for (int i = 0; i < 4; i++)
                            bmp.SetPixel(i % 2, i / 2, i % 3 == 0 ? Color.FromArgb(200, 255, 0, 0) : Color.Blue);
                        var p = rm.CreateOrUpdateTexture(null, "bmp", bmp, 1, true, false, true, false);
                        AssertTexture(p.Value, TextureType.Texture2D, 2, 2);
                        Assert.Equal(new byte[] { 255, 0, 0, 200, 0, 0, 255, 255, 0, 0, 255, 255, 255, 0, 0, 200 }, Texels<byte>(p.Value, RGBA, 16));
                        // The generated level averages red and blue.
                        Assert.InRange(Texels<byte>(p.Value, RGBA, 4, UBYTE, 1)[0], 126, 129);
                        // Taken as a 1D texture, the bitmap keeps only its top row, red then blue,
                        // so the height reads 1.
                        var row = rm.CreateOrUpdateTexture(null, "row", bmp, 0, false, true, true, false);
                        AssertTexture(row.Value, TextureType.Texture1D, 2, 1);
                        Assert.Equal(new byte[] { 255, 0, 0, 200, 0, 0, 255, 255 }, Texels<byte>(row.Value, RGBA, 8));
                        p.Dispose();
                        row.Dispose();
                    }

                    // Six bytes over a width of 3 give two components per texel, which are read
                    // back in a matching two-channel format.
                    var l = rm.CreateOrUpdateTexture(null, "1d", new byte[] { 10, 20, 30, 40, 50, 60 }, 3, false, true, false, true, false);
                    AssertTexture(l.Value, TextureType.Texture1D, 3, 1);
                    Assert.Equal(new byte[] { 10, 20, 30, 40, 50, 60 }, Texels<byte>(l.Value, 0x190A, 6));

                    // Checked before disposal, so a GL error from any upload or readback above
                    // fails the test.
                    Assert.Equal(0u, GL.glGetError());
                    foreach (var r in new[] { f, b, t, m, l })
                        r.Dispose();
                });
        }

        [Fact]
        public void UnclaimedTexturesAreFoundKeptAndFreed()
        {
            var rm = GLResourceManager.Instance;
            Func<CountedRef<ManagedTexture>, string, bool, CountedRef<ManagedTexture>> update =
                (r, label, claim) => rm.CreateOrUpdateTexture(r, label, new byte[4], 0, 2, 2, false, false, false, claim, false);
            using (var canvas = new TestCanvas())
                canvas.Run(() =>
                {
                    // With the claim flag false, the texture can be found by its label. A claimed
                    // texture is never returned by FindTexture.
                    var stored = update(null, "stored", false);
                    var owned = update(null, "owned", true);
                    Assert.Same(stored.Value, rm.FindTexture("stored").Value);
                    Assert.Null(rm.FindTexture("owned"));
                    uint name = stored.Value.Identifier;
                    update(owned, "owned", false);
                    update(stored, "stored", false);
                    // Releasing the last reference does not delete the GL name at once. The next
                    // update call frees it, and after that the label is gone too.
                    stored.Dispose();
                    Assert.Equal(1, GL.glIsTexture(name));
                    update(owned, "owned", false);
                    Assert.Equal(0, GL.glIsTexture(name));
                    Assert.Null(rm.FindTexture("stored"));
                    owned.Dispose();

                    // A released, unclaimed texture stays findable while the canvas lives, and is
                    // gone once the canvas is disposed.
                    update(null, "kept", false).Dispose();
                    Assert.NotNull(rm.FindTexture("kept"));
                });
            Assert.Null(rm.FindTexture("kept"));
        }

        /// <summary>
        /// Counts Dispose calls, so the test can see exactly when and how often the shared value is
        /// released.
        /// </summary>
        sealed class Counted : IDisposable { public int Disposed; public void Dispose() { Disposed++; } }

        [Fact]
        public void CountedRefDisposesTheValueOnTheLastRelease()
        {
            var value = new Counted();
            var a = new CountedRef<Counted>(value);
            // Copy shares one value between references. Only the release that leaves none disposes
            // the value. A released reference can be neither disposed again nor copied.
            var b = a.Copy();
            Assert.False(b.IsLast);
            a.Dispose();
            Assert.True(b.IsLast);
            Assert.Equal(0, value.Disposed);
            Assert.Throws<InvalidOperationException>(() => a.Dispose());
            Assert.Throws<ArgumentException>(() => a.Copy());
            b.Dispose();
            Assert.Equal(1, value.Disposed);
        }

        [Fact]
        public void FontsGiveDisplayListsTextAndSizes()
        {
            var rm = GLResourceManager.Instance;
            var font = new Font(FontFamily.GenericSansSerif, 20);
            FontInfo fi = default(FontInfo);
            var canvas = new TestCanvas(width: 80, height: 40);
            IntPtr hdc = canvas.Window.HDC;
            // GetFont is expected to produce 96 consecutive display lists starting at GLFontDLs.
            Action<FontInfo> assertLists = info => { for (uint i = 0; i < 96; i++) Assert.Equal(1, GL.glIsList(info.GLFontDLs + i)); };
            canvas.Run(() =>
            {
                fi = rm.GetFont(hdc, font);
                assertLists(fi);
                // A Regular copy of the same font maps to an equal FontInfo, while Bold gets lists
                // of its own.
                Assert.Equal(fi, rm.GetFont(hdc, new Font(font, FontStyle.Regular)));
                Assert.NotEqual(fi.GLFontDLs, rm.GetFont(hdc, new Font(font, FontStyle.Bold)).GLFontDLs);
                // Both measurements use one font, so the strings share a line height, which should
                // fall between 20 and 40 for a 20-point font.
                SizeF small = rm.GetTextSize(hdc, font, "Hi"), large = canvas.Service.GetTextSize(font, "Hi there");
                Assert.True(large.Width > small.Width);
                Assert.Equal(small.Height, large.Height);
                Assert.InRange(small.Height, 20, 40);
            });

            // Raster position (-0.9, -0.5) is pixel 4 from the left and 10 from the bottom.
            canvas.BackgroundColor = Color.Black;
            canvas.ScreenOverlay = () =>
            {
                GL.glColor3f(1, 1, 1);
                GL.glRasterPos2f(-0.9f, -0.5f);
                // With the base offset by 32, character code c calls list GLFontDLs + c - 32, so
                // 77 and 87 use lists 45 and 55.
                GL.glListBase(fi.GLFontDLs - 32);
                GL.glCallLists(4, UBYTE, new byte[] { 77, 87, 77, 87 });
            };
            int lit = 0;
            // Bitmap rows count down from the top, so 10 pixels from the bottom of a 40-pixel
            // frame is row 30. Every lit pixel must lie at x 4 or right of it and above that row.
            using (Bitmap frame = canvas.Frame())
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 80; x++)
                        if (frame.GetPixel(x, y).R > 128)
                        {
                            lit++;
                            Assert.True(x >= 4 && y < 30, x + "," + y);
                        }
            Assert.True(lit > 10);

            bool listsDeleted = false;
            // The handler runs inside the canvas context while the last context is being
            // destroyed. It records whether the first list had already been deleted by then.
            EventHandler check = (s, e) => canvas.Run(() => listsDeleted = GL.glIsList(fi.GLFontDLs) == 0);
            ManagedRenderingContext.DestroyingLastActiveRC += check;
            canvas.Dispose();
            ManagedRenderingContext.DestroyingLastActiveRC -= check;
            Assert.True(listsDeleted);
            // On a fresh canvas, asking for the same font must again give 96 valid lists.
            using (var next = new TestCanvas())
                next.Run(() => assertLists(rm.GetFont(next.Window.HDC, font)));
        }
    }
}
