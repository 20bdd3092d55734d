/*
 * Hosts an OpenGL child window inside a Windows Forms control and passes settings, sizing,
 * painting and screen capture on to it. The derived class supplies the child window through
 * CreateNativeWindow, which the constructor calls once before subscribing to its Repaint event.
 * Painting takes two routes that meet in RepaintWindow: the control's own OnPaint, and the child's
 * Repaint event, which both RefreshWindow and the child's WM_PAINT handling raise. Either route
 * draws only while the child reports RenderingAvailable, so nothing is drawn before InitGL has
 * created the rendering context.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
	public abstract class GLCanvasBase
		: Control
	{
		/// <summary>
		/// Within this class it is raised only by the Ctrl+M toggle in OnKeyDown; the property
		/// setters themselves do not raise it.
		/// </summary>
		public event EventHandler PropertyChanged;


		/// <summary>
		/// Created by the derived class during construction and owned by this control, which
		/// disposes it in ManagedCleanUp.
		/// </summary>
		protected readonly GLNativeWindowBase m_nativeWindow;

		
		/// <summary>
		/// When true, the MultisamplingEnabled and BackgroundColor setters redraw at once; the
		/// constructor turns it on.
		/// </summary>
		private bool m_autoRefresh;			
		/// <summary>
		/// Only stored and returned here; nothing in this class locks on it.
		/// </summary>
		private object m_movementLock;


		//////////////////////////////////////////////////////////////////////

		public bool AutoRefresh
		{
			get { return m_autoRefresh; }
			set { m_autoRefresh = value; }
		}
		public bool MultisamplingEnabled
		{
			get { return m_nativeWindow.MultisamplingEnabled; }

			set	
			{
				m_nativeWindow.MultisamplingEnabled = value;					
				if(AutoRefresh) RefreshWindow();
			}
		}
		public Color BackgroundColor
		{
			get { 
				return this.m_nativeWindow.BackgroundColor; 
			}

			set {
				this.m_nativeWindow.BackgroundColor = value;				
				if(AutoRefresh) RefreshWindow();
			}				
		}

		//////////////////////////////////////////////////////////////////////
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual object MovementLock {
			get { return m_movementLock; }
			set { m_movementLock = value; }
		}			

		//////////////////////////////////////////////////////////////////////
		
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual Size CanvasSize {
			get { return Size; }
		}			

		//////////////////////////////////////////////////////////////////////

		public void InitGL(bool createDebugContext) {
			m_nativeWindow.InitGL(createDebugContext);
		}

		//////////////////////////////////////////////////////////////////////

		public virtual Rectangle GetCapturedAoi() {				
			// The default capture area is the whole control at the origin; overrides can narrow
			// it.
			return new Rectangle(0, 0, Width, Height);
		}

		public Bitmap GetDisplayedImage(bool includeAlphaInRGB)
		{
			Rectangle aoi = GetCapturedAoi();
			// Rectangle.IsEmpty is true only when X, Y, Width and Height are all zero, so with the
			// default area a 0x0 control returns null while a 0x10 one still reaches the capture.
			if(aoi.IsEmpty)
				return null;

			return m_nativeWindow.GetDisplayedImage(aoi, includeAlphaInRGB);				
		}
	
		//////////////////////////////////////////////////////////////////////

		public virtual void RefreshWindow() {				
			this.m_nativeWindow.RefreshWindow();
		}

		protected void raise_PropertyChanged(object sender, EventArgs e)
		{
			EventHandler handler = PropertyChanged;
			if(handler != null)
				handler(sender, e);
		}

		///////////////////////////////////////////////////////////////////

		protected GLCanvasBase() 
		{
			// Tracks whether construction finished; if CreateNativeWindow or the subscription
			// throws, the finally block disposes the control base so no half-built control is left
			// holding resources.
			bool succeeded = false;
			try {
				m_nativeWindow = CreateNativeWindow();
				AutoRefresh = true; /* Default. */

				/* Register repaint handler. */
				m_nativeWindow.Repaint += new EventHandler(OnNativePaint);
				succeeded = true;
			}
			finally {
				if(!succeeded) base.Dispose(true);
			}
		}

		/////////////////////////////////////////////////////////////////

		private void ManagedCleanUp() {
			// Null only when the constructor failed before assigning the child window.
			if(m_nativeWindow != null)
				m_nativeWindow.Dispose();
			NativeCleanUp();
		}

		/////////////////////////////////////////////////////////////////
		
		protected abstract GLNativeWindowBase CreateNativeWindow();

		/////////////////////////////////////////////////////////////////
		
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
							
			if(this.m_nativeWindow.RenderingAvailable)
			{
				RepaintWindow();
			}
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// The child window is resized to match the control so rendering always covers the
			// whole canvas. Mono reports a size while the constructor creates the handle, before
			// the child window exists.
			m_nativeWindow?.ResizeWindow(Width, Height);
		}

		protected override void OnKeyDown(KeyEventArgs e) {

			base.OnKeyDown(e);

			if(e.Control && e.KeyCode == Keys.M) {							
				// XOR with true flips the flag, and the setter redraws when AutoRefresh is on
				// before listeners are notified.
				this.MultisamplingEnabled ^= true;
				raise_PropertyChanged(this, EventArgs.Empty);
			}
			else if(e.Control && e.KeyCode == Keys.C) {							
				// Ctrl+C copies the current frame, alpha included, to the clipboard; a null image
				// means an empty capture area and nothing is copied.
				Bitmap image = GetDisplayedImage(true);
				if(image != null) {
					System.Windows.Forms.Clipboard.SetDataObject(image, true);
					image.Dispose();
				}
			}				
		}
		
		protected void RepaintWindow() {
            // Passes the control's present size, so the viewport that DoRender sets always matches
            // the control.
            m_nativeWindow.Render(Width, Height);
		}

		private void NativeCleanUp() {
		}			
		
		private void OnNativePaint(object sender, EventArgs e) {
			if(this.m_nativeWindow.RenderingAvailable)
			{
				/* NOTICE: we dont use Control.Invalidate() here since we want to repaint immediately
				after the internal buffers have been invalidated, even if not refocused! */
				RepaintWindow();
			}
		}

		//////////////////////////////////////////////////////////////////////////

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			// On explicit disposal the child window and its GL objects are released before the
			// base control; the finalizer path runs only the empty native cleanup.
			if(disposing)
			{
				try {
					ManagedCleanUp();
				}
				finally {
					base.Dispose(true);
				}
			}
			else
			{
				try {
					NativeCleanUp();
				}
				finally {
					base.Dispose(false);
				}
			}
		}
	}
}
