/*
 * Validates a line tree against a pattern tree whose node values pick a check: Explicit, Any,
 * Denied or Collection. Check dispatches on that value and recurses through Structure children,
 * while Match tests keys and values by literal text, quoted text, regex or a handler hook.
 * Problems go to the reporter, Error taking precedence over Warning, and the Explicit and
 * Collection checks return true even after reporting, so the reporter carries the outcome.
 */
using System;
using System.Linq;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Ai {
	public class PatternValidator {
		/// <summary>
		/// A null pattern passes; an unrecognized pattern value fails without reporting anything.
		/// </summary>
		public bool Check(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter) {
			if (pattern == null) {
				return true;
			}

			switch (pattern.KeyValue) {
				case "Explicit": {
					return CheckExplicitStructure(pattern, root, reporter);
				}
				case "Any": {
					return true;
				}
				case "Denied": {
					if (root.NodesCount == 0) {
						return true;
					}

					foreach (var line in root.Nodes) {
						ReportMessage(pattern, line, reporter);
					}

					return false;
				}
				case "Collection": {
					return CheckCollection(pattern, root, reporter);
				}
			}

			return false;
		}

		/// <summary>
		/// Base returns false, so a "handler:" pattern never matches unless a subclass overrides
		/// this.
		/// </summary>
		protected virtual bool CallHandler(string handler, MetaTextLine root, MetaTextSelectionMode mode, IMetaTextLoggingStream reporter) {
			return false;
		}

		/// <summary>
		/// Each child is validated against the first variation that accepts it, and a child
		/// accepted by none is reported with the collection pattern's message.
		/// </summary>
		bool CheckStructuresCollection(MetaTextLine pattern, MetaTextLine variations, MetaTextLine root, IMetaTextLoggingStream reporter) {
			foreach (var line in root.Nodes) {
				var variation = FindVariation(variations, line, reporter);
				if (variation == null) {
					ReportMessage(pattern, line, reporter);
				} else {
					var structure = variation.QueryNode("Structure");
					Check(structure, line, reporter);
				}
			}

			return true;
		}

		/// <summary>
		/// A missing ItemName or ItemValue accepts anything, so a variation with neither matches
		/// every line and hides those after it.
		/// </summary>
		private MetaTextLine FindVariation(MetaTextLine variations, MetaTextLine l, IMetaTextLoggingStream reporter) {
			foreach (var variation in variations.Nodes) {
				var key = variation.QueryNode("ItemName");
				var keyValue = variation.QueryNode("ItemValue");

				if (key != null && !Match(l, MetaTextSelectionMode.Key, key.KeyValue, reporter)) {
					continue;
				}

				if (keyValue != null && !Match(l, MetaTextSelectionMode.Value, keyValue.KeyValue, reporter)) {
					continue;
				}

				return variation;
			}

			return null;
		}

		/// <summary>
		/// Each failing ItemName or ItemValue is reported with that node's own message and
		/// selection mode; a missing Structure passes.
		/// </summary>
		bool CheckCollection(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter) {
			var variation = pattern.QueryNode("ItemVariations");
			if (variation != null) {
				return CheckStructuresCollection(pattern, variation, root, reporter);
			}

			var key = pattern.QueryNode("ItemName");
			var keyValue = pattern.QueryNode("ItemValue");
			var structure = pattern.QueryNode("Structure");

			foreach (var line in root.Nodes) {
				if (key != null && !Match(line, MetaTextSelectionMode.Key, key.KeyValue, reporter)) {
					ReportMessage(key, line, reporter, MetaTextSelectionMode.Key);
				}
				if (keyValue != null && !Match(line, MetaTextSelectionMode.Value, keyValue.KeyValue, reporter))
					ReportMessage(keyValue, line, reporter, MetaTextSelectionMode.Value);

				Check(structure, line, reporter);
			}

			// A numeric MinCount above the child count is reported once on the parent, e.g.
			// MinCount 3 with two children; non-numeric text is ignored.
			var minCount = pattern.QueryNode("MinCount");
			if (minCount != null) {
				int value;
				if (int.TryParse(minCount.KeyValue, out value) && root.Nodes.Count < value) {
					ReportMessage(minCount, root, reporter);
				}
			}

			return true;
		}

		/// <summary>
		/// A pattern with neither Error nor Warning produces no message; QuickFix, if present, is
		/// turned into an action by GetQuickFix.
		/// </summary>
		void ReportMessage(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter, MetaTextSelectionMode mode = MetaTextSelectionMode.Key) {
			var r = pattern.QueryNode("Error");
			if (r != null) {
				var fix = pattern.QueryNode("QuickFix");
				if (fix != null) {
					reporter.RegisterMessage(Severity.Error, mode, root, GetErrorText("Error", r.KeyValue), GetQuickFix(fix.KeyValue, root));
				} else {
					reporter.RegisterMessage(Severity.Error, mode, root, GetErrorText("Error", r.KeyValue));
				}
			} else {
				r = pattern.QueryNode("Warning");
				if (r != null) {
					var fix = pattern.QueryNode("QuickFix");
					if (fix != null) {
						reporter.RegisterMessage(Severity.Warning, mode, root, GetErrorText("Warning", r.KeyValue), GetQuickFix(fix.KeyValue, root));
					} else {
						reporter.RegisterMessage(Severity.Warning, mode, root, GetErrorText("Warning", r.KeyValue));
					}
				}				
			}
		}

		/// <summary>
		/// Claimed children go into fired so that no root child satisfies two entries; every child
		/// left unclaimed is then reported with the Explicit pattern's message.
		/// </summary>
		bool CheckExplicitStructure(MetaTextLine pattern, MetaTextLine root, IMetaTextLoggingStream reporter) {
			var fired = new System.Collections.Generic.List<MetaTextLine>();

			foreach (var line in pattern.Nodes) {
				if (line.Key == "Error" || line.Key == "Warning" || line.Key == "QuickFix") {
					continue;
				}
				var sub = CheckNode(line, root, fired, reporter);
				if (sub != null) {
					fired.Add(sub);
				}
			}

			foreach (var line in root.Nodes) {
				if (!fired.Contains(line)) {
					ReportMessage(pattern, line, reporter);
				}
			}

			return true;
		}

		/// <summary>
		/// An entry must have a Name child. A missing match is reported on the parent only when the
		/// entry's value is Mandatory; a found child gets its Value checked, its Marker and Region
		/// registered at its Index, and its Structure validated.
		/// </summary>
		private MetaTextLine CheckNode(MetaTextLine p, MetaTextLine root, System.Collections.Generic.List<MetaTextLine> fired, IMetaTextLoggingStream reporter) {
			var name = p.QueryNode("Name");
			var match = Select(root, name.KeyValue, fired);
			if (match == null) {
				if (p.KeyValue == "Mandatory") {
					ReportMessage(p, root, reporter);
				}
				return null;
			}

			var value = p.QueryNode("Value");
			if (value != null && !Match(match, MetaTextSelectionMode.Value, value.KeyValue, reporter)) {
				ReportMessage(value, match, reporter, MetaTextSelectionMode.Value);
			}
			var marker = p.QueryNode("Marker");
			if (marker != null) {
				reporter.RegisterMarker(match.Index, marker.KeyValue);
			}

			var region = p.QueryNode("Region");
			if (region != null) {
				reporter.RegisterRegion(match.Index, region.KeyValue);
			}

			var structure = p.QueryNode("Structure");
			if (structure != null) {
				Check(structure, match, reporter);
			}

			return match;
		}

		const string HANDLER_PREFIX= "handler:";

		const string REGEX_PREFIX = "regex:";

		/// <summary>
		/// Order of tests: "*", the handler prefix, exact text, text with surrounding quotes
		/// removed, then a regex prefix; so regex:^Item written in quotes loses the quotes and
		/// ^Item is tested through RegexCache.
		/// </summary>
		bool Match(MetaTextLine root, MetaTextSelectionMode mode, string pattern, IMetaTextLoggingStream reporter) {
			if (pattern == "*") {
				return true;
			}

			if (pattern.StartsWith(HANDLER_PREFIX)) {
				var handler = pattern.Substring(HANDLER_PREFIX.Length);
				return CallHandler(handler, root, mode, reporter);
			}

			switch (mode) {
				case MetaTextSelectionMode.Key: {
					if (root.Key == pattern) {
						return true;
					}
					pattern = SimplifyString(pattern);
					if (root.Key == pattern) {
						return true;
					}
					return pattern.StartsWith(REGEX_PREFIX) && RegexCache.Match(pattern.Substring(REGEX_PREFIX.Length), root.Key);
				}

				case MetaTextSelectionMode.Value: {
					if (root.KeyValue == pattern) {
						return true;
					}
					pattern = SimplifyString(pattern);
					if (root.KeyValue == pattern) {
						return true;
					}
					return pattern.StartsWith(REGEX_PREFIX) && RegexCache.Match(pattern.Substring(REGEX_PREFIX.Length), root.KeyValue);
				}
			}

			return false;
		}

		/// <summary>
		/// Only a single enclosing pair of quotes is removed.
		/// </summary>
		static string SimplifyString(string pattern) {
			if (pattern.StartsWith("\"") && pattern.EndsWith("\"")) {
				return pattern.Substring(1, pattern.Length - 2);
			}
			return pattern;
		}

		/// <summary>
		/// A direct key lookup is used only if that child is unclaimed; otherwise a regex pattern
		/// takes the first unclaimed child, in order, whose key matches, and any other pattern
		/// yields null.
		/// </summary>
		static MetaTextLine Select(MetaTextLine root, string pattern, System.Collections.Generic.List<MetaTextLine> fired) {
			var key = root.QueryNode(pattern);
			if (key != null && !fired.Contains(key)) {
				return key;
			}

			pattern = SimplifyString(pattern);

			if (pattern.StartsWith(REGEX_PREFIX)) {
				var rx = RegexCache.QueryExpression(pattern.Substring(REGEX_PREFIX.Length));

				foreach (var line in root.Nodes) {
					if (!fired.Contains(line) && rx.IsMatch(line.Key)) {
						return line;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the kind's first letter, e.g. kind Error and code 12 give [E12].
		/// </summary>
		public virtual string GetErrorText(string kind, string code) {
			return "[" + kind.Substring(0, 1) + code + "]";
		}

		public virtual IQuickFixAction GetQuickFix(string code, MetaTextLine root) {
			return null;
		}
	}
}
