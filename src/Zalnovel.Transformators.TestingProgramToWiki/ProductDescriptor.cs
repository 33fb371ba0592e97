/*
 * A Descriptor that adds a set of requirement strings.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    public class ProductDescriptor : Descriptor
    {
        public HashSet<string> Requirements { get; set; }
    }
}
