namespace Zalnovel.Tools.Lisp.Optimizer
{
    // коды операций виртуальной машины; не пересекаются с литеральными кодами,
    // которые Function.GenerateByteCode пишет напрямую (3, 5, 6, 7, 12, 24, 34)
    enum ByteOp : byte
    {
        /// <summary>
        /// Values run from 64 upward in declaration order, ending with ARGCOPY at 113, so inserting
        /// or reordering members changes emitted bytes.
        /// </summary>
        RET = 64, LOCL, POP, POP2G, PEEK, PUSH, PUSHG, THROW, MOV, MSGL,
        GET, POPUP, CALL, SEND, JUMP, NJUMP, CJUMP, EQUALS, LENGTH, CALLS,
        LOAD, END, RSEND, RSENDG, GET2G, ADD, SUB, MUL, DIV, MOD,
        AND, OR, CHK, CHKG, TRANSMIT, GE, GR, LE, LS, TOBYTES,
        TOINT, LHS, RHS, TOBCD, NOT, CONVERT, TOSTRING, TOHEX, CCAT, ARGCOPY
    }
}
