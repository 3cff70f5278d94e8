/*
 * Holds a 5x5 float color transform that ColorMatrixFilter reads directly through the internal
 * matrix field. The diagonal properties expose per-channel scale factors, and row 4 holds constant
 * offsets that are added to each output channel.
 */
using System.Runtime.CompilerServices;

namespace Client
{
    public sealed class ColorMatrix
    {
        internal readonly float[][] matrix;

        public ColorMatrix()
        {
            // Starts as the identity, with 1 on the diagonal and 0 elsewhere, so a new instance
            // leaves colors unchanged until a property or cell is set.
            matrix = new float[5][];
            for (int i = 0; i < 5; i++)
            {
                matrix[i] = new float[5];
                matrix[i][i] = 1f;
            }
        }

        /// <summary>
        /// Keeps the caller's array by reference, so later edits to that array change this matrix
        /// too; the scale properties need at least a 4x4 layout and the filter reads all 5x5 cells.
        /// </summary>
        public ColorMatrix(float[][] values)
        {
            matrix = values;
        }

        /// <summary>
        /// Cell [3][3] is special to the filter: when it is the only cell that differs from the
        /// identity, the filter applies it as a single opacity value instead of rewriting pixels.
        /// </summary>
        public float AlphaScale
        {
            get
            {
                return matrix[3][3];
            }
            set
            {
                matrix[3][3] = value;
            }
        }

        public float RedScale
        {
            get
            {
                return matrix[0][0];
            }
            set
            {
                matrix[0][0] = value;
            }
        }

        public float GreenScale
        {
            get
            {
                return matrix[1][1];
            }
            set
            {
                matrix[1][1] = value;
            }
        }

        public float BlueScale
        {
            get
            {
                return matrix[2][2];
            }
            set
            {
                matrix[2][2] = value;
            }
        }
    }
}
