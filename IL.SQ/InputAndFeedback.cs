/*
 * Holds an input vector and a feedback matrix together, keeping both exactly as the constructor
 * receives them.
 */
using IL.MatrixCalc;


// ReSharper disable once CheckNamespace
namespace IL.SQ
{
    class InputAndFeedback
    {
        public Vector Input { get; set; }
        public Matrix Feedback { get; set; }

        public InputAndFeedback(Vector input, Matrix feedback)
        {
            Input = input;
            Feedback = feedback;
        }
    }
}
