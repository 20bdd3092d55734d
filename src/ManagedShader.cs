/*
 * Wraps one OpenGL shader program and its vertex, fragment and optional geometry shader objects by
 * their ids. Managed strings are converted to native char buffers with StringToConstChar and
 * passed to native overloads of the same names for compiling and for setting uniforms. Activate
 * makes the program current so uniform setters can follow; Deactivate binds program 0.
 * DeleteShader and disposal release the GL objects, and the constructor requires GLExtensions to
 * be initialized first.
 */
using System;
using System.Runtime.ExceptionServices;

namespace OpenGLCanvasBase
{
	/// <summary>
	/// Wrapper class for OpenGL shader program.
	/// </summary>
	public sealed partial class ManagedShader
		: IDisposable
	{
		/// <summary>
		/// GL object ids; zero means none, the value DeleteShader leaves behind.
		/// </summary>
		private uint m_vertexShader;
		private uint m_fragmentShader;
		private uint m_geometryShader;
		private uint m_shaderProgram;

		/// <summary>
		/// Set by Activate and cleared by Deactivate; it records only this wrapper's calls, not
		/// which program GL currently has bound.
		/// </summary>
		private bool m_active;


		////////////////////////////////////////////////////////////////////////////

		public ManagedShader()
		{
			// Fails fast when the extensions are not initialized; no GL object is created here, so
			// all ids start at zero.
			GLExtensions.ThrowIfNotInitialized();
		}

		////////////////////////////////////////////////////////////////////////////

		public uint Shader
		{
			// Program id, zero after DeleteShader and until something assigns it.
			get { return m_shaderProgram; }
		}

		////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Makes this program current until Deactivate; uniforms are then set without switching
		/// programs.
		/// </summary>
		public void Activate()
		{
			// Binds this wrapper's program id, which is 0 if none has been assigned.
			GLExtensions.glUseProgram(m_shaderProgram);
			m_active = true;
		}

		public void Deactivate()
		{
			// Program 0 unbinds any current program, including one that another wrapper activated.
			GLExtensions.glUseProgram(0);
			m_active = false;
		}

		////////////////////////////////////////////////////////////////////////////

		public void DeleteShader()
		{
			// All four ids go to the native routine in one call and are zeroed afterwards, so
			// Shader then reports 0.
			NativeMethods.DestroyShader(m_vertexShader, m_fragmentShader,
				m_geometryShader, m_shaderProgram);

			m_shaderProgram = 0;
			m_geometryShader = 0;
			m_fragmentShader = 0;
			m_vertexShader = 0;
		}

		////////////////////////////////////////////////////////////////////////////

		public unsafe bool RecompileShader(String vertexShaderSource,
			String fragmentShaderSource, String geometryShaderSource)
		{
			// Each source becomes a native buffer, kept alive by nested using blocks for the whole
			// native call and freed in reverse order, even if the call throws.
			StringToConstChar gSource = new StringToConstChar(geometryShaderSource);
			using (gSource)
			{
				StringToConstChar fSource = new StringToConstChar(fragmentShaderSource);
				using (fSource)
				{
					StringToConstChar vSource = new StringToConstChar(vertexShaderSource);
					using (vSource)
					{
						// This overload returns the native result; the two-source overload below
						// returns nothing.
						return RecompileShader((sbyte*)vSource, (sbyte*)fSource, (sbyte*)gSource);
					}
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////

		public unsafe void RecompileShader(String vertexShaderSource, String fragmentShaderSource)
		{
			// Same conversion pattern, without a geometry stage.
			StringToConstChar fSource = new StringToConstChar(fragmentShaderSource);
			using (fSource)
			{
				StringToConstChar vSource = new StringToConstChar(vertexShaderSource);
				using (vSource)
				{
					RecompileShader((sbyte*)vSource, (sbyte*)fSource);
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////

		public unsafe void SetUniformBool(String uniformName, bool value)
		{
			// Each uniform setter converts only the name; the values are forwarded unchanged.
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformBool((sbyte*)nativeUniformName, value);			
		}
		////////////////////////////////////////////////////////////////////////////

		/// <param name="textureUnit">
		/// Active OpenGL texture unit: eg: 0, 1, 2 for
		/// GL_TEXTURE0, GL_TEXTURE1, GL_TEXTURE2 respectively.
		/// </param> 
		public unsafe void SetUniformSampler1D(String uniformName, uint value, int textureUnit)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformSampler1D((sbyte*)nativeUniformName, value, textureUnit);
		}

		////////////////////////////////////////////////////////////////////////////

		/// <param name="textureUnit">
		/// Active OpenGL texture unit: eg: 0, 1, 2 for
		/// GL_TEXTURE0, GL_TEXTURE1, GL_TEXTURE2 respectively.
		/// </param> 
		public unsafe void SetUniformSampler2D(String uniformName, uint value, int textureUnit)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformSampler2D((sbyte*)nativeUniformName, value, textureUnit);
		}

		////////////////////////////////////////////////////////////////////////////
		
		public unsafe void SetUniformInt(String uniformName, int value)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformInt((sbyte*)nativeUniformName, value);
		}
		////////////////////////////////////////////////////////////////////////////

		public unsafe void SetUniformFloat(String uniformName, float value)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformFloat((sbyte*)nativeUniformName, value);
		}

		////////////////////////////////////////////////////////////////////////////
		
		public unsafe void SetUniformVector3f(String uniformName, float value0, float value1, float value2)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformVector3f((sbyte*)nativeUniformName, value0, value1, value2);
		}

		////////////////////////////////////////////////////////////////////////////

		public unsafe void SetUniformVector4f(String uniformName, float value0, 
			float value1, float value2, float value3)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformVector4f((sbyte*)nativeUniformName, 
					value0, value1, value2, value3);
		}

		////////////////////////////////////////////////////////////////////////////
		
		public unsafe void SetUniformMatrix3fv(String uniformName, float* value)
		{
			// The matrix is passed as a raw pointer, so the caller must keep the floats valid and
			// fixed in memory until this returns.
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformMatrix3fv((sbyte*)nativeUniformName, value);
		}

		////////////////////////////////////////////////////////////////////////////
		
		public unsafe void SetUniformMatrix4fv(String uniformName, float* value)
		{
			StringToConstChar nativeUniformName = new StringToConstChar(uniformName);
			using (nativeUniformName)
				SetUniformMatrix4fv((sbyte*)nativeUniformName, value);
		}

		////////////////////////////////////////////////////////////////////////////

		~ManagedShader()
		{
			// Runs only when Dispose was never called.
			Dispose(false);
		}

		private void DisposeManaged()
		{
			// Both disposal paths end in DisposeNative, because the managed path only forwards to
			// it.
			DisposeNative();
		}

        [HandleProcessCorruptedStateExceptions] /* Native exception code */
		private void Dispose(bool disposing)
		{
			if (disposing) DisposeManaged();
			else DisposeNative();
		}
		///////////////////////////////////

		public void Dispose()
		{
			Dispose(true);
			// Keeps the finalizer from releasing the same objects a second time.
			GC.SuppressFinalize(this);
		}
	}
}
