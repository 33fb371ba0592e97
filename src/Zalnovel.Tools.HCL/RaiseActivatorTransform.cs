/*
 * Defines rewrite rules for the StructuralMatch transformation machinery. Most patterns are a
 * single Send or Raise line, and their Fire methods edit the matched node in place: setting its
 * Value to Raise, moving the activator value into a new child, or trimming a four-character value.
 * Two larger rules, mirror images in their False and True branches, recognize a Verify node with
 * two branches sharing source, activator and parameter, and call Clear on the activator node of
 * the second branch.
 */
using Zalnovel.Ai;
using Zalnovel.Model;
namespace Zalnovel.Tools.HCL {
	class RaiseActivatorTransform : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			return new MetaTextLine(0, "Raise : ?activator");
		}
		/// <summary>
		/// Empties the value and adds an empty-valued child named ?activator; always reports
		/// success once matched.
		/// </summary>
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			root.KeyValue = "";
			root.AddChildren("?activator", "");
			return true;
		}
	}
	class SentToTargetTransform : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			return new MetaTextLine(0, "Send : ?activator.TargetId");
		}
		/// <summary>
		/// The patterns of the three Send rules contain no placeholders, so each fires only on its
		/// exact text, then sets Value to Raise and reports success.
		/// </summary>
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			root.Value = "Raise";
			return true;
		}
	}
	class SentSelfTargetTransform : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			return new MetaTextLine(0, "Send : <Self>");
		}
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			root.Value = "Raise";
			return true;
		}
	}
	class SentSelfTargetTransform2 : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			return new MetaTextLine(0, "Send : $Z");
		}
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			root.Value = "Raise";
			return true;
		}
	}
	class MinimizeVerificationsTransform : StructureTransformationRule {
		//Handler: *
		//	Verify
		//		0 ?From
		//		 ?Activator ?Generation
		//			 ?Param False
		//		 Reaction1 *
		//		 Set optional
		//			 c11
		//		 Store optional
		//			 c12
		//		1 ?From
		//		 ?Activator ?Generation
		//			 ?Param True
		//		 Reaction2 *
		//		 Set optional
		//			 c21
		//		 Store optional
		//			 c22
		public override MetaTextLine GetPattern() {
			// Handler binds any root key; Verify is found by key and must hold branches 0 and 1,
			// whose shared From, Activator, Generation and Param variables force both branches to
			// agree, while Param's value must be False in branch 0 and True in branch 1.
			var r = new MetaTextLine(0, "<sm-variable(Handler)>: <sm-*>");
			var v = r.AddChildren("Verify", "");
			var t0 = v.AddChildren("0", "<sm-variable(From)>");
			var g0 = t0.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
			var p0 = g0.AddChildren("<sm-variable(Param)>", "False");
			// Besides the optional Set and Store sections, each branch needs exactly two other
			// children, matched in order: the first becomes the activator node, the second the
			// named reaction node with any value.
			var n0 = t0.AddChildren("<sm-node(Reaction1)>", "<sm-*>");
			var s0 = t0.AddChildren("<sm-optional-section(Set)>", "<sm-*>");
			var c0 = s0.AddChildren("<sm-collection(c11)>", "");
			var o0 = t0.AddChildren("<sm-optional-section(Store)>", "<sm-*>");
			var s01 = o0.AddChildren("<sm-collection(c12)>", "");

			var t1 = v.AddChildren("1", "<sm-variable(From)>");
			var g1 = t1.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
			var p1 = g1.AddChildren("<sm-variable(Param)>", "True");
			var n1 = t1.AddChildren("<sm-node(Reaction2)>", "<sm-*>");
			var s1 = t1.AddChildren("<sm-optional-section(Set)>", "<sm-*>");
			var c1 = s1.AddChildren("<sm-collection(c21)>", "");
			var o1 = t1.AddChildren("<sm-optional-section(Store)>", "<sm-*>");
			var s11 = o1.AddChildren("<sm-collection(c22)>", "");

			return r;
		}
		/// <summary>
		/// Starts from Reaction2's parent, branch 1, looks up its child keyed by the bound
		/// activator name, and calls Clear on it only when it has exactly one child, the Param
		/// line; otherwise no firing is counted.
		/// </summary>
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			var r2 = match.QueryNamedNode("Reaction2");
			if (r2 == null) {
				return false;
			}

			var activator = match.QueryPropertyValue("Activator");
			var inhibitor = r2.Parent.QueryNode(activator);
			if (inhibitor == null) {
				return false;
			}
			if (inhibitor.Nodes.Count != 1) {
				return false;
			}

			inhibitor.Clear();

			return true;
		}
	}
	/// <summary>
	/// Same as the rule above with the branch values swapped, True in branch 0 and False in branch
	/// 1, so the node cleared is still the one in branch 1.
	/// </summary>
	class MinimizeVerificationsTransformDual : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			var r = new MetaTextLine(0, "<sm-variable(Handler)>: <sm-*>");
			var v = r.AddChildren("Verify", "");
			var t0 = v.AddChildren("0", "<sm-variable(From)>");
			var g0 = t0.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
			var p0 = g0.AddChildren("<sm-variable(Param)>", "True");
			var n0 = t0.AddChildren("<sm-node(Reaction1)>", "<sm-*>");
			var s0 = t0.AddChildren("<sm-optional-section(Set)>", "<sm-*>");
			var c0 = s0.AddChildren("<sm-collection(c11)>", "");
			var o0 = t0.AddChildren("<sm-optional-section(Store)>", "<sm-*>");
			var s01 = o0.AddChildren("<sm-collection(c12)>", "");

			var t1 = v.AddChildren("1", "<sm-variable(From)>");
			var g1 = t1.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
			var p1 = g1.AddChildren("<sm-variable(Param)>", "False");
			var n1 = t1.AddChildren("<sm-node(Reaction2)>", "<sm-*>");
			var s1 = t1.AddChildren("<sm-optional-section(Set)>", "<sm-*>");
			var c1 = s1.AddChildren("<sm-collection(c21)>", "");
			var o1 = t1.AddChildren("<sm-optional-section(Store)>", "<sm-*>");
			var s11 = o1.AddChildren("<sm-collection(c22)>", "");

			return r;
		}
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			var r2 = match.QueryNamedNode("Reaction2");
			if (r2 == null) {
				return false;
			}

			var activator = match.QueryPropertyValue("Activator");
			var inhibitor = r2.Parent.QueryNode(activator);
			if (inhibitor == null) {
				return false;
			}
			if (inhibitor.Nodes.Count != 1) {
				return false;
			}

			inhibitor.Clear();

			return true;
		}
	}
	class FixRegisters : StructureTransformationRule {
		public override MetaTextLine GetPattern() {
			return new MetaTextLine(0, "Send : <sm-*>");
		}
		/// <summary>
		/// Fires only on four-character values of the form &lt;$X&gt;, keeping the two inner
		/// characters, e.g. &lt;$A&gt; becomes $A.
		/// </summary>
		public override bool Fire(MetaTextLine root, StructuralMatchResult match) {
			if (root.KeyValue.Length == 4 && root.KeyValue.StartsWith("<$") && root.KeyValue.EndsWith(">")) {
				root.KeyValue = root.KeyValue.Substring(1, 2);
				return true;
			}
			return false;
		}
	}
}
