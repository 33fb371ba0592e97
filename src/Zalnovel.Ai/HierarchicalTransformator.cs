/*
 * Applies every registered rule, in the order added, to a node and then recursively to each child,
 * depth first, and returns how many rule firings succeeded across the whole subtree.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class HierarchicalTransformator {
		private readonly List<IStructureTransformationRule> FRules = new List<IStructureTransformationRule>();

		public void AddRule(IStructureTransformationRule rule) {
			FRules.Add(rule);
		}

		public int Fire(MetaTextLine root) {
			int result = 0;

			foreach (var rule in FRules) {
				if (rule.TryFire(root)) {
					result++;
				}
			}

			foreach (var subNode in root.Nodes) {
				result += Fire(subNode);
			}

			return result;
		}

	}
}
