/*
 * Declares an empty class that has no fields, members or behaviour.
 */
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
  class CodeSegment
  {
  }
}
