/*
 * Bit flags for arguments; Optional lets the parser accept a missing one.
 */
using System;

namespace Zalnovel.Platform
{
    [Flags]
    public enum CommandLineArgumentFlags
    {
        Value = 1,
        Optional = 2
    }
}
