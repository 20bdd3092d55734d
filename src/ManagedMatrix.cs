/*
 * Keeps a square 2-, 3- or 4-dimensional float matrix that can sit in a chain. The chain's
 * effective transform is each matrix times the next one's effective matrix. Composite products and
 * inverses are cached in separate arrays, and ready flags mark which caches still match. Loads
 * clear the flags they make stale. Transform and InverseTransform read through the pointer
 * properties, which rebuild stale caches on demand.
 */
namespace OpenGLCanvasBase
{
    public sealed partial class ManagedMatrix
    {
        int m_dimensions;
        ManagedMatrix m_nextMatrix;

        float[,] m_matrix;
        float[,] m_matrixInverse;
        float[,] m_compositeMatrix;
        float[,] m_compositeMatrixInverse;

        bool m_inverseReady;
        bool m_compositeReady;
        bool m_compositeInverseReady;

        public ManagedMatrix(int dimensions, ManagedMatrix nextMatrix)
        {
            Init(dimensions, nextMatrix);
        }

        public ManagedMatrix(int dimensions)
        {
            Init(dimensions, null);
        }

        /// <summary>
        /// Multiplies mat1 by mat2 into a new unchained matrix, then drops trailing dimensions; two
        /// 4x4 inputs with target 3 keep the top-left 3x3 block of the product.
        /// </summary>
        public static ManagedMatrix Combine(ManagedMatrix mat1, ManagedMatrix mat2, int targetDimensions)
        {
            if (mat1.m_dimensions != mat2.m_dimensions)
                OpenGLCanvasException.Throw("Combined matrices must be of the same dimension!");

            if (mat1.m_dimensions < targetDimensions)
                OpenGLCanvasException.Throw("The dimensions of combined matrices are lower than the target dimensions!");

            var mat = new ManagedMatrix(mat1.m_dimensions);
            MultiplyMatrices(ref mat1.m_matrix[0, 0], ref mat2.m_matrix[0, 0], ref mat.m_matrix[0, 0], mat.m_dimensions);
            // The constructor loaded an identity inverse and marked it ready, so the flag is
            // cleared now that the matrix holds a product.
            mat.m_inverseReady = false;
            if (mat.m_dimensions > targetDimensions)
                do
                    mat.CullDimension();
                while (mat.m_dimensions > targetDimensions);
            return mat;
        }

        /// <summary>
        /// Returns a ref to element [0,0]; a rectangular array is stored row by row in one block,
        /// so all n*n floats follow it. With a chain this is the composite, rebuilt first when any
        /// link is stale.
        /// </summary>
        public ref float MatrixPtr
        {
            get
            {
                if (m_nextMatrix == null)
                    return ref m_matrix[0, 0];
                else
                {
                    if (CompositeReady == false)
                        RecomputeComposite();
                    return ref m_compositeMatrix[0, 0];
                }
            }
        }

        public ref float InverseMatrixPtr
        {
            get
            {
                if (m_nextMatrix == null)
                {
                    if (m_inverseReady == false)
                        RecomputeInverse();
                    return ref m_matrixInverse[0, 0];
                }
                else
                {
                    if (CompositeInverseReady == false)
                        RecomputeCompositeInverse();
                    return ref m_compositeMatrixInverse[0, 0];
                }
            }
        }

        public ref float LocalMatrixPtr
        {
            get { return ref m_matrix[0, 0]; }
        }

        public void LoadIdentity()
        {
            for (int z = 0; z < m_dimensions;)
            {
                for (int y = 0; y < m_dimensions;)
                {
                    m_matrix[z, y] = z == y ? 1.0f : 0.0f;
                    m_matrixInverse[z, y] = z == y ? 1.0f : 0.0f;
                    ++y;
                }
                ++z;
            }
            // The identity is its own inverse, so the inverse is marked ready without being
            // computed.
            m_inverseReady = true;
            m_compositeReady = m_compositeInverseReady = false;
        }

        public void LoadPerspectiveWarp(float sxx, float sxy, float syx, float syy, float tx, float ty, float px, float py)
        {
            // Translation tx, ty goes in the last row and px, py in the last column; the 4x4 form
            // leaves the z row and column as identity. A 2x2 matrix cannot hold these and throws.
            if (m_dimensions == 3)
            {
                m_matrix[0, 0] = sxx; m_matrix[0, 1] = syx; m_matrix[0, 2] = px;
                m_matrix[1, 0] = sxy; m_matrix[1, 1] = syy; m_matrix[1, 2] = py;
                m_matrix[2, 0] = tx; m_matrix[2, 1] = ty; m_matrix[2, 2] = 1.0f;
                m_compositeInverseReady = m_compositeReady = m_inverseReady = false;
            }
            else if (m_dimensions == 4)
            {
                m_matrix[0, 0] = sxx; m_matrix[0, 1] = syx; m_matrix[0, 2] = 0.0f; m_matrix[0, 3] = px;
                m_matrix[1, 0] = sxy; m_matrix[1, 1] = syy; m_matrix[1, 2] = 0.0f; m_matrix[1, 3] = py;
                m_matrix[2, 0] = 0.0f; m_matrix[2, 1] = 0.0f; m_matrix[2, 2] = 1.0f; m_matrix[2, 3] = 0.0f;
                m_matrix[3, 0] = tx; m_matrix[3, 1] = ty; m_matrix[3, 2] = 0.0f; m_matrix[3, 3] = 1.0f;
                m_compositeInverseReady = m_compositeReady = m_inverseReady = false;
            }
            else
                OpenGLCanvasException.Throw("Requested operation (LoadPerspective) is not supported for a matrix of specified dimensions.");
        }

