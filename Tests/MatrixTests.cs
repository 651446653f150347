using System;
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
    }
}
