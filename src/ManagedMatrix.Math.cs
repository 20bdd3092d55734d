using System;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedMatrix
    {
        public void LoadTranslation(float xOffset, float yOffset, float zOffset) { throw new NotImplementedException(); }
        public void LoadScale(float xFactor, float yFactor, float zFactor) { throw new NotImplementedException(); }
        static void MultiplyMatrices(ref float a, ref float b, ref float result, int dimensions) { throw new NotImplementedException(); }
        static PointF3D MultiplyPointAndMatrix(PointF3D point, ref float matrix, int dimensions) { throw new NotImplementedException(); }
        static System.Drawing.PointF MultiplyPointAndMatrix(System.Drawing.PointF point, ref float matrix, int dimensions) { throw new NotImplementedException(); }
        void RecomputeInverse() { throw new NotImplementedException(); }
    }
}
