using System;
using System.IO;
using IL.MatrixCalc;
using Xunit;

namespace Tests
{
    public class MatrixTests
    {
        [Fact]
        public void InvOfMatrixThatNeedsRowSwapGivesUnitMatrix()
        {
            // The zero in the first pivot position forces LU to swap rows.
            Matrix m = new Matrix(3, 3) { DoubleArray = new[] { new[] { 0.0, 2, 1 }, new[] { 1.0, 1, 0 }, new[] { 2.0, 0, 1 } } };

            Matrix product = m * m.Inv;

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Assert.Equal(i == j ? 1.0 : 0.0, product[i, j], 12);
                }
            }
        }

        [Fact]
        public void ObtainDiscreteMatricesFollowsExactDiscretisation()
        {
            var (f, h) = Matrix.ObtainDiscreteMatrices(new Matrix(2, 2) { [0, 1] = 1.0 }, new Matrix(2, 1) { [1, 0] = 1.0 }, 0.1);

            Assert.Equal(0.1, f[0, 1], 12);
            Assert.Equal(0.005, h[0, 0], 12);
            Assert.Equal(0.1, h[1, 0], 12);

            var (f1, h1) = Matrix.ObtainDiscreteMatrices(new Matrix(1, 1, -1.0), new Matrix(1, 1, 1.0), 0.5);

            Assert.Equal(Math.Exp(-0.5), f1[0, 0], 9);
            Assert.Equal(1 - Math.Exp(-0.5), h1[0, 0], 9);
        }

        [Fact]
        public void FromTextFileReadsEachMatrixWrittenByToString()
        {
            var m1 = new Matrix(2, 3) { DoubleArray = new[] { new[] { 1.0, -2, 3 }, new[] { 4.5, 5, -6.25 } } };
            var m2 = new Matrix(2, 3) { DoubleArray = new[] { new[] { 7.0, 8, 9 }, new[] { -10.0, 11, 12 } } };
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "first" + m1 + "second" + m2);

            Assert.True(Matrix.FromTextFile(path, 2, 3, 1) == m1);
            Assert.True(Matrix.FromTextFile(path, 2, 3, 2) == m2);
        }

        [Fact]
        public void TuneRoundsNegativeValuesAsTheirMagnitude()
        {
            Assert.Equal(2.007, 2.00723.Tune());
            Assert.Equal(-2.007, (-2.00723).Tune());
            Assert.Equal(1235, 1234.5678.Tune());
            Assert.Equal(-1235, (-1234.5678).Tune());
        }
    }
}
