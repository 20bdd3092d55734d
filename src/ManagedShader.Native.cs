/*
 * Builds the shader program from null-terminated sources, sets its uniforms, and frees its GL
 * objects. Build compiles every given stage and collects all failure logs, links only when none
 * failed, and deletes everything on any failure. The two RecompileShader forms differ only in
 * whether they trace or throw that log. Each uniform setter brackets its GL call with BeginUniform
 * and EndUniform, which both depend on m_active.
 */
using System.Diagnostics;

namespace OpenGLCanvasBase
{
	public sealed partial class ManagedShader
	{
		const uint GL_FRAGMENT_SHADER = 0x8B30;
		const uint GL_VERTEX_SHADER = 0x8B31;
		const uint GL_GEOMETRY_SHADER = 0x8DD9;
		const uint GL_COMPILE_STATUS = 0x8B81;
		const uint GL_LINK_STATUS = 0x8B82;
		const uint GL_INFO_LOG_LENGTH = 0x8B84;
		const uint GL_TEXTURE0 = 0x84C0;

		////////////////////////////////////////////////////////////////////////////

		public unsafe bool RecompileShader(sbyte* vertexShaderSource, sbyte* fragmentShaderSource, sbyte* geometryShaderSource)
		{
			// Returns false with the log written to Trace instead of throwing, so a caller can
			// keep running without a program.
			string log = Build(vertexShaderSource, fragmentShaderSource, geometryShaderSource);
			if (log != null)
				Trace.WriteLine(log);
			return log == null;
		}

		public unsafe void RecompileShader(sbyte* vertexShaderSource, sbyte* fragmentShaderSource)
		{
			// No geometry stage in this form; any failure log is thrown as an exception.
			string log = Build(vertexShaderSource, fragmentShaderSource, null);
			if (log != null)
				OpenGLCanvasException.Throw(log);
		}

		/// <summary>
		/// Deletes the old program and builds the new one from the stages whose source is not
		/// null. Returns null, or the log of the compile or link that failed, after which
		/// everything is deleted again and Shader is 0.
		/// </summary>
		private unsafe string Build(sbyte* vertexShaderSource, sbyte* fragmentShaderSource, sbyte* geometryShaderSource)
		{
			// Starts from nothing, so a rebuild never leaves the previous program or stages
			// behind.
			DeleteShader();

			string log = null;
			// Every stage is compiled even after an earlier one fails, so the log lists all
			// compile errors; += on a null log yields just the new text.
			m_vertexShader = CompileStage(GL_VERTEX_SHADER, "vertex", vertexShaderSource, ref log);
			m_fragmentShader = CompileStage(GL_FRAGMENT_SHADER, "fragment", fragmentShaderSource, ref log);
			if (geometryShaderSource != null)
				m_geometryShader = CompileStage(GL_GEOMETRY_SHADER, "geometry", geometryShaderSource, ref log);

			// Linking is skipped once any compile has failed.
			if (log == null)
			{
				m_shaderProgram = GLExtensions.glCreateProgram();
				GLExtensions.glAttachShader(m_shaderProgram, m_vertexShader);
				GLExtensions.glAttachShader(m_shaderProgram, m_fragmentShader);
				if (m_geometryShader != 0)
					GLExtensions.glAttachShader(m_shaderProgram, m_geometryShader);
				GLExtensions.glLinkProgram(m_shaderProgram);

				int status;
				GLExtensions.glGetProgramiv(m_shaderProgram, GL_LINK_STATUS, &status);
				if (status == 0)
					log = "Linking the shader program failed:\n" +
						InfoLog(m_shaderProgram, GLExtensions.glGetProgramiv, GLExtensions.glGetProgramInfoLog);
			}

			// On failure, the stages already created, compiled or not, are deleted too.
			if (log != null)
				DeleteShader();
			return log;
		}

		private static unsafe uint CompileStage(uint type, string stageName, sbyte* source, ref string log)
		{
			uint shader = GLExtensions.glCreateShader(type);
			// One string, passed as the address of the local pointer, with no lengths, so GL reads
			// up to the terminating zero.
			GLExtensions.glShaderSource(shader, 1, &source, null);
			GLExtensions.glCompileShader(shader);

			int status;
			GLExtensions.glGetShaderiv(shader, GL_COMPILE_STATUS, &status);
			if (status == 0)
				log += "Compiling the " + stageName + " shader failed:\n" +
					InfoLog(shader, GLExtensions.glGetShaderiv, GLExtensions.glGetShaderInfoLog);
			// The shader is returned even when compilation failed, so Build holds its name and can
			// delete it.
			return shader;
		}

