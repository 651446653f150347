/*
 * A matrix counts as valid only when non-null with both dimensions positive.
 */
namespace IL.MatrixCalc
{
    public static class MatrixEx
    {
        public static bool IsValid(this Matrix m)
        {
            return (((object)m != null) && (m.Dimension1 > 0) && (m.Dimension2 > 0));
        }
    }
}
