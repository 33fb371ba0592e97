/*
 * Collects the bindings of one structural match: the matched node, variable strings, child
 * collections and named nodes. Each TrySet method binds a name on first use and afterwards
 * succeeds only when the new value equals the bound one, comparing strings by value, nodes with ==
 * and collections element by element with SequenceEqual. The query methods use the dictionary
 * indexer, so an unbound name throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	/*
	 <sm-node(c0)> <5>
	  <sm-variable(v0)> <>
		<sm-node(c1)> <>

	 */
	public class StructuralMatchResult {
		public MetaTextLine Node { get; set; }

		public Dictionary<string, string> Parameters { get; set; }

		public Dictionary<string, IList<MetaTextLine>> Collections { get; set; }

		public Dictionary<string, MetaTextLine> NamedNodes { get; set; }

		public StructuralMatchResult() {
			Parameters = new Dictionary<string, string>();
			Collections = new Dictionary<string, IList<MetaTextLine>>();
			NamedNodes = new Dictionary<string, MetaTextLine>();
		}

		internal bool TrySetVariable(string variable, string value) {
			string current;
			if (Parameters.TryGetValue(variable, out current)) {
				return current == value;
			}
			Parameters.Add(variable, value);
			return true;
		}

		internal bool TrySetCollection(string variable, IList<MetaTextLine> value) {
			IList<MetaTextLine> current;
			if (Collections.TryGetValue(variable, out current)) {
				return current.SequenceEqual(value);
			}
			Collections.Add(variable, value);
			return true;
		}

		public string QueryPropertyValue(string p) {
			return Parameters[p];
		}

		internal bool TrySetNode(string variable, MetaTextLine value) {
			MetaTextLine current;
			if (NamedNodes.TryGetValue(variable, out current)) {
				return current == value;
			}
			NamedNodes.Add(variable, value);
			return true;
		}

		public MetaTextLine QueryNamedNode(string p) {
			return NamedNodes[p];
		}
	}
}
