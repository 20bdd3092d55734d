/*
 * Owns the native child window, its device context and the OpenGL rendering context, and draws
 * each frame. The constructor creates the child window under the parent control and settles its
 * pixel format; InitGL must then be called once to create the context and the rendering service.
 * Frames run through Render, which records the size and hands DoRender to the context's
 * RunBlocking; DoRender clears, calls the derived class's scene and screen overlays and swaps
 * buffers. WM_PAINT and RefreshWindow only raise Repaint, leaving the subscriber to call Render.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
	/// <summary>
	/// Abstract native window class.
	/// </summary>
	public abstract partial class GLNativeWindowBase
		: NativeWindow, IDisposable
	{
		/// <summary>
		/// Message number that WndProc turns into a Repaint event.
		/// </summary>
		private const int WM_PAINT = 0x000F;

		/// <summary>
		/// CS_OWNDC gives the window a private device context, so the one fetched in RecreateWindow
		/// stays valid for the window's whole life.
		/// </summary>
		private const int CS_VREDRAW = 0x0001;
		private const int CS_HREDRAW = 0x0002;
		private const int CS_DBLCLKS = 0x0008;
		private const int CS_OWNDC = 0x0020;

		private const int WS_CHILD = 0x40000000;
		private const int WS_VISIBLE = 0x10000000;
		private const int WS_DISABLED = 0x08000000;
		private const int WS_CLIPSIBLINGS = 0x04000000;
		private const int WS_CLIPCHILDREN = 0x02000000;

		private const uint SWP_NOZORDER = 0x0004;
		private const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// Buffer bits and the multisample capability passed to glClear, glEnable and glDisable in
		/// DoRender.
		/// </summary>
		private const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
		private const uint GL_STENCIL_BUFFER_BIT = 0x00000400;
		private const uint GL_COLOR_BUFFER_BIT = 0x00004000;
		private const uint GL_MULTISAMPLE = 0x809D;

		/// <summary>
		/// Raised by RefreshWindow and on each WM_PAINT; the canvas handles it by calling Render.
		/// </summary>
		public event EventHandler Repaint;

		protected ManagedRenderingContext m_glrc;
		protected GLResourceManager m_resourceManager;
		protected GLRenderingServiceBase m_renderingService;

		/// <summary>
		/// Device context of the current child window; it is replaced when the constructor
		/// recreates the window, and SwapBuffers and the rendering context use it.
		/// </summary>
		private readonly unsafe DeviceContextHandle* m_hdc;
		/// <summary>
		/// Size from the last Render call, read by DoRender for the viewport; both are zero until
		/// the first frame.
		/// </summary>
		private int m_width, m_height;
		private bool m_multisamplingEnabled;
		private Color m_bgrColor;


		//////////////////////////////////////////////////////////////////////////	

		public bool MultisamplingEnabled 
		{ 
			get { 
				return m_multisamplingEnabled; 
			}

			set { 
				m_multisamplingEnabled = value; 
			}
		}
		public virtual Color BackgroundColor 
		{ 
			get { 
				return m_bgrColor; 
			}

			set {
				m_bgrColor = value;
			}
		}

		public int Width 
		{ 
			get { 
				return m_width; 
			} 
		}

		public int Height 
		{ 
			get { 
				return m_height; 
			} 
		}
		
		public bool RenderingAvailable
		{
			get {
				// False before InitGL and while the context reports Busy; the canvas skips drawing
				// then instead of asking for another frame.
				return m_glrc != null && !m_glrc.Busy;
			}
		}


		//////////////////////////////////////////////////////////////////////////

		public void RunOnRCThread(Action action) {
			// Requires InitGL first, since m_glrc stays null until then.
			m_glrc.RunBlocking(action);
		}

		//////////////////////////////////////////////////////////////////////////
		
		public void InitGL(bool createDebugContext)
		{				
			// A second call throws, so the context and the rendering service are each created only
			// once per window.
			if(this.m_glrc != null) {
				throw new InvalidOperationException(
					"Already initialized!");
			}

			// Create managed rendering context.
			this.m_glrc = new ManagedRenderingContext(this.HDeviceContext, createDebugContext);

			// Runs after the context is assigned, so the derived factory sees a non-null m_glrc.
			m_renderingService = CreateRenderingService();
		}


		//////////////////////////////////////////////////////////////////////////
							   
		protected abstract GLRenderingServiceBase CreateRenderingService(); 
		

		//////////////////////////////////////////////////////////////////////////


		public void RefreshWindow() {
			// Only raises Repaint; drawing happens only if a subscriber calls Render.
			raise_Repaint(this, new EventArgs());
		}

		protected void raise_Repaint(object sender, EventArgs e)
		{
			EventHandler handler = Repaint;
			if(handler != null)
				handler(sender, e);
		}


		/// <summary>Main rendering handler.</summary>
		public void Render(int winPixelwidth, int winPixelheight)
		{
			// The size is stored before the null check, so it is kept even when there is no
			// context yet.
			this.m_width = winPixelwidth;
			this.m_height = winPixelheight;
											
			if(m_glrc != null)
				m_glrc.RunBlocking(new Action(DoRender));
		}

		//////////////////////////////////////////////////////////////////////////

		public unsafe void ResizeWindow(int width, int height)
		{				
			// Handle is the child window's HWND, viewed as a native pointer for the interop calls.
			WindowHandle* window = (WindowHandle*)this.Handle.ToPointer();
			// Skips the resize when the handle is not a live window, for example after cleanup has
			// destroyed it.
			if(NativeMethods.IsWindow(window) != 0) 
			{
				// Keeps the child at the parent's origin, sized to the given width and height,
				// without changing z-order or activating it; a zero return throws.
				if(NativeMethods.SetWindowPos(window, null, 0, 0, width, height, 
					SWP_NOZORDER | SWP_NOACTIVATE) == 0)
					OpenGLCanvasException.Throw("SetWindowPos() failed");				
			}				
		}

		//////////////////////////////////////////////////////////////////////////

		public Bitmap GetDisplayedImage(Rectangle aoi, bool includeAlphaInRGB)
		{
			// Splits the area into coordinates and reads through the window's rendering context.
			return DoGetDisplayedImage(m_glrc, aoi.X, aoi.Y, aoi.Width, aoi.Height, 
				includeAlphaInRGB);
		}


		//////////////////////////////////////////////////////////////////////////	
		
		~GLNativeWindowBase() {
			// Finalizer path: only the native cleanup runs, so managed members that may already be
			// finalized are left alone.
			Dispose(false);
		} 

		protected unsafe GLNativeWindowBase(Control parent)
		{
			// The first window and device context are needed to set a basic pixel format and to
			// load the extensions.
			m_hdc = RecreateWindow(parent);

			if(!GLExtensions.Initialized || !GLExtensions.IsPixelFormatSupported())
			{
				InitPixelFormat();					
				GLExtensions.InitializeAndCheckVersion(m_hdc);

				// A window's pixel format can be set only once, so when the extended format turns
				// out to be supported, the window used for loading is replaced by a fresh one.
				if(GLExtensions.IsPixelFormatSupported()) {
					m_hdc = RecreateWindow(parent);
				}
			}

			// With the extension supported, the extended pixel format is tried first and
			// InitPixelFormat is the fallback if it fails; without it the window keeps the format
			// set in the branch above.
			if(GLExtensions.IsPixelFormatSupported() && !InitExtensiblePixelFormat())
				InitPixelFormat();
		}

		/////////////////////////////////////////////////////////////////////

		private void ManagedCleanUp()
		{
			// Teardown goes from rendering service to resource manager to context, the reverse of
			// InitGL creating the context before the service; each may be null if InitGL never
			// ran.
			if(m_renderingService != null)
				((IDisposable)m_renderingService).Dispose();
			if(m_resourceManager != null)
				((IDisposable)m_resourceManager).Dispose();
			if(m_glrc != null)
				((IDisposable)m_glrc).Dispose();

			NativeCleanUp();
		}

		/////////////////////////////////////////////////////////////////////

		protected unsafe IntPtr HDeviceContext {
			get { 
				return (IntPtr)m_hdc;
			} 
		}

		//////////////////////////////////////////////////////////////////////////
						
		protected abstract void RenderSceneOverlays(); 
		protected abstract void RenderScreenOverlays();
		
		//////////////////////////////////////////////////////////////////////////

		protected override void WndProc(ref Message m)
		{
			if(m.Msg == WM_PAINT) {
				RefreshWindow();
			}

			// In all cases, this method must allow the default window procedure
			// to process the message and return the default return value from
			// the message.
			base.WndProc(ref m);
		}
		
		///////////////////////////////////////////////////////////////////////			
		
		private void NativeCleanUp()
		{
			// Destroying the handle also ends the private device context that m_hdc points to.
			DestroyHandle();
		}

		/////////////////////////////////////////////////////////////////////

		private unsafe DeviceContextHandle* RecreateWindow(Control parent)
		{
			// Drops any earlier child window first, so the constructor's second call replaces the
			// window whose pixel format was already set.
			DestroyHandle();
			CreateParams cp = new CreateParams();
			cp.X = 0;
			cp.Y = 0;
			cp.Width = parent.Width;
			cp.Height = parent.Height;
			cp.Parent = parent.Handle;
			// CS_HREDRAW and CS_VREDRAW repaint the whole window whenever its width or height
			// changes.
			cp.ClassStyle = CS_DBLCLKS | CS_OWNDC | CS_HREDRAW | CS_VREDRAW;
			// WS_DISABLED sends input to the parent control, which is why key handling lives in
			// the canvas and not here. The window is created hidden and shown right after without
			// activation, since Mono fails on WS_VISIBLE and on a null caption.
			cp.Style = WS_CHILD | WS_DISABLED | WS_CLIPSIBLINGS | WS_CLIPCHILDREN;
			cp.Caption = "";
						
			this.CreateHandle(cp);
			NativeMethods.ShowWindow((WindowHandle*)Handle.ToPointer(), SW_SHOWNA);
			// GetDC on a CS_OWNDC window returns its private context, which this class keeps for
			// the window's lifetime.
			DeviceContextHandle* hdc = NativeMethods.GetDC((WindowHandle*)Handle.ToPointer());

			if(hdc == null)
				OpenGLCanvasException.Throw("Failed to create the device context!");					
			return hdc;				
		}

		//////////////////////////////////////////////////////////////////////////

		private unsafe void DoRender()
		{
			/* Viewport definition. Map from NDC to the screen. */
			NativeMethods.glViewport(0, 0, m_width, m_height);

            // Clear to background color.
            Color bgrColor = BackgroundColor;
			// Byte channels are mapped to the 0..1 range GL expects: an R of 128 gives 128 /
			// 255.0, about 0.502.
			NativeMethods.glClearColor((float)(bgrColor.R / 255.0), (float)(bgrColor.G / 255.0), 
                (float)(bgrColor.B / 255.0), (float)(bgrColor.A / 255.0));

			/* Clear the stencil buffer */
			NativeMethods.glClearStencil(0); 

			/* Clear the screen and immediately reset the depth buffer. */
			NativeMethods.glClear(GL_COLOR_BUFFER_BIT | GL_STENCIL_BUFFER_BIT | 
				GL_DEPTH_BUFFER_BIT);
											
			// Multisampling is set again on every frame, so a toggled flag takes effect at the
			// next Render.
			if(this.MultisamplingEnabled) 
				NativeMethods.glEnable(GL_MULTISAMPLE);
			else
				NativeMethods.glDisable(GL_MULTISAMPLE);
							
			/* Render the 3D scene first. */
			RenderSceneOverlays();

			/* Overlay some UI elements on the screen. */
			RenderScreenOverlays();

			// Presents the finished frame on the stored device context; a zero return throws.
			if(NativeMethods.SwapBuffers(m_hdc) == 0) 
				OpenGLCanvasException.Throw("SwapBuffers() failed");				
		}

		//////////////////////////////////////////////////////////////////////////

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if(disposing) ManagedCleanUp();
			else NativeCleanUp();
		}

		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from running Dispose(false) after the managed cleanup has
			// already destroyed the handle.
			GC.SuppressFinalize(this);
		}
	}
}
