/*
 * Checks ManagedMatrix transforms, chains and combination, and PointF3D and RectangleF3D
 * arithmetic, against values worked out by hand. Near compares results to four decimal places and
 * widens a PointF to a PointF3D with z = 0. Each transform is paired with InverseTransform to show
 * the loaded matrix can be undone, and invalid sizes or singular matrices are expected to throw
 * OpenGLCanvasException.
 */
using System;
using System.Drawing;
using Xunit;

namespace OpenGLCanvasBase.Tests
{
    public class MatrixVectorTests
    {
        static void Near(PointF3D expected, PointF3D actual)
        {
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
            Assert.Equal(expected.Z, actual.Z, 4);
        }

        static void Near(PointF expected, PointF actual)
        {
            Near(new PointF3D(expected.X, expected.Y, 0), new PointF3D(actual.X, actual.Y, 0));
        }

        /// <summary>
        /// Copies count floats stored contiguously from the referenced element; used to inspect a
        /// matrix's raw storage through LocalMatrixPtr.
        /// </summary>
        static unsafe float[] Read(ref float m, int count)
        {
            var ret = new float[count];
            fixed (float* p = &m)
                for (int i = 0; i < count; ++i)
                    ret[i] = p[i];
            return ret;
        }

        [Fact]
        public void TransformsFollowFormulasAndInverseUndoesThem()
        {
            var p = new PointF3D(2, 3, 5);
            var m3 = new ManagedMatrix(3);
            var m4 = new ManagedMatrix(4);

            // A 3x3 translation moves only x and y: (2, 3, 5) becomes (3, 1, 5), with z unchanged.
            m3.LoadTranslation(1, -2);
            Near(new PointF3D(3, 1, 5), m3.Transform(p));
            // The 4x4 form also moves z: 5 + 4 = 9.
            m4.LoadTranslation(1, -2, 4);
            Near(new PointF3D(3, 1, 9), m4.Transform(p));
            Near(p, m4.InverseTransform(m4.Transform(p)));

            m3.LoadScale(2, 3);
            Near(new PointF3D(4, 9, 5), m3.Transform(p));
            m4.LoadScale(2, 3, 4);
            Near(new PointF3D(4, 9, 20), m4.Transform(p));
            // With only two scale arguments, a 4x4 scales z by 1, so z stays 5.
            m4.LoadScale(2, 3);
            Near(new PointF3D(4, 9, 5), m4.Transform(p));
            Near(p, m4.InverseTransform(m4.Transform(p)));
            // A 2x2 matrix works on plain points and supports scale.
            var m2 = new ManagedMatrix(2);
            m2.LoadScale(2, 3);
            Near(new PointF(4, 9), m2.Transform(new PointF(2, 3)));

            // x' = (sxx x + sxy y + tx) / w, y' = (syx x + syy y + ty) / w, w = px x + py y + 1
            float w = 0.1f * 2 + 0.2f * 3 + 1;
            // With the warp below, w = 0.2 + 0.6 + 1 = 1.8, x' = 7.5 / 1.8 ≈ 4.167 and y' = 5.5 /
            // 1.8 ≈ 3.056.
            var warped = new PointF3D((1 * 2 + 0.5f * 3 + 4) / w, (0.25f * 2 + 2 * 3 - 1) / w, 5);
            m3.LoadPerspectiveWarp(1, 0.5f, 0.25f, 2, 4, -1, 0.1f, 0.2f);
            Near(warped, m3.Transform(p));
            Near(p, m3.InverseTransform(m3.Transform(p)));
            m4.LoadPerspectiveWarp(1, 0.5f, 0.25f, 2, 4, -1, 0.1f, 0.2f);
            // The 4x4 warp divides z by w as well, 5 / 1.8 ≈ 2.778, while the 3x3 one leaves z at
            // 5.
            warped.Z = 5 / w;
            Near(warped, m4.Transform(p));
            Near(new PointF(warped.X, warped.Y), m4.Transform(new PointF(2, 3)));
            Near(new PointF(2, 3), m4.InverseTransform(m4.Transform(new PointF(2, 3))));
        }

        [Fact]
        public void ChainAppliesThisLinkThenNextAndMergeKeepsIt()
        {
            var next = new ManagedMatrix(3);
            var first = new ManagedMatrix(3, next);
            var p = new PointF(2, 3);

            // first translates and then next scales: (2, 3) becomes (3, 4), then (6, 12).
            first.LoadTranslation(1, 1);
            next.LoadScale(2, 3);
            Near(new PointF(6, 12), first.Transform(p));
            Near(p, first.InverseTransform(first.Transform(p)));

            // A change to next takes effect through first at once: (3, 4) scaled by 4 and 5 gives
            // (12, 20), and the new translation gives (1, 5), then (4, 25).
            next.LoadScale(4, 5);
            Near(new PointF(12, 20), first.Transform(p));
            first.LoadTranslation(-1, 2);
            Near(new PointF(4, 25), first.Transform(p));
            Near(p, first.InverseTransform(first.Transform(p)));

            // Merge leaves first's own matrix as identity while the chain still maps to (4, 25),
            // so the translation now lives further down the chain.
            first.Merge();
            Near(new PointF(4, 25), first.Transform(p));
            Assert.Equal(new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, Read(ref first.LocalMatrixPtr, 9));
            Near(p, first.InverseTransform(first.Transform(p)));
            // next has no following link, and merging it throws.
            Assert.Throws<OpenGLCanvasException>(() => next.Merge());
        }

