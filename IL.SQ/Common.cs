/*
 * Declares enums for logging detail levels and for output kinds.
 */
using System;
using static System.Math;

namespace IL.SQ
{
    public enum LogLevels
    {
        Full,
        Short,
        None
    }

    public enum OutputType
    {
        Time,
        Control,
        State
    }
}
