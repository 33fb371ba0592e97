/*
 * A node in a tree of requirement groups, with a name, a prefix, a MetaText requirements list and
 * child groups. Children starts as an empty list.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    public class RequirementsDescriptor
    {
        public RequirementsDescriptor()
        {
            Children = new List<RequirementsDescriptor>();
        }

        public string Name { get; set; }

        public string Prefix { get; set; }

        public MetaTextLine RequirementsList { get; set; }

        public ICollection<RequirementsDescriptor> Children { get; set; }
    }
}