		private static unsafe string InfoLog(uint name, GLExtensions.GetivProc getiv, GLExtensions.InfoLogProc getInfoLog)
		{
			int length;
			getiv(name, GL_INFO_LOG_LENGTH, &length);
			// The reported length counts the terminator. The extra byte and the zero written in
			// front guarantee a terminated string, which is empty when no log was written.
			sbyte* log = stackalloc sbyte[length + 1];
			log[0] = 0;
			getInfoLog(name, length + 1, null, log);
			return new string(log);
		}

		////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// The location of the uniform in this program, which is made current for the uniform
		/// call unless it is active; EndUniform undoes that.
		/// </summary>
		private unsafe int BeginUniform(sbyte* uniformName)
		{
			// Outside Activate, the program is made current just for this call.
			if (!m_active)
				GLExtensions.glUseProgram(m_shaderProgram);
			// A name the program does not use gives -1, and GL ignores uniform calls at location
			// -1, so a misspelled name fails silently.
			return GLExtensions.glGetUniformLocation(m_shaderProgram, uniformName);
		}

		private void EndUniform()
		{
			// Leaves no program current, whatever was current before this call.
			if (!m_active)
				GLExtensions.glUseProgram(0);
		}

		public unsafe void SetUniformBool(sbyte* uniformName, bool value)
		{
			GLExtensions.glUniform1i(BeginUniform(uniformName), value ? 1 : 0);
			EndUniform();
		}

		public unsafe void SetUniformSampler1D(sbyte* uniformName, uint value, int textureUnit)
		{
			SetUniformSampler((uint)TextureType.Texture1D, uniformName, value, textureUnit);
		}

		public unsafe void SetUniformSampler2D(sbyte* uniformName, uint value, int textureUnit)
		{
			SetUniformSampler((uint)TextureType.Texture2D, uniformName, value, textureUnit);
		}

		/// <summary>
		/// Binds the texture to the unit, which stays the active texture unit, and sets the
		/// sampler to the unit.
		/// </summary>
		private unsafe void SetUniformSampler(uint target, sbyte* uniformName, uint texture, int textureUnit)
		{
			// Unit 2 selects GL_TEXTURE0 + 2. The unit stays active afterwards, and the sampler
			// uniform receives the unit number, not the texture name.
			GLExtensions.glActiveTexture(GL_TEXTURE0 + (uint)textureUnit);
			NativeMethods.glBindTexture(target, texture);
			GLExtensions.glUniform1i(BeginUniform(uniformName), textureUnit);
			EndUniform();
		}

		public unsafe void SetUniformInt(sbyte* uniformName, int value)
		{
			GLExtensions.glUniform1i(BeginUniform(uniformName), value);
			EndUniform();
		}

		public unsafe void SetUniformFloat(sbyte* uniformName, float value)
		{
			GLExtensions.glUniform1f(BeginUniform(uniformName), value);
			EndUniform();
		}

		public unsafe void SetUniformVector3f(sbyte* uniformName, float value0, float value1, float value2)
		{
			GLExtensions.glUniform3f(BeginUniform(uniformName), value0, value1, value2);
			EndUniform();
		}

		public unsafe void SetUniformVector4f(sbyte* uniformName, float value0, float value1, float value2, float value3)
		{
			GLExtensions.glUniform4f(BeginUniform(uniformName), value0, value1, value2, value3);
			EndUniform();
		}

		public unsafe void SetUniformMatrix3fv(sbyte* uniformName, float* value)
		{
			// With transpose 0, value must point to nine floats in column-major order.
			GLExtensions.glUniformMatrix3fv(BeginUniform(uniformName), 1, 0, value);
			EndUniform();
		}

		public unsafe void SetUniformMatrix4fv(sbyte* uniformName, float* value)
		{
			// With transpose 0, value must point to sixteen floats in column-major order.
			GLExtensions.glUniformMatrix4fv(BeginUniform(uniformName), 1, 0, value);
			EndUniform();
		}

		////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Deletes what DeleteShader would, on any context that is left.
		/// </summary>
		private void DisposeNative()
		{
			// Copies the names and zeroes the fields first, so a second call returns at once and
			// the lambda deletes the copied values.
			uint vertexShader = m_vertexShader, fragmentShader = m_fragmentShader;
			uint geometryShader = m_geometryShader, shaderProgram = m_shaderProgram;
			// A program of 0 means nothing is left to delete: never built, a failed Build, or
			// already disposed.
			if (shaderProgram == 0)
				return;
			m_shaderProgram = 0;
			m_geometryShader = 0;
			m_fragmentShader = 0;
			m_vertexShader = 0;
			// GL names belong to a context, so the delete runs through RunOnAnyContext rather than
			// on the calling thread's current context.
			ManagedRenderingContext.RunOnAnyContext(() =>
				NativeMethods.DestroyShader(vertexShader, fragmentShader, geometryShader, shaderProgram));
		}
	}
}
