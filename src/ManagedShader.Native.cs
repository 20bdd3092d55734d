using System;

namespace OpenGLCanvasBase
{
	public sealed partial class ManagedShader
	{
		public unsafe bool RecompileShader(sbyte* vertexShaderSource, sbyte* fragmentShaderSource, sbyte* geometryShaderSource) { throw new NotImplementedException(); }
		public unsafe void RecompileShader(sbyte* vertexShaderSource, sbyte* fragmentShaderSource) { throw new NotImplementedException(); }
		public unsafe void SetUniformBool(sbyte* uniformName, bool value) { throw new NotImplementedException(); }
		public unsafe void SetUniformSampler1D(sbyte* uniformName, uint value, int textureUnit) { throw new NotImplementedException(); }
		public unsafe void SetUniformSampler2D(sbyte* uniformName, uint value, int textureUnit) { throw new NotImplementedException(); }
		public unsafe void SetUniformInt(sbyte* uniformName, int value) { throw new NotImplementedException(); }
		public unsafe void SetUniformFloat(sbyte* uniformName, float value) { throw new NotImplementedException(); }
		public unsafe void SetUniformVector3f(sbyte* uniformName, float value0, float value1, float value2) { throw new NotImplementedException(); }
		public unsafe void SetUniformVector4f(sbyte* uniformName, float value0, float value1, float value2, float value3) { throw new NotImplementedException(); }
		public unsafe void SetUniformMatrix3fv(sbyte* uniformName, float* value) { throw new NotImplementedException(); }
		public unsafe void SetUniformMatrix4fv(sbyte* uniformName, float* value) { throw new NotImplementedException(); }
		private void DisposeNative() { throw new NotImplementedException(); }
	}
}
