/*
 * Splits one tab-separated assembly line into an instruction name and an argument. It then reports
 * how many bytes that instruction takes in the code segment, based on the name and, for push, on
 * whether the argument is a register or a global.
 */
namespace Zalnovel.Tools.Lisp.Optimizer
{
    internal class AsmInstruction
    {
        public string Name { get; set; }
        public string Argument { get; set; }
        public int Index { get; set; }

        internal void Parse(string p)
        {
            var stop = p.IndexOf('\t');
            // Only a tab after the first character splits the line, so "push\tx" gives Name "push"
            // and Argument "x", while a leading tab or no tab keeps the whole untrimmed line as
            // Name with an empty Argument.
            if (stop > 0)
            {
                Name = p.Substring(0, stop).Trim();
                Argument = p.Substring(stop + 1).Trim();
            }
            else
            {
                Name = p;
                Argument = "";
            }
        }

        internal int GetInstructionSize()
        {
            switch (Name)
            {
                case "push":
                    // push takes 2 bytes when its operand is a register or a global, and 5 bytes
                    // otherwise.
                    return Function.IsRegister(Argument) || Function.IsGlobal(Argument) ? 2 : 5;
                case "local":
                    return 2;
                case "pop":
                case "eq":
                case "cons":
                case "or":
                case "and":
                case "add":
                case "lhs":
                case "rhs":
                case "sub":
                case "mul":
                case "div":
                case "mod":
                case "throw":
                case "resend":
                case "get2g":
                case "peek":
                case "check":
                case "tobytes":
                case "tostring":
                case "tobcd":
                case "tohex":
                case "convert":
                case "append":
                    return 2;
                case "njump":
                case "cjump":
                case "jump":
                    return 3;
                case "call":
                case "scall":
                case "lds":
                case "message":
                case "transmit":
                case "argcopy":
                    return 5;
                case "inc":
                case "dec":
                    return 7;
                // Any name not listed above counts as a single byte.
                default:
                    return 1;
            }
        }
    }
}
