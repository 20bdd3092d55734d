using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenGLCanvasBase
{
	public abstract partial class GLNativeWindowBase
	{
		private const int SW_SHOWNA = 8;

		private const int WGL_DRAW_TO_WINDOW_ARB = 0x2001;
		private const int WGL_ACCELERATION_ARB = 0x2003;
		private const int WGL_SWAP_METHOD_ARB = 0x2007;
		private const int WGL_SUPPORT_OPENGL_ARB = 0x2010;
		private const int WGL_DOUBLE_BUFFER_ARB = 0x2011;
		private const int WGL_PIXEL_TYPE_ARB = 0x2013;
		private const int WGL_COLOR_BITS_ARB = 0x2014;
		private const int WGL_DEPTH_BITS_ARB = 0x2022;
		private const int WGL_STENCIL_BITS_ARB = 0x2023;
		private const int WGL_FULL_ACCELERATION_ARB = 0x2027;
		private const int WGL_SWAP_COPY_ARB = 0x2029;
		private const int WGL_TYPE_RGBA_ARB = 0x202B;
		private const int WGL_SAMPLE_BUFFERS_ARB = 0x2041;
		private const int WGL_SAMPLES_ARB = 0x2042;

		private const uint GL_BACK = 0x0405;
		private const uint GL_PACK_ALIGNMENT = 0x0D05;
		private const uint GL_BGRA = 0x80E1;
		private const uint GL_UNSIGNED_BYTE = 0x1401;

		//////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Destroys the window through user32, as NativeWindow does on Windows, and releases the
		/// handle: Mono's DestroyHandle assumes that every window belongs to a Control.
		/// </summary>
		public override unsafe void DestroyHandle()
		{
			if(Handle != IntPtr.Zero) {
				NativeMethods.DestroyWindow((WindowHandle*)Handle.ToPointer());
				ReleaseHandle();
			}
		}

		//////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Basic pixel format: RGBA, double buffered, depth 24, stencil 8, swap by copy.
		/// </summary>
		private unsafe void InitPixelFormat()
		{
			NativeMethods.PIXELFORMATDESCRIPTOR pfd = new NativeMethods.PIXELFORMATDESCRIPTOR();
			pfd.nSize = (ushort)sizeof(NativeMethods.PIXELFORMATDESCRIPTOR);
			pfd.nVersion = 1;
			pfd.dwFlags = NativeMethods.PFD_DRAW_TO_WINDOW | NativeMethods.PFD_SUPPORT_OPENGL |
				NativeMethods.PFD_DOUBLEBUFFER | NativeMethods.PFD_SWAP_COPY;
			pfd.cColorBits = 32;
			pfd.cDepthBits = 24;
			pfd.cStencilBits = 8;

			int format = NativeMethods.ChoosePixelFormat(m_hdc, &pfd);
			if(format == 0)
				OpenGLCanvasException.Throw("ChoosePixelFormat() failed");
			if(NativeMethods.SetPixelFormat(m_hdc, format, &pfd) == 0)
				OpenGLCanvasException.Throw("SetPixelFormat() failed");
		}

		/// <summary>
		/// Pixel format with multisampling through WGL_ARB_pixel_format; false when no format
		/// fits or setting it fails.
		/// </summary>
		private unsafe bool InitExtensiblePixelFormat()
		{
			int* attribs = stackalloc int[] {
				WGL_DRAW_TO_WINDOW_ARB, 1, WGL_SUPPORT_OPENGL_ARB, 1, WGL_DOUBLE_BUFFER_ARB, 1,
				WGL_ACCELERATION_ARB, WGL_FULL_ACCELERATION_ARB, WGL_SWAP_METHOD_ARB, WGL_SWAP_COPY_ARB,
				WGL_PIXEL_TYPE_ARB, WGL_TYPE_RGBA_ARB, WGL_COLOR_BITS_ARB, 24,
				WGL_DEPTH_BITS_ARB, 24, WGL_STENCIL_BITS_ARB, 8,
				WGL_SAMPLE_BUFFERS_ARB, 1, WGL_SAMPLES_ARB, 4, 0 };
			int format;
			uint count;
			if(GLExtensions.wglChoosePixelFormatARB(m_hdc, attribs, null, 1, &format, &count) == 0 || count == 0)
				return false;

			NativeMethods.PIXELFORMATDESCRIPTOR pfd = new NativeMethods.PIXELFORMATDESCRIPTOR();
			return NativeMethods.SetPixelFormat(m_hdc, format, &pfd) != 0;
		}

		/// <summary>
		/// Reads the area from the back buffer, which after a swap by copy holds the frame on
		/// screen, into a bitmap with the top row first.
		/// </summary>
		private Bitmap DoGetDisplayedImage(ManagedRenderingContext glrc, int x, int y, int width,
			int height, bool includeAlphaInRGB)
		{
			Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			BitmapData data = image.LockBits(new Rectangle(0, 0, width, height),
				ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try {
				glrc.RunBlocking(() => ReadPixels(data, x, m_height - y - height, includeAlphaInRGB));
			}
			finally {
				image.UnlockBits(data);
			}
			return image;
		}

		private static unsafe void ReadPixels(BitmapData data, int x, int glY, bool includeAlphaInRGB)
		{
			byte[] pixels = new byte[data.Width * data.Height * 4];
			fixed(byte* p = pixels) {
				NativeMethods.glReadBuffer(GL_BACK);
				NativeMethods.glPixelStorei(GL_PACK_ALIGNMENT, 4);
				NativeMethods.glReadPixels(x, glY, data.Width, data.Height, GL_BGRA, GL_UNSIGNED_BYTE, p);
			}

			int rowBytes = data.Width * 4;
			for(int row = 0; row < data.Height; ++row) {
				// GL's rows start at the bottom.
				byte* target = (byte*)data.Scan0 + row * data.Stride;
				int source = (data.Height - 1 - row) * rowBytes;
				for(int i = 0; i < rowBytes; i += 4) {
					byte alpha = pixels[source + i + 3];
					for(int c = 0; c < 3; ++c)
						target[i + c] = includeAlphaInRGB ? (byte)(pixels[source + i + c] * alpha / 255) : pixels[source + i + c];
					target[i + 3] = includeAlphaInRGB ? (byte)255 : alpha;
				}
			}
		}
	}
}
