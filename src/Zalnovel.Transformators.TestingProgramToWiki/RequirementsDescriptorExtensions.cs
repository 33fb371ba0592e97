/*
 * Extension methods that load a tree of requirement groups from nested folders and render it into
 * the wiki document. A requirement id is the group prefix, a hyphen and the requirement key;
 * WriteSection matches it against test requirements, and DrawRequirementsList matches it against
 * the product's requirement set. Both render methods first run a recursive check on whether
 * anything in a subtree matches, so empty branches produce no output.
 */
using Zalnovel.Diagnostics;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Parsing;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnovel.Transformators.TestingProgramToWiki
{
    public static class RequirementsDescriptorExtensions
    {
        /// <summary>
        /// Replaces any existing children, recursing into each subfolder before reading this
        /// folder's own file. A folder without requirements.utx keeps its name, prefix and list
        /// unset; when the file exists, its Group and Prefix nodes are dereferenced and must be
        /// present.
        /// </summary>
        public static void Load(
                this RequirementsDescriptor descriptor,
                string root)
        {
            descriptor.Children.Clear();

            foreach (var dir in Directory.GetDirectories(root))
            {
                var child = new RequirementsDescriptor();
                descriptor.Children.Add(child);
                child.Load(dir);
            }

            if (File.Exists(root + Path.DirectorySeparatorChar + "requirements.utx"))
            {
                var tree = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "requirements.utx", null);
                descriptor.RequirementsList = tree.QueryNode("Requirements");
                descriptor.Name = tree.QueryNode("Group").KeyValue;
                descriptor.Prefix = tree.QueryNode("Prefix").KeyValue;
            }

        }

        /// <summary>
        /// Embeds each test under the first requirement that references it, walking a group's own
        /// requirements before its children, and removes it from descriptors so a test tied to
        /// several requirements appears once. Because HaveTest checks the shrinking list, a group
        /// whose tests were all taken earlier gets no heading.
        /// </summary>
        public static void WriteSection(
                this RequirementsDescriptor descriptor, 
                TextWriter w, 
                List<TestDescriptor> descriptors)
        {
            if (descriptor.HaveTest(descriptors))
            {
                if (!string.IsNullOrEmpty(descriptor.Name))
                    w.WriteLine("==== {0} ====", descriptor.Name);

                if (descriptor.RequirementsList != null)
                {
                    var tree = descriptor.RequirementsList;
                    foreach (var child in tree.Nodes)
                    {
                        // For example, prefix RQ and key 12 give RQ-12.
                        var tds = FindByTag(descriptors, descriptor.Prefix + '-' + child.Key);
                        foreach (var td in tds)
                        {
                            w.WriteLine("{0}section>ulr:productlist:testcases:{1}&noeditbtn{2}", "{{", td.Id, "}}");
                            // Removing here does not disturb the loop, which enumerates the
                            // separate tds list.
                            descriptors.Remove(td);
                        }
                    }
                }
                foreach (var child in descriptor.Children)
                    child.WriteSection(w, descriptors);
            }
        }

        /// <summary>
        /// True when any child subtree, checked first, or this group's own requirements match at
        /// least one test.
        /// </summary>
        private static bool HaveTest(
            this RequirementsDescriptor descriptor,
            List<TestDescriptor> descriptors)
        {
            foreach (var child in descriptor.Children)
                if (child.HaveTest(descriptors))
                    return true;

            if (descriptor.RequirementsList != null)
            {
                var tree = descriptor.RequirementsList;
                foreach (var child in tree.Nodes)
                {
                    var tds = FindByTag(descriptors, descriptor.Prefix + '-' + child.Key);
                    if (tds.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Exact comparison with the test's requirement strings; nothing is trimmed here.
        /// </summary>
        private static IList<TestDescriptor> FindByTag(
                IEnumerable<TestDescriptor> descriptors, 
                string s)
        {
            var ret = new List<TestDescriptor>();

            foreach (var td in descriptors)
            {
                if (td.Requirements.Contains(s))
                    ret.Add(td);
            }

            return ret;
        }


        /// <summary>
        /// Joins the trimmed Value of each Details child with the wiki line break \\ and a newline,
        /// then trims trailing whitespace, so lines a and b give a\\, a newline, then b\\; with no
        /// Details node the result is empty.
        /// </summary>
        private static string GetDetails(MetaTextLine l)
        {
            var details = l.QueryNode("Details");
            if (details != null)
            {
                var builder = string.Empty;
                foreach (var detail in details.Nodes)
                {
                    builder = builder + detail.Value.Trim() + @"\\" + Environment.NewLine;
                }
                return builder.TrimEnd(Array.Empty<char>());
            }

            return string.Empty;
        }

        //draw out requiremnts list
        public static void DrawRequirementsList(
            this RequirementsDescriptor descriptor, 
            TextWriter w, 
            HashSet<string> rqlist,
            int offset)
        {
            // Rows use a 15-column layout: offset narrow blank cells indent a row, and a colspan
            // of 15 minus the indent fills the rest. At offset 1, a group row has one blank cell
            // and colspan 14, its requirements two and 13, and their details three and 12.
            // Children are drawn one level deeper.
            if (descriptor.HaveRequirement(rqlist))
            {
                if (!string.IsNullOrEmpty(descriptor.Name))
                {
                    w.WriteLine("|-");
                    for (var i = 0; i < offset; i++)
                        w.WriteLine(@"!style = ""background-color: #FFFFFF; border: 0px solid white; width:10px;"" | ");
                    w.WriteLine(@"|colspan = ""{0}"" style = ""background-color: #FFFFFF; border: 0px solid white;"" | **{1}**",
                        15 - offset, descriptor.Name);
                }

                if (descriptor.RequirementsList != null)
                {
                    var tree = descriptor.RequirementsList;
                    foreach (var child in tree.Nodes)
                    {
                        if (rqlist.Contains(descriptor.Prefix + '-' + child.Key))
                        {
                            w.WriteLine("|-");
                            for (var i = 0; i < offset+1; i++)
                                w.WriteLine(@"!style = ""background-color: #FFFFFF; border: 0px solid white; width:10px;"" | ");
                            w.WriteLine(@"|colspan = ""{0}"" style = ""background-color: #FFFFFF; border: 0px solid white;"" | [[ulr:productlist:requirements:{1}]]",
                                15 - offset-1, descriptor.Prefix + '-' + child.Key);
                            
                            var details = GetDetails(child);
                            // The details row is skipped only when the joined details equal the
                            // requirement's value followed by \\, as when a single detail line
                            // repeats the value.
                            if (details.Trim() != child.KeyValue + @"\\")
                            {
                                w.WriteLine("|-");
                                for (var i = 0; i < offset + 2; i++)
                                    w.WriteLine(@"!style = ""background-color: #FFFFFF; border: 0px solid white; width:10px;"" | ");

                                w.WriteLine(@"|colspan = ""{0}"" style = ""background-color: #FFFFFF; border: 0px solid white;"" | {1}",
                                    15 - offset - 2, details);
                            }
                        }
                    }
                }
                foreach (var child in descriptor.Children)
                    child.DrawRequirementsList(w, rqlist, offset+1);
            }
        }

        /// <summary>
        /// Same recursion as HaveTest, but a match means the prefixed id is in rqlist.
        /// </summary>
        private static bool HaveRequirement(
            this RequirementsDescriptor descriptor,
            ICollection<string> rqlist)
        {
            foreach (var child in descriptor.Children)
                if (child.HaveRequirement(rqlist))
                    return true;

            if (descriptor.RequirementsList != null)
            {
                var tree = descriptor.RequirementsList;
                foreach (var child in tree.Nodes)
                {
                    if (rqlist.Contains(descriptor.Prefix + '-' + child.Key))
                        return true;
                }
            }
            return false;
        }
    }
}
