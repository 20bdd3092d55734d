/*
 * Value types for 3D geometry. One is a float point or vector with arithmetic, cross and dot
 * products, length, normalization and angle. The other is a box given by a corner and a size along
 * each axis. Products and lengths are formed in double and rounded back to float once.
 */
using System;
using System.Linq;

namespace OpenGLCanvasBase
{
    public struct PointF3D
    {
        public float X;
        public float Y;
        public float Z;

        public PointF3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static PointF3D operator + (PointF3D thisPt, PointF3D thatPt)
        {
            PointF3D ret;
            ret.X = thisPt.X + thatPt.X;
            ret.Y = thisPt.Y + thatPt.Y;
            ret.Z = thisPt.Z + thatPt.Z;
            return ret;
        }

        public static PointF3D operator - (PointF3D thisPt, PointF3D thatPt)
        {
            PointF3D ret;
            ret.X = thisPt.X - thatPt.X;
            ret.Y = thisPt.Y - thatPt.Y;
            ret.Z = thisPt.Z - thatPt.Z;
            return ret;
        }

        /// <summary>
        /// Multiplying two points gives their cross product: (1,0,0) * (0,1,0) yields (0,0,1).
        /// </summary>
        public static PointF3D operator * (PointF3D thisPt, PointF3D thatPt)
        {
            PointF3D ret;
            ret.X = (float)((double)thisPt.Y * thatPt.Z - (double)thatPt.Y * thisPt.Z);
            ret.Y = (float)((double)thatPt.X * thisPt.Z - (double)thisPt.X * thatPt.Z);
            ret.Z = (float)((double)thisPt.X * thatPt.Y - (double)thatPt.X * thisPt.Y);
            return ret;
        }

        public static PointF3D operator * (PointF3D thisPt, int factor)
        {
            PointF3D ret;
            ret.X = thisPt.X * factor;
            ret.Y = thisPt.Y * factor;
            ret.Z = thisPt.Z * factor;
            return ret;
        }

        public static PointF3D operator * (PointF3D thisPt, float factor)
        {
            PointF3D ret;
            ret.X = thisPt.X * factor;
            ret.Y = thisPt.Y * factor;
            ret.Z = thisPt.Z * factor;
            return ret;
        }

        /// <summary>
        /// The int factor converts to float, so (1,2,3) / 2 gives (0.5, 1, 1.5), not integer
        /// division.
        /// </summary>
        public static PointF3D operator / (PointF3D thisPt, int factor)
        {
            PointF3D ret;
            ret.X = thisPt.X / factor;
            ret.Y = thisPt.Y / factor;
            ret.Z = thisPt.Z / factor;
            return ret;
        }

        public static PointF3D operator / (PointF3D thisPt, float factor)
        {
            PointF3D ret;
            ret.X = thisPt.X / factor;
            ret.Y = thisPt.Y / factor;
            ret.Z = thisPt.Z / factor;
            return ret;
        }

        public static float Dot(PointF3D a, PointF3D b)
        {
            return (float)((double)a.Y * b.Y + (double)a.X * b.X + (double)a.Z * b.Z);
        }

        /// <summary>
        /// Components up to this size count as zero when vectors are compared.
        /// </summary>
        private static float DotProductDeviationThreshold()
        {
            return 1.0e-6f;
        }

        /// <summary>
        /// Returns the angle in radians, ignoring the vectors' lengths. A vector with every
        /// component within 1e-6 of zero is not normalized, which avoids dividing by a near-zero
        /// length. Its dot product with anything is near 0, so a zero vector gives about π/2.
        /// </summary>
        public static float ComputeAngleBetweenVectors(PointF3D a, PointF3D b)
        {
            if (Math.Abs(a.X) > DotProductDeviationThreshold() || Math.Abs(a.Y) > DotProductDeviationThreshold() || Math.Abs(a.Z) > DotProductDeviationThreshold())
                a = a.Normalize();

            if (Math.Abs(b.X) > DotProductDeviationThreshold() || Math.Abs(b.Y) > DotProductDeviationThreshold() || Math.Abs(b.Z) > DotProductDeviationThreshold())
                b = b.Normalize();

            float dotProduct = Dot(a, b);
            // Rounding can push the dot product slightly outside [-1, 1], where acos is undefined,
            // so it is clamped into that range.
            dotProduct = Math.Max(-1.0f, Math.Min(1.0f, dotProduct));

            return (float)Math.Acos(dotProduct);
        }

        /// <summary>
        /// Squares are summed in double, so components near float's largest value do not overflow
        /// before the root.
        /// </summary>
        public float Length
        {
            get
            {
                double x = X;
                double y = Y;
                double z = Z;
                return (float)Math.Sqrt(x * x + y * y + z * z);
            }
        }

        /// <summary>
        /// A zero vector has length 0, and 0/0 gives NaN in every component;
        /// ComputeAngleBetweenVectors skips this call for near-zero vectors.
        /// </summary>
        public PointF3D Normalize()
        {
            float length = Length;
            PointF3D ret;
            ret.X = X / length;
            ret.Y = Y / length;
            ret.Z = Z / length;
            return ret;
        }
    }

    public struct RectangleF3D
    {
        public float X;
        public float Y;
        public float Z;
        public float SizeX;
        public float SizeY;
        public float SizeZ;

        public RectangleF3D(PointF3D corner, PointF3D size)
        {
            X = corner.X;
            Y = corner.Y;
            Z = corner.Z;
            SizeX = size.X;
            SizeY = size.Y;
            SizeZ = size.Z;
        }

        public RectangleF3D(float x, float y, float z, float sizeX, float sizeY, float sizeZ)
        {
            X = x;
            Y = y;
            Z = z;
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
        }

        /// <summary>
        /// Exact float comparison with no tolerance; a NaN field makes two otherwise identical
        /// boxes unequal.
        /// </summary>
        public static bool operator == (RectangleF3D thisRec, RectangleF3D otherRec)
        {
            return thisRec.X == otherRec.X && thisRec.Y == otherRec.Y && thisRec.Z == otherRec.Z &&
                   thisRec.SizeX == otherRec.SizeX && thisRec.SizeY == otherRec.SizeY && thisRec.SizeZ == otherRec.SizeZ;
        }

        public static bool operator != (RectangleF3D thisRec, RectangleF3D otherRec)
        { return !(thisRec == otherRec); }

        /// <summary>
        /// Returns the smallest box holding both: the corner is the per-axis minimum and each size
        /// reaches the farther far edge. On X, a box at 0 with size 2 and one at 1 with size 3 give
        /// corner 0 and size max(2, 4) = 4.
        /// </summary>
        public RectangleF3D Combine(RectangleF3D otherRec)
        {
            RectangleF3D ret = new RectangleF3D();
            ret.X = Math.Min(X, otherRec.X);
            ret.Y = Math.Min(Y, otherRec.Y);
            ret.Z = Math.Min(Z, otherRec.Z);

            ret.SizeX = Math.Max((float)((double)SizeX + X - ret.X), (float)((double)otherRec.SizeX + otherRec.X - ret.X));

            ret.SizeY = Math.Max((float)((double)SizeY + Y - ret.Y), (float)((double)otherRec.SizeY + otherRec.Y - ret.Y));

            ret.SizeZ = Math.Max((float)((double)SizeZ + Z - ret.Z), (float)((double)otherRec.SizeZ + otherRec.Z - ret.Z));

            return ret;
        }
    }
}