        /// <summary>
        /// A z offset of 0 leaves z unchanged, as does the scale factor of 1 passed by LoadScale.
        /// </summary>
        public void LoadTranslation(float xOffset, float yOffset)
        { LoadTranslation(xOffset, yOffset, 0.0f); }

        public void LoadScale(float xFactor, float yFactor)
        { LoadScale(xFactor, yFactor, 1.0f); }

        /// <summary>
        /// Folds this matrix into the next and resets this one to identity, so the chain's
        /// transform is unchanged: A * (B * rest) before, I * ((A * B) * rest) after.
        /// </summary>
        public void Merge()
        {
            if (m_nextMatrix == null)
                OpenGLCanvasException.Throw("Cannot merge the last matrix in the decorator stack!");

            var tempMatrix = new float[m_dimensions, m_dimensions];
            MultiplyMatrices(ref m_matrix[0, 0], ref m_nextMatrix.m_matrix[0, 0], ref tempMatrix[0, 0], m_dimensions);
            m_nextMatrix.m_matrix = tempMatrix;
            // The next matrix's caches describe its old values, so its flags are cleared;
            // LoadIdentity then clears this matrix's composite flags.
            m_nextMatrix.m_compositeInverseReady = m_nextMatrix.m_compositeReady = m_nextMatrix.m_inverseReady = false;
            LoadIdentity();
        }

        public PointF3D Transform(PointF3D coords)
        {
            return MultiplyPointAndMatrix(coords, ref MatrixPtr, m_dimensions);
        }

        public System.Drawing.PointF Transform(System.Drawing.PointF coords)
        {
            return MultiplyPointAndMatrix(coords, ref MatrixPtr, m_dimensions);
        }

        public PointF3D InverseTransform(PointF3D coords)
        {
            return MultiplyPointAndMatrix(coords, ref InverseMatrixPtr, m_dimensions);
        }

        public System.Drawing.PointF InverseTransform(System.Drawing.PointF coords)
        {
            return MultiplyPointAndMatrix(coords, ref InverseMatrixPtr, m_dimensions);
        }

        void Init(int dimensions, ManagedMatrix nextMatrix)
        {

            // Bad dimensions and a dimension mismatch with the next matrix are rejected before any
            // field is set.
            if (dimensions < 2 || dimensions > 4)
                OpenGLCanvasException.Throw("Number of managed matrix dimensions must be between 2 and 4!");

            if (nextMatrix != null && dimensions != nextMatrix.m_dimensions)
                OpenGLCanvasException.Throw("Combined matrices must be of the same dimensions!");

            m_dimensions = dimensions;
            m_nextMatrix = nextMatrix;
            m_matrix = new float[dimensions, dimensions];
            m_matrixInverse = new float[dimensions, dimensions];
            if (m_nextMatrix != null)
            {
                m_compositeMatrix = new float[dimensions, dimensions];
                m_compositeMatrixInverse = new float[dimensions, dimensions];
            }
            LoadIdentity();
        }

        /// <summary>
        /// Keeps the top-left (n-1)x(n-1) block, dropping the last row and column, and shrinks the
        /// next matrix first so the chain keeps one size. The inverse becomes a zeroed array with
        /// its flag cleared.
        /// </summary>
        void CullDimension()
        {
            m_nextMatrix?.CullDimension();
            var newDimensions = --m_dimensions;
            var newMatrix = new float[newDimensions, newDimensions];
            for (int z = 0; z < newDimensions;)
            {
                for (int y = 0; y < newDimensions;)
                {
                    newMatrix[z, y] = m_matrix[z, y];
                    ++y;
                }
                ++z;
            }
            m_matrix = newMatrix;
            m_matrixInverse = new float[newDimensions, newDimensions];
            m_compositeInverseReady = m_compositeReady = m_inverseReady = false;
        }

        /// <summary>
        /// Recursive: a change anywhere further down the chain makes this false for every matrix
        /// above it, even when their own flags are still set.
        /// </summary>
        bool CompositeReady
        { get { return m_compositeReady && (m_nextMatrix == null || m_nextMatrix.CompositeReady == true); } }

        bool CompositeInverseReady
        { get { return m_compositeInverseReady && (m_nextMatrix == null || m_nextMatrix.CompositeInverseReady == true); } }

        void RecomputeComposite()
        {
            MultiplyMatrices(ref m_matrix[0, 0], ref m_nextMatrix.MatrixPtr, ref m_compositeMatrix[0, 0], m_dimensions);
            m_compositeReady = true;
        }

        void RecomputeCompositeInverse()
        {
            // The local inverse is refreshed first because the product reads m_matrixInverse
            // directly rather than through InverseMatrixPtr.
            if (m_inverseReady == false)
                RecomputeInverse();
            // Next's inverse comes before this inverse, the reverse of the composite's order, as
            // the inverse of a product requires.
            MultiplyMatrices(ref m_nextMatrix.InverseMatrixPtr, ref m_matrixInverse[0, 0], ref m_compositeMatrixInverse[0, 0], m_dimensions);
            m_compositeInverseReady = true;
        }
    }
}
