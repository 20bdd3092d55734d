using System;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedMatrix
    {
        /// <summary>
        /// Identity with the offsets in the last row: (x, y) for 3 dimensions, (x, y, z) for 4.
        /// A 2×2 matrix cannot translate, so it throws.
        /// </summary>
        public void LoadTranslation(float xOffset, float yOffset, float zOffset)
        {
            if (m_dimensions == 2)
                OpenGLCanvasException.Throw("Requested operation (LoadTranslation) is not supported for a matrix of specified dimensions.");

            int last = m_dimensions - 1;
            LoadIdentity();
            m_matrix[last, 0] = xOffset;
            m_matrix[last, 1] = yOffset;
            if (m_dimensions == 4)
                m_matrix[last, 2] = zOffset;
            m_inverseReady = false;
        }

        /// <summary>
        /// The diagonal (x, y) for 2 dimensions, (x, y, 1) for 3 and (x, y, z, 1) for 4.
        /// </summary>
        public void LoadScale(float xFactor, float yFactor, float zFactor)
        {
            LoadIdentity();
            m_matrix[0, 0] = xFactor;
            m_matrix[1, 1] = yFactor;
            if (m_dimensions == 4)
                m_matrix[2, 2] = zFactor;
            m_inverseReady = false;
        }

        /// <summary>
        /// result = a × b for square row-major arrays given by their first element. result must
        /// not share memory with a or b.
        /// </summary>
        static unsafe void MultiplyMatrices(ref float a, ref float b, ref float result, int dimensions)
        {
            int s = dimensions;
            fixed (float* pa = &a, pb = &b, pr = &result)
            {
                for (int z = 0; z < s; ++z)
                {
                    for (int y = 0; y < s; ++y)
                    {
                        float sum = 0.0f;
                        for (int k = 0; k < s; ++k)
                            sum += pa[z * s + k] * pb[k * s + y];
                        pr[z * s + y] = sum;
                    }
                }
            }
        }

        /// <summary>
        /// The point is a row vector multiplied on the left: (x, y) for 2 dimensions, (x, y, 1) for 3
        /// and (x, y, z, 1) for 4. The result of 3 and 4 is divided by its homogeneous coordinate;
        /// z is kept unless the matrix is 4×4.
        /// </summary>
        static unsafe PointF3D MultiplyPointAndMatrix(PointF3D point, ref float matrix, int dimensions)
        {
            int s = dimensions;
            float* v = stackalloc float[4];
            float* r = stackalloc float[4];
            v[0] = point.X;
            v[1] = point.Y;
            v[2] = s == 4 ? point.Z : 1.0f;
            v[3] = 1.0f;
            fixed (float* m = &matrix)
            {
                for (int y = 0; y < s; ++y)
                {
                    float sum = 0.0f;
                    for (int k = 0; k < s; ++k)
                        sum += v[k] * m[k * s + y];
                    r[y] = sum;
                }
            }

            if (s == 2)
                return new PointF3D(r[0], r[1], point.Z);

            float w = r[s - 1];
            return new PointF3D(r[0] / w, r[1] / w, s == 4 ? r[2] / w : point.Z);
        }

        static System.Drawing.PointF MultiplyPointAndMatrix(System.Drawing.PointF point, ref float matrix, int dimensions)
        {
            PointF3D ret = MultiplyPointAndMatrix(new PointF3D(point.X, point.Y, 0.0f), ref matrix, dimensions);
            return new System.Drawing.PointF(ret.X, ret.Y);
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on [M | I], in double. A singular matrix
        /// throws.
        /// </summary>
        void RecomputeInverse()
        {
            int s = m_dimensions;
            var work = new double[s, 2 * s];
            for (int z = 0; z < s; ++z)
            {
                for (int y = 0; y < s; ++y)
                {
                    work[z, y] = m_matrix[z, y];
                    work[z, s + y] = z == y ? 1.0 : 0.0;
                }
            }

            for (int col = 0; col < s; ++col)
            {
                int pivot = col;
                for (int z = col + 1; z < s; ++z)
                    if (Math.Abs(work[z, col]) > Math.Abs(work[pivot, col]))
                        pivot = z;
                if (work[pivot, col] == 0.0)
                    OpenGLCanvasException.Throw("The matrix is singular and cannot be inverted!");

                double p = work[pivot, col];
                for (int y = 0; y < 2 * s; ++y)
                {
                    double t = work[pivot, y];
                    work[pivot, y] = work[col, y];
                    work[col, y] = t / p;
                }

                for (int z = 0; z < s; ++z)
                {
                    if (z == col)
                        continue;
                    double f = work[z, col];
                    for (int y = 0; y < 2 * s; ++y)
                        work[z, y] -= f * work[col, y];
                }
            }

            for (int z = 0; z < s; ++z)
                for (int y = 0; y < s; ++y)
                    m_matrixInverse[z, y] = (float)work[z, s + y];
            m_inverseReady = true;
        }
    }
}
