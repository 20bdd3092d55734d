using System;
using System.Collections.Generic;
using System.Drawing;

namespace OpenGLCanvasBase
{
    public partial class GLResourceManager
    {
        public SizeF GetTextSize(IntPtr hdc, Font font, string text) { throw new NotImplementedException(); }
        private void ReleaseAllFontsPrivate(Dictionary<Font, FontInfo> fontStorage) { throw new NotImplementedException(); }
        private void UpdateTexturePrivate(ManagedTexture texture, float[,] floatArray, int numMipmaps) { throw new NotImplementedException(); }
        private void UpdateTexturePrivate(ManagedTexture texture, bool[,] boolArray, int numMipmaps) { throw new NotImplementedException(); }
        private void UpdateTexturePrivate(ManagedTexture texture, byte[] data, int numMipmaps, int width, int height, bool isRgb, bool hasAlpha, bool useInterpolation) { throw new NotImplementedException(); }
        private void UpdateTexturePrivate(ManagedTexture texture, Bitmap bmp, int numMipmaps, bool useInterpolation, bool only1D) { throw new NotImplementedException(); }
        private void UpdateTexturePrivate(ManagedTexture texture, byte[] data, int width, bool isRgb, bool hasAlpha, bool useInterpolation) { throw new NotImplementedException(); }
    }
}
