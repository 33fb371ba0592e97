/*
 * Process exit codes; success, zero, is the only code defined.
 */
namespace Zalnovel.Tools.HCL
{
  enum ExitCodes
  {
    SUCCESS = 0
  }
}
