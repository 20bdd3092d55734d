using System;
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
	/// <summary>
	/// Exposes a native callback as a managed delegate.
	/// </summary>
	internal class NativeCallbackHandle
		: IDisposable
	{
		private unsafe NativeCallbackStub* m_func;

		////////////////////////////////////////////////////////////////////////////

		private unsafe void NativeCleanUp()
		{
			NativeMethods.Delete((void*)m_func);
			m_func = null;
		}

		////////////////////////////////////////////////////////////////////////////

		public unsafe void Callback()
		{
			// The stub's first 8 bytes are read as a long and passed on as the callback value.
			NativeMethods.InvokeCallback(*(long*)m_func);
		}

		/// <summary>
		/// Each conversion makes a new delegate that refers to this handle, so the handle must
		/// outlive every Action made from it.
		/// </summary>
		public static implicit operator Action(NativeCallbackHandle handle)
		{
			return new Action(handle.Callback);
		}

		////////////////////////////////////////////////////////////////////////////

		~NativeCallbackHandle()
		{
			Dispose(false);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// Native memory is freed on an explicit Dispose and on the finalizer path alike.
			NativeCleanUp();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	////////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Exposes a native action as a managed delegate.
	/// </summary>
	internal partial class NativeActionHandle
		: IDisposable
	{
		private unsafe NativeActionStub* m_func;

		////////////////////////////////////////////////////////////////////////////

		public unsafe void Callback()
		{
			NativeMethods.InvokeAction(m_func);
		}

		public static implicit operator Action(NativeActionHandle handle)
		{
			return new Action(handle.Callback);
		}

		////////////////////////////////////////////////////////////////////////////

		~NativeActionHandle()
		{
			Dispose(false);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// As with NativeCallbackHandle, cleanup runs from Dispose() and when finalizing.
			NativeCleanUp();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
