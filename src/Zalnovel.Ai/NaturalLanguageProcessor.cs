/*
 * Declares an internal class with no members, so it carries no behavior.
 */
namespace Zalnovel.Ai {
	class NaturalLanguageProcessor {

	}
}
