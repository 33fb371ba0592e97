/*
 * Matches a pattern tree against a line tree, binding placeholders written as <sm-...(name)> in
 * keys and values into a StructuralMatchResult. Literal pattern children are found by key in the
 * target and matched recursively; optional sections match only if present; node and variable
 * placeholders are matched positionally against whatever children remain. A name bound twice must
 * bind the same value both times, which links separate parts of one pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class StructuralMatch {
		const string SM_ANY = "<sm-*>";

		/// <summary>
		/// Tries the given node first and, when recursive, searches descendants depth first,
		/// returning the first match; each node attempt starts with a fresh result, so bindings
		/// from a failed attempt are dropped.
		/// </summary>
		public static StructuralMatchResult Match(MetaTextLine pattern, MetaTextLine root, bool recursive) {
			var result = new StructuralMatchResult();

			result.Node = root;

			if (Match(result, pattern, root)) {
				return result;
			}

			if (recursive) {
				foreach (var subNode in root.Nodes) {
					result = Match(pattern, subNode, true);
					if (result != null) {
						return result;
					}
				}
			}

			return null;
		}

		public static bool Match(StructuralMatchResult result, MetaTextLine pattern, MetaTextLine root) {
			if (!Match(pattern.Key, root.Key, result) || !Match(pattern.KeyValue, root.KeyValue, result)) {
				return false;
			}

			if (pattern.NodesCount == 1) {
				if (pattern.Nodes[0].Key.StartsWith("<sm-node(")) {
					// Strips the nine-character prefix and the closing ")>":
					// "<sm-node(Reaction1)>" has length 20 and yields Substring(9, 9), which is
					// Reaction1.
					var nodeName = pattern.Nodes[0].Key.Substring(9, pattern.Nodes[0].Key.Length - 1 - 9 - 1);
					return root.Nodes.Count == 1 && (Match(pattern.Nodes[0].KeyValue, root.Nodes[0].KeyValue, result) && result.TrySetNode(nodeName, root.Nodes[0]));
				}
				if (pattern.Nodes[0].Key.StartsWith("<sm-collection(")) {
					var collectionName = pattern.Nodes[0].Key.Substring(15, pattern.Nodes[0].Key.Length - 1 - 15 - 1);
					return result.TrySetCollection(collectionName, root.Nodes);
				}
			}

			var remains = new List<MetaTextLine>();
			var temp = new List<MetaTextLine>();

			foreach (var pn in pattern.Nodes) {
				var l = root.QueryNode(pn.Key);
				if (l != null) {
					if (!Match(result, pn, l)) {
						return false;
					}

					temp.Add(l);
				} else {
					if (pn.Key.StartsWith("<sm-optional-section(")) {
						var n = pn.Key.Substring(21, pn.Key.Length - 1 - 21 - 1);
						l = root.QueryNode(n);
						if (l != null) {
							if (!Match(result, pn, l)) {
								return false;
							}

							temp.Add(l);
						}
					} else if (pn.Key.StartsWith("<sm-node(") || pn.Key.StartsWith("<sm-variable(") || pn.Key.StartsWith("<sm-optional-section(")) {
						remains.Add(pn);
					} else {
						return false;
					}
				}
			}

			// Placeholders must cover exactly the children not matched by key, e.g. two
			// placeholders against three unmatched children fail, and they pair with those
			// children in order.
			if (remains.Count > 0) {
				var filterNodes = FilterNodes(root.Nodes, temp);
				if (remains.Count != filterNodes.Count) {
					return false;
				}

				int index = 0;
				foreach (var remain in remains) {
					if (remain.Key.StartsWith("<sm-node(")) {
						var nodeName = remain.Key.Substring(9, remain.Key.Length - 1 - 9 - 1);
						if(!Match(remain.KeyValue, filterNodes[index].KeyValue, result) || !result.TrySetNode(nodeName, filterNodes[index])) {
							return false;
						}
						index++;
					} else if (remain.Key.StartsWith("<sm-variable(")) {
						if (!Match(result, remain, filterNodes[index])) {
							return false;
						}
						index++;
					} else {
						return false;
					}
				}
				return true;
			}
			return true;
		}

		static List<MetaTextLine> FilterNodes(IEnumerable<MetaTextLine> l, ICollection<MetaTextLine> toRemove) {
			var result = new List<MetaTextLine>();
			foreach (var item in l) {
				if (!toRemove.Contains(item)) {
					result.Add(item);
				}
			}
			return result;
		}

		/// <summary>
		/// Compares one key or value: equal text, the &lt;sm-*&gt; wildcard, a variable binding, or
		/// an optional section, which matches only the name inside its brackets.
		/// </summary>
		static bool Match(string p1, string p2, StructuralMatchResult result) {
			if (p1 == p2) {
				return true;
			}
			if (p1 == SM_ANY) {
				return true;
			}
			if (p1.StartsWith("<sm-variable(")) {
				var vName = p1.Substring(13, p1.Length - 1 - 13 - 1);
				return result.TrySetVariable(vName, p2);
			}
			if (p1.StartsWith("<sm-optional-section(")) {
				var vName = p1.Substring(21, p1.Length - 1 - 1 - 21);
				return vName == p2;
			}

			return false;
		}
	}
}
