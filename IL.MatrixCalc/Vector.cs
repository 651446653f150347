/*
 * Vector is a single-column Matrix with a one-index accessor, built from a length or from a double
 * array and implicitly convertible from double[]. VectorEx supplies a validity test that checks
 * only the row count.
 */
using System;

namespace IL.MatrixCalc
{
    public class Vector : Matrix
    {
        #region Constructors


        /// <summary>
        /// Column vector of n entries, each set to d.
        /// </summary>
        public Vector(int n, double d = 0) : base(n, 1, d) { }


        /// <summary>
        ///https://stackoverflow.com/a/24841180
        /// </summary>
        public Vector(params double[] arrD) : base((arrD == null) ? 0 : arrD.Length, 1)
        {
            // Null or empty input leaves a 0x1 column, which both IsValid tests reject.
            if ((arrD == null) || (arrD.Length == 0)) { return; }
            for (int i = 0; i < Dimension1; i++)
            {
                _val[i, 0] = arrD[i];
            }


        }


        #endregion Constructors


        #region Indexers


        /// <summary>
        /// Single-index access to row i of the column; NaN outside 0..Dimension1-1, and writes
        /// there are ignored.
        /// </summary>
        public double this[int i]
        {
            get
            {
                double d = Double.NaN;
                if (0 <= i && i < Dimension1)
                {
                    d = _val[i, 0];
                }
                return d;
            }
            set {
                if (0 <= i && i < Dimension1)
                    _val[i, 0] = value; }
        }


        #endregion Indexers


        #region Operators


        /// <summary>
        /// Lets a double[] be passed where a Vector is expected; null gives an empty vector.
        /// </summary>
        public static implicit operator Vector(double[] arrD) { return new Vector(arrD); }


        #endregion Operators
    }


    #region Vector Extension ClassType


    public static class VectorEx
    {
        /// <summary>
        /// Checks only the row count because a Vector is always built with one column.
        /// </summary>
        public static bool IsValid(this Vector v)
        {
            return (((object)v != null) && (v.Dimension1 > 0));
        }
    }


    #endregion Vector Extension ClassType
}