        [Fact]
        public void CombineMultipliesAndCullsWithInverse()
        {
            var scale = new ManagedMatrix(4);
            scale.LoadScale(2, 3, 4);
            var warp = new ManagedMatrix(4);
            warp.LoadPerspectiveWarp(1, 0.5f, 0, 1, 7, 8, 0.1f, 0.2f);

            // Read as columns, the 3x3 result maps (1, 2) to ((2·1 + 1.5·2) / 4, (3·2) / 4) =
            // (1.25, 1.5), with w = 4 from the last entry.
            var combined = ManagedMatrix.Combine(scale, warp, 3);
            Assert.Equal(new float[] { 2, 0, 0, 1.5f, 3, 0, 0, 0, 4 }, Read(ref combined.LocalMatrixPtr, 9));
            var p = new PointF(1, 2);
            Near(new PointF(1.25f, 1.5f), combined.Transform(p));
            Near(p, combined.InverseTransform(combined.Transform(p)));

            // Sizes must agree: combining a 3x3 with a 4x4, or asking for a 4x4 result from two
            // 3x3 matrices, throws.
            Assert.Throws<OpenGLCanvasException>(() => ManagedMatrix.Combine(new ManagedMatrix(3), scale, 3));
            Assert.Throws<OpenGLCanvasException>(() => ManagedMatrix.Combine(new ManagedMatrix(3), new ManagedMatrix(3), 4));
        }

        [Fact]
        public void InvalidSizesAndSingularMatricesThrow()
        {
            // Only sizes 2 to 4 are accepted, a chained link must match the size of the next one,
            // and a 2x2 has no room for translation.
            Assert.Throws<OpenGLCanvasException>(() => new ManagedMatrix(1));
            Assert.Throws<OpenGLCanvasException>(() => new ManagedMatrix(5));
            Assert.Throws<OpenGLCanvasException>(() => new ManagedMatrix(3, new ManagedMatrix(4)));
            Assert.Throws<OpenGLCanvasException>(() => new ManagedMatrix(2).LoadTranslation(1, 2));

            var singular = new ManagedMatrix(3);
            // The linear part 1, 2, 2, 4 has determinant 1·4 − 2·2 = 0, and there is no
            // translation or perspective, so no inverse exists.
            singular.LoadPerspectiveWarp(1, 2, 2, 4, 0, 0, 0, 0);
            Assert.Throws<OpenGLCanvasException>(() => singular.InverseTransform(new PointF(1, 1)));
        }

        [Fact]
        public void PointArithmetic()
        {
            var a = new PointF3D(1, 2, 3);
            var b = new PointF3D(4, 5, 6);
            Near(new PointF3D(5, 7, 9), a + b);
            Near(new PointF3D(-3, -3, -3), a - b);
            // * between two points is the cross product: (2·6 − 3·5, 3·4 − 1·6, 1·5 − 2·4) = (−3,
            // 6, −3), and swapping the operands negates it.
            Near(new PointF3D(-3, 6, -3), a * b);
            Near(new PointF3D(3, -6, 3), b * a);
            Near(new PointF3D(2, 4, 6), a * 2);
            Near(new PointF3D(0.5f, 1, 1.5f), a * 0.5f);
            Near(new PointF3D(2, 2.5f, 3), b / 2);
            Near(new PointF3D(8, 10, 12), b / 0.5f);
            // 1·4 + 2·5 + 3·6 = 32.
            Assert.Equal(32f, PointF3D.Dot(a, b));

            // The squared components, 9e40 and 1.6e41, exceed the range of float, so getting 5e20
            // shows Length does not overflow there.
            Assert.Equal(1f, new PointF3D(3e20f, 4e20f, 0).Length / 5e20f, 5);
            Near(new PointF3D(0.6f, 0, 0.8f), new PointF3D(3, 0, 4).Normalize());
            // Normalizing the zero vector gives NaN components rather than throwing.
            Assert.True(float.IsNaN(new PointF3D(0, 0, 0).Normalize().X));
        }

        [Fact]
        public void AngleBetweenVectors()
        {
            Assert.Equal(Math.PI / 2, PointF3D.ComputeAngleBetweenVectors(new PointF3D(1, 0, 0), new PointF3D(0, 2, 0)), 5);
            // Vector lengths don't matter: (0, 2, 0) and (0, 5, 0) give 0. The antiparallel case
            // below still gives π although Math.Acos returns NaN below -1, so the value is kept in
            // range.
            Assert.Equal(0, PointF3D.ComputeAngleBetweenVectors(new PointF3D(0, 2, 0), new PointF3D(0, 5, 0)), 5);
            // The normalized dot product rounds to -1.0000001 here.
            Assert.Equal(Math.PI, PointF3D.ComputeAngleBetweenVectors(new PointF3D(1, 1, 18), new PointF3D(-1, -1, -18)), 5);
        }

        [Fact]
        public void RectangleCombineAndEquality()
        {
            var a = new RectangleF3D(0, 0, 0, 2, 2, 2);
            // Combine gives the bounding box of both: x runs from 0 to max(2, 1 + 3) = 4, y from
            // −1 to max(2, −1 + 1) = 2 and z from 0 to 2, hence (0, −1, 0, 4, 3, 2).
            var combined = a.Combine(new RectangleF3D(1, -1, 0, 3, 1, 1));
            Assert.True(combined == new RectangleF3D(0, -1, 0, 4, 3, 2));
            Assert.False(combined != new RectangleF3D(0, -1, 0, 4, 3, 2));
            // Equality compares all six values; only the depth differs here.
            Assert.True(a != new RectangleF3D(0, 0, 0, 2, 2, 2.5f));
            Assert.False(a == new RectangleF3D(0, 0, 0, 2, 2, 2.5f));
        }
    }
}
