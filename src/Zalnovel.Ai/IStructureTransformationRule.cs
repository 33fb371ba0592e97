/*
 * Contract for a rule applied to the root of a MetaTextLine tree; TryFire returns a bool.
 */
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public interface IStructureTransformationRule {
		bool TryFire(MetaTextLine root);
	}
}
