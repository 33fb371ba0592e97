/*
 * Rewrites handler trees and the state machine that routes to them. Handlers are MetaTextLine
 * trees, mostly one Verify block of condition sections plus Send, Raise, Set and Store blocks. The
 * state machine is a States node whose transitions name a handler and a target.
 * MakeChainFromHandler splits one handler into two and calls MakeChainInMachine, which uses
 * QueryLinks to find every transition that names the old handler key. It then puts a new
 * intermediate state between each such transition and its target. Other passes merge or prune
 * Verify sections, expand Default sections and rewrite values against Store and Set.
 * FGeneratedHandlersCount numbers both new handlers and new states, and FHandlersToDelete collects
 * handler keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		/// <summary>
		/// Returns false only when s clashes with an existing section. An identical section counts
		/// as success and adds nothing. Otherwise a clone of s is appended under the next free
		/// section index of unified.
		/// </summary>
		private static bool MergeSectionInto(MetaTextLine unified, MetaTextLine s)
		{
			bool needAdd;
			if (DetectSectionsConflict(unified, s, out needAdd))
			{
				return false;
			}
			if (needAdd)
			{
				MetaTextLine copy = s.Clone();
				copy.Key = Refactor.QueryNextSectionIndex(unified);
				unified.AddChildren(copy);
			}
			return true;
		}

		/// <summary>
		/// Walks the sections in order, and the first decisive section wins. An earlier section
		/// that shares an activator with s reports a conflict even if a later section equals s.
		/// When unified has no sections, or none match or clash, the result is no conflict with
		/// needAdd set to true.
		/// </summary>
		private static bool DetectSectionsConflict(MetaTextLine unified, MetaTextLine s, out bool needAdd)
		{
			foreach (MetaTextLine section in unified.Nodes)
			{
				if (IsSectionsEqual(section, s))
				{
					needAdd = false;
					return false;
				}
				IEnumerable<string> existing = H.FindActivatorsInSection(section);
				IEnumerable<string> incoming = H.FindActivatorsInSection(s);
				if (DetectConditionsConflict(existing, incoming))
				{
					needAdd = false;
					return true;
				}
			}
			needAdd = true;
			return false;
		}

		/// <summary>
		/// True as soon as any name occurs in both sequences. If either sequence is empty the
		/// result is false.
		/// </summary>
		private static bool DetectConditionsConflict(IEnumerable<string> s1a, IEnumerable<string> s2a)
		{
			HashSet<string> first = new HashSet<string>(s1a);
			foreach (string name in s2a)
			{
				if (first.Contains(name))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The sections' own Keys are not compared, so equal content under different indexes still
		/// counts as equal. Children are paired by key through QueryNode rather than by position.
		/// </summary>
		private static bool IsSectionsEqual(MetaTextLine h1, MetaTextLine h2)
		{
			if (h1.KeyValue != h2.KeyValue || h1.Nodes.Count != h2.Nodes.Count)
			{
				return false;
			}
			foreach (MetaTextLine node in h1.Nodes)
			{
				MetaTextLine other = h2.QueryNode(node.Key);
				if (other == null || !MetaTextLine.IsEqual(node, other))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Send takes precedence. If a Send exists without Receive, the result is null and Raise is
		/// never checked.
		/// </summary>
		private static MetaTextLine QueryReceiveFromReaction(MetaTextLine section)
		{
			MetaTextLine reaction = section.QueryNode("Send");
			if (reaction != null)
			{
				return reaction.QueryNode("Receive");
			}
			reaction = section.QueryNode("Raise");
			return reaction?.QueryNode("Receive");
		}

		/// <summary>
		/// Expects a Verify node on the handler, because verify.Nodes is read without a null check.
		/// Returns an empty list when no section's Send or Raise carries a Receive. Even then, one
		/// generated name has already been used from the counter. Otherwise it returns the
		/// rewritten clone followed by a new handler built from the detached Receive.
		/// </summary>
		private static List<MetaTextLine> MakeChainFromHandler(MetaTextLine handler, MetaTextLine machine)
		{
			List<MetaTextLine> result = new List<MetaTextLine>();
			MetaTextLine first = handler.Clone();
			first.Key = QueryNewHandlerName();
			MetaTextLine receive = null;
			MetaTextLine verify = first.QueryNode("Verify");
			foreach (MetaTextLine section in verify.Nodes)
			{
				MetaTextLine reaction = section.QueryNode("Send") ?? section.QueryNode("Raise");
				if (reaction != null)
				{
					MetaTextLine sectionReceive = reaction.QueryNode("Receive");
					if (sectionReceive != null)
					{
						reaction.RemoveNode(sectionReceive);
						receive = sectionReceive;
					}
					else
					{
						MetaTextLine send = section.QueryNode("Send");
						if (send != null)
						{
							// A Send with no value of its own gets a new indexed child pointing at
							// H.Registers.Self with Kernel.Shift 1. A valued Send is first moved
							// under a new empty Send as entry "01", and that pointer becomes entry
							// "02".
							if (string.IsNullOrEmpty(send.KeyValue))
							{
								send.AddChildren<string>(Refactor.QueryNextSectionIndex(send), H.Registers.Self).AddChildren<string>("Kernel.Shift", "1");
							}
							else
							{
								section.RemoveNode(send);
								MetaTextLine newSend = section.AddChildren<string>("Send", "");
								send.Key = "01";
								newSend.AddChildren(send);
								newSend.AddChildren<string>("02", H.Registers.Self).AddChildren<string>("Kernel.Shift", "1");
							}
						}
						else
						{
							MetaTextLine raise = section.QueryNode("Raise");
							if (raise != null)
							{
								raise.AddChildren<string>("Kernel.Shift", "1");
							}
							else
							{
								section.AddChildren<string>("Raise", "").AddChildren<string>("Kernel.Shift", "1");
							}
						}
					}
				}
				else if (section.QueryNode("Continue") == null)
				{
					section.AddChildren<string>("Raise", "").AddChildren<string>("Kernel.Shift", "1");
				}
			}
			// A Default section carrying Raise with Kernel.Shift 1 is added only when none exists
			// and the sections do not cover every activator routed to the original handler.
			if (verify.QueryNode("Default") == null && !IsVerifySectionsBalanced(verify, handler.Key, machine))
			{
				verify.AddChildren<string>("Default", "").AddChildren<string>("Raise", "").AddChildren<int>("Kernel.Shift", 1);
			}
			if (receive == null)
			{
				return result;
			}
			// The Receive block is renamed Verify and becomes the body of the second handler. Its
			// sections' activators become the transitions out of each new intermediate state.
			MetaTextLine second = new MetaTextLine(0, "H : 2");
			second.Key = QueryNewHandlerName();
			receive.Key = "Verify";
			second.AddChildren(receive);
			HashSet<string> activators = new HashSet<string>();
			foreach (MetaTextLine section in receive.Nodes)
			{
				foreach (string activator in H.FindActivatorsInSection(section))
				{
					activators.Add(activator);
				}
			}
			MakeChainInMachine(machine, handler.Key, first.Key, second.Key, activators);
			result.Add(first);
			result.Add(second);
			return result;
		}

		/// <summary>
		/// Any section valued "-" makes the result false at once. Otherwise every activator left
		/// after ShrinkActivators must appear as a leaf condition, one with no children, in some
		/// section. Example: routed activators {A.Default, A.X, B} shrink to {A.Default, B}.
		/// Sections holding leaf A.Default and leaf B give covered 2 of 2, so the result is true.
		/// </summary>
		private static bool IsVerifySectionsBalanced(MetaTextLine verify, string handler, MetaTextLine machine)
		{
			foreach (MetaTextLine section in verify.Nodes)
			{
				if (section.KeyValue == "-")
				{
					return false;
				}
			}
			HashSet<string> activators = GetActivatorsListForHandler(handler, machine);
			activators = ShrinkActivators(activators);
			int covered = 0;
			foreach (string activator in activators)
			{
				foreach (MetaTextLine section in verify.Nodes)
				{
					if (section.KeyValue != "-")
					{
						MetaTextLine condition = section.QueryNode(activator);
						if (condition != null && condition.Nodes.Count == 0)
						{
							covered++;
							break;
						}
					}
				}
			}
			return covered == activators.Count;
		}

		/// <summary>
		/// Keeps every ".Default" activator and drops activators that start with a default's
		/// prefix. Example: {Msg.Default, Msg.Ping, Other} uses the prefix "Msg" and yields
		/// {Msg.Default, Other}. The defaults are added first, so a default survives its own prefix
		/// match.
		/// </summary>
		private static HashSet<string> ShrinkActivators(HashSet<string> activators)
		{
			HashSet<string> defaults = new HashSet<string>();
			foreach (string activator in activators)
			{
				if (activator.EndsWith(".Default"))
				{
					defaults.Add(activator);
				}
			}
			HashSet<string> result = new HashSet<string>();
			foreach (string activator in defaults)
			{
				result.Add(activator);
			}
			foreach (string activator in activators)
			{
				bool covered = false;
				foreach (string dflt in defaults)
				{
					if (activator.StartsWith(dflt.Replace(".Default", "")))
					{
						covered = true;
						break;
					}
				}
				if (!covered)
				{
					result.Add(activator);
				}
			}
			return result;
		}

		private static string QueryNewHandlerName()
		{
			string name = "Hlr" + FGeneratedHandlersCount;
			FGeneratedHandlersCount++;
			return name;
		}

		/// <summary>
		/// Pairs each transition whose Handler value equals handler with the state that owns it.
		/// States with no Transitions block are skipped.
		/// </summary>
		private static List<Tuple<MetaTextLine, MetaTextLine>> QueryLinks(string handler, MetaTextLine states)
		{
			List<Tuple<MetaTextLine, MetaTextLine>> links = new List<Tuple<MetaTextLine, MetaTextLine>>();
			foreach (MetaTextLine state in states.Nodes)
			{
				if (state.QueryNode("Transitions") == null) continue;
				foreach (MetaTextLine transition in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine handlerNode = transition.QueryNode("Handler");
					if (handlerNode != null && handlerNode.KeyValue == handler)
					{
						links.Add(new Tuple<MetaTextLine, MetaTextLine>(state, transition));
					}
				}
			}
			return links;
		}

		private static void MakeChainInMachine(MetaTextLine machine, string handler, string handler1, string handler2, IEnumerable<string> activators)
		{
			MetaTextLine states = machine.QueryNode("States");
			List<Tuple<MetaTextLine, MetaTextLine>> links = QueryLinks(handler, states);
			foreach (Tuple<MetaTextLine, MetaTextLine> link in links)
			{
				MetaTextLine transition = link.Item2;
				string stateName = "@es" + FGeneratedHandlersCount;
				FGeneratedHandlersCount++;
				string target = transition.KeyValue;
				transition.KeyValue = stateName;
				transition.QueryNode("Handler").KeyValue = handler1;
				MetaTextLine state = states.AddChildren<string>(stateName, "");
				state.AddChildren<string>("IsEndState", "False");
				MetaTextLine transitions = state.AddChildren<string>("Transitions", "1");
				foreach (string activator in activators)
				{
					transitions.AddChildren<string>(activator, target).AddChildren<string>("Handler", handler2);
				}
				transitions.AddChildren<string>("Kernel.Shift", target);
			}
		}

		/// <summary>
		/// Same rewiring as MakeChainInMachine with one addition. Each custom activator loops back
		/// into the new state through the custom handler instead of leaving it.
		/// </summary>
		private static void MakeLoopAndChainInMachine(MetaTextLine machine, string handler, string header, string common, string custom, IEnumerable<string> commonActivators, IEnumerable<string> customActivators)
		{
			MetaTextLine states = machine.QueryNode("States");
			List<Tuple<MetaTextLine, MetaTextLine>> links = QueryLinks(handler, states);
			foreach (Tuple<MetaTextLine, MetaTextLine> link in links)
			{
				MetaTextLine transition = link.Item2;
				string stateName = "@es" + FGeneratedHandlersCount;
				FGeneratedHandlersCount++;
				string target = transition.KeyValue;
				transition.KeyValue = stateName;
				transition.QueryNode("Handler").KeyValue = header;
				MetaTextLine state = states.AddChildren<string>(stateName, "");
				state.AddChildren<string>("IsEndState", "False");
				MetaTextLine transitions = state.AddChildren<string>("Transitions", "1");
				foreach (string activator in commonActivators)
				{
					transitions.AddChildren<string>(activator, target).AddChildren<string>("Handler", common);
				}
				transitions.AddChildren<string>("Kernel.Shift", target);
				foreach (string activator in customActivators)
				{
					transitions.AddChildren<string>(activator, stateName).AddChildren<string>("Handler", custom);
				}
			}
		}

		/// <summary>
		/// The two-group variant: each group of custom activators loops back to the new state
		/// through its own handler.
		/// </summary>
		private static void MakeLoopAndChainInMachine(MetaTextLine machine, string handler, string header, string common, string custom1, string custom2, IEnumerable<string> commonActivators, IEnumerable<string> customActivators1, IEnumerable<string> customActivators2)
		{
			MetaTextLine states = machine.QueryNode("States");
			List<Tuple<MetaTextLine, MetaTextLine>> links = QueryLinks(handler, states);
			foreach (Tuple<MetaTextLine, MetaTextLine> link in links)
			{
				MetaTextLine transition = link.Item2;
				string stateName = "@es" + FGeneratedHandlersCount;
				FGeneratedHandlersCount++;
				string target = transition.KeyValue;
				transition.KeyValue = stateName;
				transition.QueryNode("Handler").KeyValue = header;
				MetaTextLine state = states.AddChildren<string>(stateName, "");
				state.AddChildren<string>("IsEndState", "False");
				MetaTextLine transitions = state.AddChildren<string>("Transitions", "1");
				foreach (string activator in commonActivators)
				{
					transitions.AddChildren<string>(activator, target).AddChildren<string>("Handler", common);
				}
				transitions.AddChildren<string>("Kernel.Shift", target);
				foreach (string activator in customActivators1)
				{
					transitions.AddChildren<string>(activator, stateName).AddChildren<string>("Handler", custom1);
				}
				foreach (string activator in customActivators2)
				{
					transitions.AddChildren<string>(activator, stateName).AddChildren<string>("Handler", custom2);
				}
			}
		}

		/// <summary>
		/// True only when Verify has at least two sections and exactly one of them has a reaction
		/// carrying Receive. That Receive's sections must not be valued "-" and must not contain
		/// Continue.
		/// </summary>
		private static bool CanVerifyBeSplitted(MetaTextLine h)
		{
			MetaTextLine verify = h.QueryNode("Verify");
			if (verify == null)
			{
				return false;
			}
			if (verify.Nodes.Count < 2)
			{
				return false;
			}
			bool found = false;
			foreach (MetaTextLine section in verify.Nodes)
			{
				MetaTextLine receive = QueryReceiveFromReaction(section);
				if (receive != null)
				{
					if (found)
					{
						return false;
					}
					found = true;
					foreach (MetaTextLine node in receive.Nodes)
					{
						if (node.KeyValue == "-")
						{
							return false;
						}
						if (node.QueryNode("Continue") != null)
						{
							return false;
						}
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Does not delete the Default section. It renames it to the next free index with value "*"
		/// and lists every routed activator as a condition. An activator gets the single value all
		/// sections agree on, or "0" when values differ or it appears in no section. Example: A is
		/// "2" in both sections where it appears, so A gets 2. B is "1" in one and "3" in another,
		/// so B gets 0.
		/// </summary>
		private static bool RemoveDefaultSectionInVerify(MetaTextLine j, MetaTextLine machine)
		{
			MetaTextLine verify = j.QueryNode("Verify");
			if (verify == null)
			{
				return false;
			}
			MetaTextLine dflt = verify.QueryNode("Default");
			if (dflt == null)
			{
				return false;
			}
			string handlerName = j.Key;
			HashSet<string> activators = GetActivatorsListForHandler(handlerName, machine);
			// A transition literally keyed "Default" leaves the section untouched and returns
			// false.
			if (activators.Contains("Default"))
			{
				return false;
			}
			string index = Refactor.QueryNextSectionIndex(verify);
			dflt.Value = index + " : *";
			foreach (string activator in activators)
			{
				HashSet<string> generations = DetectGenerations(activator, verify);
				if (generations.Count != 1)
				{
					dflt.AddChildren<string>(activator, "0");
				}
				else
				{
					foreach (string generation in generations)
					{
						dflt.AddChildren<string>(activator, generation);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Collects the distinct values that the activator's condition takes across all sections.
		/// </summary>
		private static HashSet<string> DetectGenerations(string activator, MetaTextLine verify)
		{
			HashSet<string> generations = new HashSet<string>();
			foreach (MetaTextLine section in verify.Nodes)
			{
				MetaTextLine condition = section.QueryNode(activator);
				if (condition != null)
				{
					generations.Add(condition.KeyValue);
				}
			}
			return generations;
		}

		/// <summary>
		/// Collects the keys of every transition routed to handleName. States must exist, because
		/// its result is used without a null check.
		/// </summary>
		private static HashSet<string> GetActivatorsListForHandler(string handleName, MetaTextLine machine)
		{
			HashSet<string> activators = new HashSet<string>();
			foreach (MetaTextLine state in machine.QueryNode("States").Nodes)
			{
				if (state.QueryNode("Transitions") == null) continue;
				foreach (MetaTextLine transition in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine handlerNode = transition.QueryNode("Handler");
					if (handlerNode != null && handlerNode.KeyValue == handleName)
					{
						activators.Add(transition.Key);
					}
				}
			}
			return activators;
		}

		/// <summary>
		/// Acts only on a handler whose single child is Verify. The last two sections must both be
		/// valued "*" and have identical Send, Raise, Set and Store blocks. Their condition keys
		/// must not overlap. The last section is removed and its conditions are folded into the one
		/// before it.
		/// </summary>
		private static bool TryMergeVerifySections(MetaTextLine j)
		{
			if (j.Nodes.Count != 1)
			{
				return false;
			}
			if (j.Nodes[0].Key != "Verify")
			{
				return false;
			}
			int count = j.Nodes[0].NodesCount;
			if (count < 2)
			{
				return false;
			}
			MetaTextLine previous = j.Nodes[0].Nodes[count - 2];
			MetaTextLine last = j.Nodes[0].Nodes[count - 1];
			if (previous.KeyValue != "*" || last.KeyValue != "*")
			{
				return false;
			}
			if (!CompareReactions(previous, last))
			{
				return false;
			}
			IList<MetaTextLine> merged = TryMergeConditionSections(previous, last);
			if (merged == null)
			{
				return false;
			}
			j.Nodes[0].RemoveNode(last);
			ChangeConditionSection(previous, merged);
			Console.WriteLine("[HCL] Merging verify sections in handler {0}", j.Key);
			return true;
		}

		/// <summary>
		/// Keeps the keyword children (the reaction blocks) in place. It then replaces all
		/// condition children with the merged list, which ends up after them.
		/// </summary>
		private static void ChangeConditionSection(MetaTextLine section, IEnumerable<MetaTextLine> unifiedcheck)
		{
			List<MetaTextLine> conditions = new List<MetaTextLine>();
			foreach (MetaTextLine node in section.Nodes)
			{
				if (!H.IsKeyword(node.Key))
				{
					conditions.Add(node);
				}
			}
			section.RemoveNodes(conditions);
			section.AddRange(unifiedcheck);
		}

		/// <summary>
		/// Any key present in both sections makes the merge fail with null. Leaf ".Default"
		/// conditions are found once, before any reduction, and each one prunes the conditions it
		/// subsumes.
		/// </summary>
		private static IList<MetaTextLine> TryMergeConditionSections(MetaTextLine section1, MetaTextLine section2)
		{
			IList<MetaTextLine> conditions = H.FindActivatorNodesInSection(section1);
			foreach (MetaTextLine node in section2.Nodes)
			{
				if (!H.IsKeyword(node.Key))
				{
					if (DetectConflict(conditions, node))
					{
						return null;
					}
					conditions.Add(node);
				}
			}
			List<MetaTextLine> defaults = FindDefaultMessage(conditions);
			foreach (MetaTextLine dflt in defaults)
			{
				conditions = ReduceCondition(conditions, dflt.Key, dflt.KeyValue);
			}
			return conditions;
		}

		/// <summary>
		/// burner "Msg.Default" becomes the prefix "Msg.". Conditions under that prefix with the
		/// same value as the default are dropped, while the default itself stays. Example:
		/// {Msg.Default 1, Msg.Ping 1, Msg.Pong 2} with gen 1 leaves {Msg.Default 1, Msg.Pong 2}.
		/// </summary>
		private static List<MetaTextLine> ReduceCondition(IEnumerable<MetaTextLine> conditions, string burner, string gen)
		{
			List<MetaTextLine> result = new List<MetaTextLine>();
			burner = burner.Replace(".Default", ".");
			foreach (MetaTextLine condition in conditions)
			{
				if (!(condition.Key.StartsWith(burner) && condition.KeyValue == gen) || condition.Key == burner + "Default")
				{
					result.Add(condition);
				}
			}
			return result;
		}

		private static List<MetaTextLine> FindDefaultMessage(IEnumerable<MetaTextLine> conditions)
		{
			List<MetaTextLine> defaults = new List<MetaTextLine>();
			foreach (MetaTextLine condition in conditions)
			{
				if (condition.Key.EndsWith(".Default") && condition.Nodes.Count == 0)
				{
					defaults.Add(condition);
				}
			}
			return defaults;
		}

		/// <summary>
		/// Matches on key only; values and children are ignored.
		/// </summary>
		private static bool DetectConflict(IEnumerable<MetaTextLine> included, MetaTextLine l)
		{
			foreach (MetaTextLine node in included)
			{
				if (node.Key == l.Key)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Two missing blocks count as equal, and exactly one missing does not.
		/// </summary>
		private static bool CompareBlock(MetaTextLine a, MetaTextLine b)
		{
			if (a == null && b == null)
			{
				return true;
			}
			return a != null && b != null && MetaTextLine.IsEqual(a, b);
		}

		private static bool CompareReactions(MetaTextLine section1, MetaTextLine section2)
		{
			return CompareBlock(section1.QueryNode("Send"), section2.QueryNode("Send"))
				&& CompareBlock(section1.QueryNode("Raise"), section2.QueryNode("Raise"))
				&& CompareBlock(section1.QueryNode("Set"), section2.QueryNode("Set"))
				&& CompareBlock(section1.QueryNode("Store"), section2.QueryNode("Store"));
		}

		/// <summary>
		/// Checks only the first "$". It must be followed by one character and then ".Length", and
		/// the length test keeps Substring in range. Every "$x.Length" for that register is then
		/// rewritten, so "$1.Length + 2" becomes "&lt;G:$1&gt; + 2". All child lines are processed
		/// recursively either way.
		/// </summary>
		private static void FixLengthOnRegister(MetaTextLine line)
		{
			string value = line.KeyValue;
			if (!string.IsNullOrEmpty(value) && value.Contains("$") && value.Length > 2 && value.Contains("Length"))
			{
				int index = value.IndexOf("$", StringComparison.Ordinal);
				if (value.Length >= index + 9 && value.Substring(index + 2, 7) == ".Length")
				{
					string register = value.Substring(index, 2);
					value = value.Replace(register + ".Length", "<G:" + register + ">");
					line.KeyValue = value;
				}
			}
			foreach (MetaTextLine node in line.Nodes)
			{
				FixLengthOnRegister(node);
			}
		}

		/// <summary>
		/// Only records keys in FHandlersToDelete, and nothing here removes a handler. A handler
		/// with no children is marked. So is one whose Verify has one section holding one leaf
		/// non-keyword condition and nothing else.
		/// </summary>
		private static void DetectRedundantHandlers(MetaTextLine handler)
		{
			if (handler.Nodes.Count == 0)
			{
				FHandlersToDelete.Add(handler.Key);
				return;
			}
			MetaTextLine verify = handler.QueryNode("Verify");
			if (verify == null)
			{
				return;
			}
			if (verify.Key == "Verify")
			{
				if (verify.Nodes.Count != 1)
				{
					return;
				}
				MetaTextLine section = verify.Nodes[0];
				if (section.Nodes.Count != 1)
				{
					return;
				}
				MetaTextLine condition = section.Nodes[0];
				if (condition.Nodes.Count != 0)
				{
					return;
				}
				if (H.IsKeyword(condition.Key))
				{
					return;
				}
				FHandlersToDelete.Add(verify.Parent.Key);
			}
		}

		/// <summary>
		/// For each state, every ".Default" transition routed to this handler gets a sibling
		/// transition for each matching activator the state lacks, with the same target and
		/// handler. New transitions are gathered first and added after the loop so Nodes is not
		/// changed while being enumerated.
		/// </summary>
		private static void VerifyStateMachineForDisjoin(MetaTextLine handler, HashSet<string> activators, MetaTextLine machine)
		{
			MetaTextLine states = machine.QueryNode("States");
			if (states == null)
			{
				return;
			}
			foreach (MetaTextLine state in states.Nodes)
			{
				MetaTextLine transitions = state.QueryNode("Transitions");
				if (transitions == null)
				{
					continue;
				}
				List<MetaTextLine> added = new List<MetaTextLine>();
				foreach (MetaTextLine transition in transitions.Nodes)
				{
					if (!transition.Key.EndsWith(".Default"))
					{
						continue;
					}
					MetaTextLine handlerNode = transition.QueryNode("Handler");
					if (handlerNode != null && handlerNode.KeyValue == handler.Key)
					{
						HashSet<string> filtered = FilterActivators(activators, transition.Key);
						foreach (string activator in filtered)
						{
							if (transitions.QueryNode(activator) == null)
							{
								MetaTextLine newTransition = new MetaTextLine(0, activator + " : " + transition.KeyValue);
								newTransition.AddChildren<string>("Handler", handlerNode.KeyValue);
								added.Add(newTransition);
							}
						}
					}
				}
				transitions.AddRange(added);
			}
		}

		/// <summary>
		/// Strips the last 8 characters, the length of ".Default". So p must end with that suffix,
		/// as every caller here guarantees, and "Msg.Default" becomes the prefix "Msg.".
		/// </summary>
		private static HashSet<string> FilterActivators(IEnumerable<string> activators, string p)
		{
			p = p.Substring(0, p.Length - 8);
			HashSet<string> result = new HashSet<string>();
			foreach (string activator in activators)
			{
				if (activator.StartsWith(p))
				{
					result.Add(activator);
				}
			}
			return result;
		}

		/// <summary>
		/// True for a handler with no Verify whose top-level Send contains a Receive.
		/// </summary>
		private static bool CanSplitSendReceiveHandler(MetaTextLine l)
		{
			if (l.QueryNode("Verify") != null)
			{
				return false;
			}
			MetaTextLine send = l.QueryNode("Send");
			MetaTextLine receive = send?.QueryNode("Receive");
			return receive != null;
		}

		/// <summary>
		/// Needs a handler that is only Verify, with a Default section and no section valued "-". A
		/// section is dropped when its reaction matches Default's and no later section reuses one
		/// of its activators. Returns whether anything was removed.
		/// </summary>
		private static bool MergeVerifySections(MetaTextLine h)
		{
			if (h.Nodes.Count != 1)
			{
				return false;
			}
			if (h.Nodes[0].Key != "Verify")
			{
				return false;
			}
			MetaTextLine dflt = h.Nodes[0].QueryNode("Default");
			if (dflt == null)
			{
				return false;
			}
			List<MetaTextLine> same = new List<MetaTextLine>();
			foreach (MetaTextLine section in h.Nodes[0].Nodes)
			{
				if (section.KeyValue == "-")
				{
					return false;
				}
				if (section.Key != "Default" && CompareReaction(section, dflt))
				{
					same.Add(section);
				}
			}
			int removed = 0;
			// Candidates are gathered before any removal. Each IsLastSection check then sees the
			// list as already shortened by earlier removals.
			foreach (MetaTextLine section in same)
			{
				if (IsLastSection(h.Nodes[0].Nodes, section))
				{
					h.Nodes[0].RemoveNode(section);
					removed++;
				}
			}
			return removed != 0;
		}

		/// <summary>
		/// l must be in list, found by reference; otherwise indexing runs past the end. Only
		/// sections after l are checked for a shared activator.
		/// </summary>
		private static bool IsLastSection(IList<MetaTextLine> list, MetaTextLine l)
		{
			int count = list.Count;
			int index = 0;
			while (!ReferenceEquals(list[index], l))
			{
				index++;
			}
			index++;
			IEnumerable<string> activators = H.FindActivatorsInSection(l);
			while (index < count)
			{
				IEnumerable<string> others = H.FindActivatorsInSection(list[index]);
				if (others.Intersect(activators).Any())
				{
					return false;
				}
				index++;
			}
			return true;
		}

		/// <summary>
		/// section1 must contain an equal copy of every child of the Default section. Whatever
		/// remains may only be non-keyword nodes, so the two sections differ only in their
		/// conditions.
		/// </summary>
		private static bool CompareReaction(MetaTextLine section1, MetaTextLine dfltSection)
		{
			List<MetaTextLine> rest = new List<MetaTextLine>();
			foreach (MetaTextLine node in section1.Nodes)
			{
				rest.Add(node);
			}
			foreach (MetaTextLine node in dfltSection.Nodes)
			{
				MetaTextLine other = section1.QueryNode(node.Key);
				if (other == null)
				{
					return false;
				}
				if (!MetaTextLine.IsEqual(other, node))
				{
					return false;
				}
				rest.Remove(other);
			}
			foreach (MetaTextLine node in rest)
			{
				if (H.IsKeyword(node.Key))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs only for a handler valued "1" or blank whose single child is Verify. Within it,
		/// only non-Default sections not valued "-", with exactly one activator and a Send or
		/// Raise, are processed.
		/// </summary>
		private static void SimplifyActivatorUsage(MetaTextLine l)
		{
			if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "")
			{
				return;
			}
			if (l.Nodes.Count != 1)
			{
				return;
			}
			if (l.Nodes[0].Key != "Verify")
			{
				return;
			}
			foreach (MetaTextLine section in l.Nodes[0].Nodes)
			{
				if (section.Key == "Default" || section.KeyValue == "-")
				{
					continue;
				}
				List<string> activators = new List<string>(H.FindActivatorsInSection(section));
				if (activators.Count != 1)
				{
					continue;
				}
				MetaTextLine reaction = section.QueryNode("Send") ?? section.QueryNode("Raise");
				if (reaction == null)
				{
					continue;
				}
				Dictionary<string, string> variables = new Dictionary<string, string>();
				MetaTextLine store = section.QueryNode("Store");
				int stored = 0;
				if (store != null)
				{
					// Store keys must be unique, because Dictionary.Add throws on a repeated key.
					foreach (MetaTextLine node in store.Nodes)
					{
						variables.Add(node.Key, MakeVariableName(node.KeyValue));
					}
					stored = store.Nodes.Count;
				}
				RemoveActivatorInCodeTree(reaction, variables, 0);
				// If RemoveActivatorInCodeTree left more entries than Store had, the extra ones
				// are written to Store, creating it if needed. Existing Store entries are never
				// overwritten.
				if (variables.Count > stored)
				{
					if (store == null)
					{
						store = section.AddNode("Store");
					}
					foreach (KeyValuePair<string, string> variable in variables)
					{
						if (store.QueryNode(variable.Key) == null)
						{
							store.AddChildren<string>(variable.Key, variable.Value);
						}
					}
				}
				if (store != null)
				{
					UpdateCodeTree(reaction, store);
					MetaTextLine set = section.QueryNode("Set");
					if (set != null)
					{
						UpdateCodeTree(set, store);
						stored = store.Nodes.Count;
						// Set is handled after the reaction. If it adds further variables, Store
						// grows again and the reaction is reprocessed so both blocks use the same
						// names.
						RemoveActivatorInCodeTree(set, variables, 0);
						if (variables.Count > stored)
						{
							foreach (KeyValuePair<string, string> variable in variables)
							{
								if (store.QueryNode(variable.Key) == null)
								{
									store.AddChildren<string>(variable.Key, variable.Value);
								}
							}
							RemoveActivatorInCodeTree(reaction, variables, 0);
							UpdateCodeTree(set, store);
						}
					}
				}
			}
		}

		/// <summary>
		/// The same simplification applied directly to a handler's own Send or Raise instead of
		/// Verify sections. Here Store values are seeded unchanged, and MakeVariableName is applied
		/// only to newly added entries. A Set block is finally folded back into the reaction
		/// through UpdateCodeTreeSet.
		/// </summary>
		private static void SimplifyActivatorUsageInSendRaise(MetaTextLine l)
		{
			if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "")
			{
				return;
			}
			MetaTextLine store = l.QueryNode("Store");
			MetaTextLine set = l.QueryNode("Set");
			MetaTextLine reaction = l.QueryNode("Send") ?? l.QueryNode("Raise");
			if (reaction == null)
			{
				return;
			}
			Dictionary<string, string> variables = new Dictionary<string, string>();
			int stored = 0;
			if (store != null)
			{
				foreach (MetaTextLine node in store.Nodes)
				{
					variables.Add(node.Key, node.KeyValue);
				}
				stored = store.Nodes.Count;
			}
			RemoveActivatorInCodeTree(reaction, variables, 0);
			if (variables.Count > stored)
			{
				if (store == null)
				{
					store = l.AddNode("Store");
				}
				foreach (KeyValuePair<string, string> variable in variables)
				{
					if (store.QueryNode(variable.Key) == null)
					{
						store.AddChildren<string>(variable.Key, MakeVariableName(variable.Value));
					}
				}
			}
			if (store != null)
			{
				UpdateCodeTree(reaction, store);
				if (set != null)
				{
					UpdateCodeTree(set, store);
				}
			}
			if (set != null)
			{
				UpdateCodeTreeSet(reaction, set);
			}
		}

		/// <summary>
		/// Each line whose trimmed value equals a Set entry's value is replaced, using the first
		/// match only. Example: with Set entry "Total : ?x", a line "?x" becomes Total when
		/// H.IsRegister("Total") is true, and otherwise H.MakeGlobalVariableName("Total"). Matching
		/// values that are not expressions are left as they are with a warning. Children are always
		/// visited.
		/// </summary>
		private static void UpdateCodeTreeSet(MetaTextLine l, MetaTextLine set)
		{
			string value = l.KeyValue.Trim();
			foreach (MetaTextLine node in set.Nodes)
			{
				if (value == node.KeyValue)
				{
					if (IsLambdaOrExpression(value))
					{
						if (H.IsRegister(node.Key))
						{
							l.KeyValue = node.Key;
						}
						else
						{
							l.KeyValue = H.MakeGlobalVariableName(node.Key);
						}
					}
					else
					{
						Console.WriteLine("[Warning] Not replaced: " + node.KeyValue);
					}
					break;
				}
			}
			foreach (MetaTextLine child in l.Nodes)
			{
				UpdateCodeTreeSet(child, set);
			}
		}

		/// <summary>
		/// "?x" and "&lt;b&gt;" qualify, while "&lt;b" and the empty string do not.
		/// </summary>
		private static bool IsLambdaOrExpression(string expression)
		{
			return expression.StartsWith("?") || (expression.StartsWith("<") && expression.EndsWith(">"));
		}

		/// <summary>
		/// Pre-order walk: a line is rewritten only when TransformExpression reports success, and
		/// then its children are visited.
		/// </summary>
		private static void UpdateCodeTree(MetaTextLine l, MetaTextLine store)
		{
			string value = l.KeyValue.Trim();
			string transformed;
			if (TransformExpression(value, store, out transformed))
			{
				l.KeyValue = transformed;
			}
			foreach (MetaTextLine child in l.Nodes)
			{
				UpdateCodeTree(child, store);
			}
		}
	}
}
