/*
 * Tries every rule, in the order added, against each given node itself without descending into
 * children, and returns how many TryFire calls succeeded in total.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class Transformator {
		readonly List<IStructureTransformationRule> FRules = new List<IStructureTransformationRule>();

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
			return result;
		}

		public int Fire(IEnumerable<MetaTextLine> nodes) {
			int result = 0;

			foreach (var node in nodes) {
				result += Fire(node);
			}

			return result;
		}
	}
}
