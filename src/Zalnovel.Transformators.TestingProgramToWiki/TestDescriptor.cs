/*
 * A test file's fields: Id and Name carry index selectors for position 0, followed by Stage, Tags,
 * Requirements and a Variants subtree. Name hides Descriptor's own Name.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    /*
     * Файл теста: первая строка "Идентификатор : Название", далее Stage, Tags, Requirements, Variants
     */
    public class TestDescriptor : Descriptor
    {
        [KeyNameByIndexSelector(0)]
        public string Id { get; set; }

        [KeyValueByIndexSelector(0)]
        public new string Name { get; set; }

        public string Stage { get; set; }

        public ICollection<string> Tags { get; set; }

        public ICollection<string> Requirements { get; set; }

        public MetaTextLine Variants { get; set; }
    }
}
