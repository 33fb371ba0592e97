/*
 * Base rule that fetches its pattern from GetPattern once, caches it, matches it against the given
 * node only, not its descendants, and on success passes the bindings to Fire, whose result TryFire
 * returns.
 */
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class StructureTransformationRule : IStructureTransformationRule {
		MetaTextLine FPattern;

		/// <summary>
		/// используется для прочтения паттерна, к которому прометтся выполнение правила.
		/// </summary>
		public virtual MetaTextLine GetPattern() {
			return null;
		}

		public virtual bool Fire(MetaTextLine root, StructuralMatchResult match) {
			return false;
		}

		public bool TryFire(MetaTextLine root) {
			if (FPattern == null) {
				FPattern = GetPattern();
			}

			var match = StructuralMatch.Match(FPattern, root, false);
			if (match != null) {
				return Fire(root, match);
			}

			return false;
		}
	}
}
