/*
 * Matrix stores a dense real matrix in a two-dimensional array and supplies element-wise
 * arithmetic, products, transpose, an LU-based inverse and the series expansion that turns
 * continuous-time system matrices into discrete ones. Most operators return null for invalid or
 * mismatched operands instead of throwing, and the indexer yields NaN or drops writes outside the
 * bounds. The inverse reads the values out as a jagged array, factors them with MatrixDecompose
 * and solves one column at a time with SolveLU. ToString writes the bracketed text form that
 * FromTextFile parses back.
 */
using System;
using System.Text;
using System.IO;

namespace IL.MatrixCalc
{
    public class Matrix
    {

        #region Members


        /// <summary>
        /// Element storage indexed [row, column]; stays null when the copy constructor receives an
        /// invalid matrix.
        /// </summary>
        protected double[,] _val;


        #endregion


        #region Constructors


        /// <summary>
        /// Allocates a dimension1 x dimension2 array and fills every element with d, so new
        /// Matrix(2, 3) is a 2x3 zero matrix.
        /// </summary>
        public Matrix(int dimension1, int dimension2, double d = 0)
        {

            Dimension1 = dimension1;
            Dimension2 = dimension2;
            _val = new double[Dimension1, Dimension2];
            InitWith(d);

        }


        public Matrix(Matrix m)
        {

            // An invalid source leaves both dimensions at zero and _val null, so the new matrix is
            // itself invalid and its indexer returns NaN.
            if (!m.IsValid()) // Will also catch cases where m == null
            {
                return;
            }

            Dimension1 = m.Dimension1;
            Dimension2 = m.Dimension2;
            _val = new double[Dimension1, Dimension2];

            for (int i = 0; i < Dimension1; i++)
            {
                for (int j = 0; j < Dimension2; j++)
                {
                    _val[i, j] = m[i, j];
                }
            }

        }


        /// <summary>
        /// Identity matrix of size n; null for n at or below zero, so callers must check the
        /// result.
        /// </summary>
        public static Matrix UnitMatrix(int n)
        {
            if (n <= 0)
            {
                return null;
            }

            Matrix m = new Matrix(n, n);
            for (int i = 0; i < n; i++)
            {
                m[i, i] = 1;
            }

            return m;
        }


        #endregion Constructors


        #region Indexer


        /// <summary>
        /// Reads outside rows 0..Dimension1-1 or columns 0..Dimension2-1 yield NaN, and writes
        /// there are silently dropped.
        /// </summary>
        public double this[int i, int j]
        {
            get
            {
                double d = double.NaN;
                if (0 <= i && i < Dimension1 && 0 <= j && j < Dimension2)
                {
                    d = _val[i, j];
                }
                return d;
            }
            set {
                if (0 <= i && i < Dimension1 && 0 <= j && j < Dimension2)
                {
                    _val[i, j] = value;
                } }
        }


        #endregion Indexer


        #region Methods


        public void InitWith(double d)
        {
            for (int i = 0; i < Dimension1; i++)
            {
                for (int j = 0; j < Dimension2; j++)
                {
                    _val[i, j] = d;
                }
            }
        }


        #endregion Methods


        #region Properties


        public int Dimension1 { get; private set; }


        public int Dimension2 { get; private set; }


        /// <summary>
        /// True only for a valid matrix with equal, positive row and column counts; Inv requires
        /// this.
        /// </summary>
        public bool IsSquare
        {
            get
            {
                return this.IsValid() && 0 < Dimension1 && Dimension1 == Dimension2; }
        }


        #endregion Properties


        #region Operators


        /// <summary>
        /// Convergence test for the series in ObtainDiscreteMatrices: true when every entry of a -
        /// b lies within eps, and also true when either operand is invalid, which ends the loop.
        /// </summary>
        protected static bool IsStop(Matrix a, Matrix b, double eps)
        {
            if (!a.IsValid() || !b.IsValid())
            {
                return true;
            }

            Matrix m = a - b;

            for (int i = 0; i < m.Dimension1; i++)
            {
                for (int j = 0; j < m.Dimension2; j++)
                {
                    if (Math.Abs(m[i, j]) > eps) { return false; }
                }
            }

            return true;
        }


