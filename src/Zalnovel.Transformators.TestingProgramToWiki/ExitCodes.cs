/*
 * Exit codes: 0, 1 and 2, plus a separate range starting at 0x70000000.
 */
namespace Zalnovel.Transformators.TestingProgramToWiki
{
    internal enum ExitCodes
    {
        Ok = 0,
        InvalidProductDescriptor,
        InvalidTestCasesFolder,
        UnknownError = 0x70000000,
        CommandLineArgumentsParsingError = 0x70000001
    }
}
