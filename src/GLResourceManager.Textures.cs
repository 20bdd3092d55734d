/*
 * Supplies the resource manager's GDI text measurement, its font teardown, and the uploads that
 * turn float, bool, byte and bitmap data into 1D or 2D textures. Every upload ends in
 * ManagedTexture.Upload with a target, a mipmap count, a size, an interpolation flag and three GL
 * format values. The byte forms pick their formats from two flags through ByteFormat and
 * ByteInternalFormat. Pixel memory is pinned or locked only for the duration of the Upload call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenGLCanvasBase
{
    public partial class GLResourceManager
    {
        const UInt32 GL_UNSIGNED_BYTE = 0x1401;
        const UInt32 GL_FLOAT = 0x1406;
        const UInt32 GL_RGB = 0x1907;
        const UInt32 GL_RGBA = 0x1908;
        const UInt32 GL_LUMINANCE = 0x1909;
        const UInt32 GL_LUMINANCE_ALPHA = 0x190A;
        const UInt32 GL_BGRA = 0x80E1;
        const UInt32 GL_RGB8 = 0x8051;
        const UInt32 GL_RGBA8 = 0x8058;
        const UInt32 GL_LUMINANCE8 = 0x8040;
        const UInt32 GL_LUMINANCE8_ALPHA8 = 0x8045;
        const UInt32 GL_LUMINANCE32F_ARB = 0x8818;

        /// <summary>
        /// Measures the text in the font, which GetFont creates on first use, so this runs on a
        /// rendering-context thread.
        /// </summary>
        public unsafe SizeF GetTextSize(IntPtr hdc, Font font, string text)
        {
            DeviceContextHandle* dc = (DeviceContextHandle*)hdc.ToPointer();
            // GetFont supplies the font, creating it on first use. Its GDI handle is selected into
            // the device context so the measurement uses it, and the previous font is put back
            // afterwards so the context is left as it was.
            void* oldFont = OpenGL.SelectObject(dc, GetFont(hdc, font).FontID.ToPointer());
            Size size;
            fixed (char* pText = text)
                OpenGL.GetTextExtentPoint32W(dc, pText, text.Length, &size);
            OpenGL.SelectObject(dc, oldFont);
            // The integer Size converts implicitly to SizeF.
            return size;
        }

        private unsafe void ReleaseAllFontsPrivate(Dictionary<Font, FontInfo> fontStorage)
        {
            foreach (FontInfo fi in fontStorage.Values)
            {
                // Each iteration's fi is its own variable, so each lambda deletes the 96 lists of
                // its own font. The GDI handle is then freed with DeleteObject.
                ManagedRenderingContext.RunOnAnyContext(() => OpenGL.glDeleteLists(fi.GLFontDLs, 96));
                OpenGL.DeleteObject(fi.FontID.ToPointer());
            }
            // Emptying the dictionary keeps any font from being released a second time through it.
            fontStorage.Clear();
        }

        //---- T e x t u r e s ---------------------------------
        // Two-dimensional arrays are indexed [y, x], so GetLength(0) is the height.

        private unsafe void UpdateTexturePrivate(ManagedTexture texture, float[,] floatArray, int numMipmaps)
        {
            // The array is row-major and contiguous, so pinning it gives GL the whole image. A
            // float[2, 3] becomes a 3-wide, 2-high single-channel 32-bit float texture without
            // interpolation.
            fixed (float* pixels = floatArray)
                texture.Upload(TextureType.Texture2D, numMipmaps, floatArray.GetLength(1), floatArray.GetLength(0), false,
                               GL_LUMINANCE32F_ARB, GL_LUMINANCE, GL_FLOAT, pixels);
        }

        private void UpdateTexturePrivate(ManagedTexture texture, bool[,] boolArray, int numMipmaps)
        {
            byte[] data = new byte[boolArray.Length];
            int i = 0;
            // foreach walks a multidimensional array with the last index fastest, so the bytes
            // come out row by row in the same [y, x] order: bool[2, 3] gives six bytes, row 0
            // first.
            foreach (bool value in boolArray)
                data[i++] = value ? (byte)255 : (byte)0;
            // Uploaded as 8-bit luminance, with true as 255 and false as 0, without interpolation.
            UpdateTexturePrivate(texture, data, numMipmaps, boolArray.GetLength(1), boolArray.GetLength(0), false, false, false);
        }

        private unsafe void UpdateTexturePrivate(ManagedTexture texture, byte[] data, int numMipmaps, int width, int height, bool isRgb, bool hasAlpha, bool useInterpolation)
        {
            // data must hold at least width times height texels of the size ByteFormat implies,
            // for example width * height * 3 bytes for RGB without alpha, since GL reads that many
            // bytes from the pointer.
            fixed (byte* pixels = data)
                texture.Upload(TextureType.Texture2D, numMipmaps, width, height, useInterpolation,
                               ByteInternalFormat(isRgb, hasAlpha), ByteFormat(isRgb, hasAlpha), GL_UNSIGNED_BYTE, pixels);
        }

        private unsafe void UpdateTexturePrivate(ManagedTexture texture, Bitmap bmp, int numMipmaps, bool useInterpolation, bool only1D)
        {
            // A 1D texture takes the first (top) row only. Format32bppArgb lies in memory as B, G,
            // R, A.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, only1D ? 1 : bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // LockBits converts the bitmap to 32-bit ARGB if needed, whose rows are packed at 4
            // bytes a pixel, so GL_BGRA with unsigned bytes reads the locked memory as it lies.
            // The lock is released only after Upload returns.
            texture.Upload(only1D ? TextureType.Texture1D : TextureType.Texture2D, numMipmaps, bd.Width, bd.Height, useInterpolation,
                           GL_RGBA8, GL_BGRA, GL_UNSIGNED_BYTE, bd.Scan0.ToPointer());
            bmp.UnlockBits(bd);
        }

        private unsafe void UpdateTexturePrivate(ManagedTexture texture, byte[] data, int width, bool isRgb, bool hasAlpha, bool useInterpolation)
        {
            // A 1D upload has height 1 and never gets mipmaps.
            fixed (byte* pixels = data)
                texture.Upload(TextureType.Texture1D, 0, width, 1, useInterpolation,
                               ByteInternalFormat(isRgb, hasAlpha), ByteFormat(isRgb, hasAlpha), GL_UNSIGNED_BYTE, pixels);
        }

        // RGB or luminance, each with or without alpha: 3, 4, 1 or 2 bytes a texel.
        private static UInt32 ByteFormat(bool isRgb, bool hasAlpha)
        {
            // Example: isRgb false and hasAlpha true give GL_LUMINANCE_ALPHA here and
            // GL_LUMINANCE8_ALPHA8 below, two bytes a texel.
            return isRgb ? (hasAlpha ? GL_RGBA : GL_RGB) : (hasAlpha ? GL_LUMINANCE_ALPHA : GL_LUMINANCE);
        }

        private static UInt32 ByteInternalFormat(bool isRgb, bool hasAlpha)
        {
            // The sized 8-bit internal format matching ByteFormat's choice for the same two flags.
            return isRgb ? (hasAlpha ? GL_RGBA8 : GL_RGB8) : (hasAlpha ? GL_LUMINANCE8_ALPHA8 : GL_LUMINANCE8);
        }
    }
}