        /// <summary>
        /// Shared body of + and -: op is +1 or -1, so b is added or subtracted entry by entry into
        /// a new matrix and both operands stay unchanged. Null unless both are valid and have
        /// identical shapes.
        /// </summary>
        protected static Matrix PlusMinus(Matrix a, Matrix b, bool plus)
        {
            if (!a.IsValid() || !b.IsValid() || a.Dimension1 <= 0 || a.Dimension2 <= 0 ||
                a.Dimension1 != b.Dimension1 || a.Dimension2 != b.Dimension2)
            {
                return null;
            }

            int op = plus ? 1 : -1;
            int n = a.Dimension1;
            int p = a.Dimension2;
            Matrix m = new Matrix(n, p);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    m[i, j] = a[i, j] + op * b[i, j];
                }
            }

            return m;
        }


        public static Matrix operator +(Matrix a, Matrix b) { return Matrix.PlusMinus(a, b, true); }


        public static Matrix operator -(Matrix a, Matrix b) { return Matrix.PlusMinus(a, b, false); }


        /// <summary>
        /// An n x k matrix times a k x p matrix gives n x p, each entry the dot product of a row of
        /// a with a column of b; for example 2x3 times 3x4 yields 2x4. Null when the inner
        /// dimensions differ.
        /// </summary>
        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (!a.IsValid() || !b.IsValid() || a.Dimension2 != b.Dimension1)
            {
                return null;
            }

            int n = a.Dimension1;
            int p = b.Dimension2;
            Matrix m = new Matrix(n, p);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    double val = 0;
                    for (int k = 0; k < a.Dimension2; k++)
                    {
                        val += a[i, k] * b[k, j];
                    }
                    m[i, j] = val;
                }
            }
            return m;
        }


        /// <summary>
        /// Returns a new scaled matrix, or null for an invalid a; the reversed-argument overload
        /// below forwards here.
        /// </summary>
        public static Matrix operator *(Matrix a, double factor)
        {
            if (!a.IsValid())
            {
                return null;
            }

            int n = a.Dimension1;
            int p = a.Dimension2;
            Matrix m = new Matrix(n, p);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    m[i, j] = a[i, j] * factor;
                }
            }
            return m;
        }


        public static Matrix operator *(double factor, Matrix a) { return (a * factor); }


        /// <summary>
        /// Equal only when both are valid, the shapes match and every pair of entries differs by at
        /// most Double.Epsilon, which in practice needs identical values. A null or invalid operand
        /// on either side gives false. Code in this class tests for null through an object cast
        /// because a plain == null would run this operator.
        /// </summary>
        public static bool operator ==(Matrix a, Matrix b)
        {
            if (a.IsValid() && b.IsValid() && a.Dimension1 == b.Dimension1 && a.Dimension2 == b.Dimension2)
            {
                int n = a.Dimension1;
                int p = a.Dimension2;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < p; j++)
                    {
                        if (Math.Abs(a[i, j] - b[i, j]) > Double.Epsilon) { return false; }
                    }
                }
                return true;
            }
            return false;
         }


        public static bool operator !=(Matrix a, Matrix b) { return (!(a == b)); }


        /// <summary>
        /// A 1x1 matrix converts to its single entry, anything else, null included, to NaN; this
        /// gives scalar results such as a row times a column.
        /// </summary>
        public static implicit operator double(Matrix m)
        {
            return (((object)m != null) && (m.Dimension1 == 1) && (m.Dimension2 == 1)) ? m[0, 0] : Double.NaN;
        }


        /// <summary>
        /// Transpose: element (i, j) of this becomes element (j, i) of a new Dimension2 x
        /// Dimension1 matrix.
        /// </summary>
        public Matrix T
        {
            get
            {
                Matrix m = new Matrix(Dimension2, Dimension1);

                for (int i = 0; i < Dimension1; i++)
                {
                    for (int j = 0; j < Dimension2; j++)
                    {
                        m[j, i] = this[i, j];
                    }
                }

                return m;
            }
        }


        /// <summary>
        /// Inverse via LU decomposition with partial pivoting; null for a non-square matrix or for
        /// a 1x1 matrix whose entry has magnitude at most 1e-7.
        /// </summary>
        public Matrix Inv
        {
            get
            {
                // See also Chybyshev's algorithm.
                // That said, here we use a simple LU decomposition (by Doolittle) based algorithm

                if (!IsSquare) { return null; }

                int n = Dimension1;

                if (n == 1)
                {
                    return ((Math.Abs(_val[0, 0]) > 1.0E-7)) ? (new Matrix(1, 1) { [0, 0] = (1.0 / _val[0, 0]) } ) : null;
                }

                // MatrixDecompose works on a copy of the values. result is only a correctly sized
                // buffer whose contents are fully overwritten.
                double[][] result = this.DoubleArray;
                // lum holds L below the diagonal, its unit diagonal implied, and U on and above
                // it, for the row-permuted matrix; perm[r] is the original row now at position r.
                Matrix.MatrixDecompose(this.DoubleArray, out double[][] lum, out int[] perm);
                double[] b = new double[n];
                for (int i = 0; i < n; ++i)
                {
                    for (int j = 0; j < n; ++j)
                    {
                        // Builds P times the i-th unit vector: position j gets 1 exactly where
                        // original row i landed, so solving LU x = P e_i gives column i of the
                        // inverse.
                        b[j] = (i == perm[j] ? 1.0 : 0.0);
                    }

                    double[] x_i = Matrix.SolveLU(lum, b);
                    for (int j = 0; j < n; ++j)
                    {
                        // The solution is stored as column i, not row i, of result.
                        result[j][i] = x_i[j];
                    }
                }

                // The setter copies the jagged array into the new n x n storage.
                return new Matrix(n, n) { DoubleArray = result };
            }
        }


        /// <summary>
        /// The getter returns a new jagged copy, so changing it does not affect this matrix. The
        /// setter writes into the existing storage through the indexer and expects at least
        /// Dimension1 rows of Dimension2 entries; it never resizes.
        /// </summary>
        public double[][] DoubleArray
        {
            get {

                double[][] arrD = CreateDoubleArray(this.Dimension1, this.Dimension2);
                for (int i = 0; i < this.Dimension1; i++)
                {
                    for (int j = 0; j < this.Dimension2; j++)
                    {
                        arrD[i][j] = this[i, j];
                    }
                }
                return arrD;
            }
            set
            {
                for (int i = 0; i < this.Dimension1; i++)
                {
                    for (int j = 0; j < this.Dimension2; j++)
                    {
                        this[i, j] = value[i][j];
                    }
                }
            }
        }


        /// <summary>
        /// Allocates a rows x cols jagged array of zeros.
        /// </summary>
        private static double[][] CreateDoubleArray(int rows, int cols)
        {
            double[][] result = new double[rows][];
            for (int i = 0; i < rows; ++i)
            {
                result[i] = new double[cols];
            }

            return result;
        }


        /// <summary>
        /// Doolittle LU factorisation with partial pivoting of a copy of m, which must be n x n.
        /// For each column j the row with the largest absolute entry at or below the diagonal is
        /// swapped up, then the rows below are reduced and their multipliers stored in place.
        /// Returns +1 or -1, the sign of the row permutation, flipped on each swap.
        /// </summary>
        private static int MatrixDecompose(double[][] m, out double[][] lum, out int[] perm)
        {
            // This method, with different NAMES of the arguments changed for the sack of clarity, is based on:
            //
            // http://www.codeproject.com/Articles/566245/Inverse-of-a-Matrix-not-using-Gauss-Elimination
            //
            // https://en.wikipedia.org/wiki/LU_decomposition

            //https://en.wikipedia.org/wiki/LU_decomposition
            //Given A also allows one to solve multiple linear systems[3] = easily, as illustrated here. Suppose we need to solve the following three systems:
            //Ly_i = P2b_i
            //(i=1,2,3)
            //Ux_1 = y_1
            //Ux_2 = y_2
            //Ux_3 = y_3

            int toggle = 1;

            int n = m.Length;
            lum = CreateDoubleArray(n, n);

            for (int i = 0; i < n; ++i)
            {
                for (int j = 0; j < n; ++j)
                {
                    lum[i][j] = m[i][j];
                }
            }

            perm = new int[n];
            for (int i = 0; i < n; ++i)
            {
                perm[i] = i;
            }

            double factor;

            for (int j = 0; j < n - 1; ++j)
            {
                double maxVal = Math.Abs(lum[j][j]);
                int imax = j;

                for (int i = j + 1; i < n; ++i)
                {
                    double f = Math.Abs(lum[i][j]);
                    if (f > maxVal)
                    {
                        maxVal = f;
                        imax = i;
                    }
                }

                // Swapping whole row arrays also moves the multipliers already stored in earlier
                // columns, which keeps L consistent with perm.
                if (imax != j)
                {
                    double[] vector = lum[imax];
                    lum[imax] = lum[j];
                    lum[j] = vector;

                    int num = perm[imax];
                    perm[imax] = perm[j];
                    perm[j] = num;

                    toggle = -toggle;
                }

                factor = lum[j][j];

                // The pivot is the largest magnitude in its column, so a zero pivot means the
                // column is already zero below the diagonal and elimination is skipped.
                if (factor != 0.0)
                {
                    for (int i = j + 1; i < n; ++i)
                    {

                        double f = lum[i][j] / factor;

                        // The multiplier is kept in the eliminated position as the L entry.
                        lum[i][j] = f;

                        for (int kf = j + 1; kf < n; ++kf)
                        {
                            lum[i][kf] -= f * lum[j][kf];
                        }
                    }
                }
            }

            return toggle;
        }


        /// <summary>
        /// Solves L U x = b for one right-hand side in a copy, leaving b unchanged. Forward
        /// substitution needs no division because L has a unit diagonal; back substitution divides
        /// by each U diagonal entry.
        /// </summary>
        private static double[] SolveLU(double[][] luMatrix, double[] b)
        {
            int n = luMatrix.Length;
            double[] x = new double[n];

            b.CopyTo(x, 0);

            for (int i = 1; i < n; ++i)
            {
                double sum = x[i];
                for (int j = 0; j < i; ++j)
                {
                    sum -= luMatrix[i][j] * x[j];
                }
                x[i] = sum;
            }
            // The last unknown of U x = y starts the backward pass.
            x[n - 1] /= luMatrix[n - 1][n - 1];

            for (int i = n - 2; i >= 0; --i)
            {
                double sum = x[i];
                for (int j = i + 1; j < n; ++j)
                {
                    sum -= luMatrix[i][j] * x[j];
                }
                x[i] = sum / luMatrix[i][i];
            }
            return x;
        }


        /// <summary>
        /// Uses eps 1e-10 and at most 100 series terms.
        /// </summary>
        public static (Matrix, Matrix) ObtainDiscreteMatrices(Matrix a, Matrix b, double dt)
        {
            return Matrix.ObtainDiscreteMatrices(a, b, dt, 1.0E-10, 100);
        }


        /// <summary>
        /// Computes Ad = exp(a dt) and Bd = (integral from 0 to dt of exp(a t)) b by summing power
        /// series until two successive terms differ by at most eps in every entry for both, or imax
        /// terms have been added. a must be square with as many rows as b.
        /// </summary>
        public static (Matrix, Matrix) ObtainDiscreteMatrices(Matrix a, Matrix b, double dt, double eps, int imax)
        {
            /// Based on equ. (10) from
            /// Control Systems: Modelling and Analysis, TU Berlin 2014
            /// https://www.control.tu-berlin.de/menue/teaching/modelling_and_analysis_autom/parameter/en/

            Matrix I = UnitMatrix(a.Dimension1);

            bool finished = false;
            int n = 0;
            double denom = 1;
            // Both Ad and the running A term start at the zeroth term, the identity; Bd has no
            // zeroth term and starts at zero.
            Matrix A = new Matrix(I);
            Matrix Ad = new Matrix(I);
            // B holds the current Bd series term. Its shape is rows(a) x cols(b).
            Matrix B = new Matrix(a.Dimension1, b.Dimension2, 0);
            Matrix Bd = new Matrix(a.Dimension1, b.Dimension2, 0);

            for (n = 1; n <= imax && !finished; ++n)
            {
                // Keeps references to the previous terms; the operators build new matrices, so
                // these stay unchanged for the stop test and the Bd term.
                Matrix tmpA = A;
                Matrix tmpB = B;

                // denom is the step ratio dt/n, so A = A * a * denom turns the previous term into
                // the n-th term (a dt)^n/n!.
                denom = dt / n;
                A *= a * denom;
                Ad += A;

                // The Bd term uses the previous A term: (a dt)^(n-1)/(n-1)! times b times dt/n
                // equals a^(n-1) dt^n/n! b. With a = [[-1]], b = [[1]], dt = 0.1: after n = 1, Ad
                // = 0.9 and Bd = 0.1; after n = 2, Ad = 0.905 and Bd = 0.095.
                B = tmpA * b * denom;
                Bd += B;

                bool stopA = Matrix.IsStop(A, tmpA, eps);
                bool stopB = Matrix.IsStop(B, tmpB, eps);
                finished = (stopA && stopB);
            }

            return (Ad, Bd);
        }


        /// <summary>
        /// Copies a single-column matrix into a new Vector; null when there is more than one
        /// column.
        /// </summary>
        public Vector Vector
        {
            get
            {
                if (Dimension2 != 1) { return null; }
                Vector v = new Vector(Dimension1);
                for (int i = 0; i < Dimension1; i++)
                {
                    v[i] = _val[i, 0];
                }
                return v;
            }
        }


        /// <summary>
        /// Copies a single column into a new array of Dimension1 entries; null for any other column
        /// count.
        /// </summary>
        public static implicit operator double[](Matrix m)
        {
            if (m.Dimension2 != 1) { return null; }
            double[] v = new double[m.Dimension1];
            for (int i = 0; i < m.Dimension1; i++) { v[i] = m[i,0]; }
            return v;
        }


        #endregion Operators


        #region Others


        /// <summary>
        /// Renders each row as [v  v  ] with entries passed through Tune, so at most four
        /// significant digits and near-zero values as 0. A 2x2 matrix of 1, 2, 3, 4 becomes a
        /// newline, [[1  2  ], a newline, then a space and [3  4  ]] and a final newline.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Environment.NewLine + "[");

            for (int i = 0; i < Dimension1; ++i)
            {
                string p = (i == 0) ? String.Empty : " ";
                sb.Append(p + "[");

                for (int j = 0; j < Dimension2; ++j)
                {
                    sb.Append(String.Format("{0}  ", _val[i, j].Tune()));
                }

                p = (i == Dimension1 - 1) ? "]" : String.Empty;
                sb.Append("]" + p + Environment.NewLine);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Reads the numOfMatrixInFile-th matrix, counting from 1, in ToString's format: each pass
        /// finds the next [[ ... ]] block and, except on the last pass, cuts the text after it.
        /// Numbers fill the matrix row by row, cnt / Dimension2 giving the row and cnt % Dimension2
        /// the column; surplus numbers fall outside the bounds and are dropped, missing ones stay
        /// zero. Null when the file does not exist.
        /// </summary>
        public static Matrix FromTextFile(string path, int dimension1, int dimension2, int numOfMatrixInFile)
        {
            if (!File.Exists(path)) { return null; }
            string txt = File.ReadAllText(path);
            int j = 0, k = 0;

            for (int i = 0; i < numOfMatrixInFile; i++)
            {
                j = txt.IndexOf("[[");
                k = txt.IndexOf("]]") + 2;
                if (i + 1 < numOfMatrixInFile)
                {
                    txt = txt.Substring(k);
                }
            }
            // The span runs from just after "[[" through "]]". Brackets are stripped, then splitting
            // is on spaces only. Newline-joined tokens may fail TryParse and be skipped.
            string[] arr = txt.Substring(j + 2, (k - j - 2)).Replace("[", String.Empty).Replace("]", String.Empty).Split(' ');
            Matrix m = new Matrix(dimension1, dimension2);
            int cnt = 0;
            foreach (string s in arr)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    if (double.TryParse(s, out double d))
                    {
                        m[cnt / m.Dimension2, cnt % m.Dimension2] = d;
                        ++cnt;
                    }
                }
            }
            return m;
        }


        /// <summary>
        /// Writes v[i] onto the diagonal in place, 0 where v is null or too short, leaves
        /// off-diagonal entries alone and returns this for chaining. Only the first Dimension1
        /// diagonal positions are visited; those past Dimension2 are dropped by the indexer.
        /// </summary>
        public Matrix MakeDiag(params double[] v)
        {
            for (int i = 0; i < this.Dimension1; i++)
            {
                this[i, i] = (v != null && v.Length > i) ? v[i] : 0.0;
            }
            return this;
        }


        #endregion Others

    }
}
