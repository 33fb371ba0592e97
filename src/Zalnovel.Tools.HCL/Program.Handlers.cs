/*
 * Rewrites the MetaTextLine trees of handlers and a state machine before code generation.
 * ConstructHandlerChains and the BuildHandlersChain overloads walk the machine's "States"
 * transitions to group handlers reachable from each activator code, then merge groups that share a
 * handler with local variables. Other passes run recursively over a tree through InvokeOnNodes or
 * explicit loops. They rename local variables, expand meta-variables, interpolated strings and
 * ".Length" forms, redirect "?activator.SourceId", fold constant byte lambdas, compute handler
 * type flags, inline or drop Set entries, and expand DSL templates. State is shared through static
 * fields such as FVisited, FVariables, FActivatorRule, FDslTemplates and FChanged, so LoadDsl must
 * run before ExpandDslTemplates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	// ReSharper disable once ClassNeverInstantiated.Global
	public partial class Program
	{
		/// <summary>
		/// Builds one handler set per activator node of main, then folds the sets into res one at a
		/// time through MergeChains. Sets whose overlap holds no handler with local variables stay
		/// apart.
		/// </summary>
		private static List<HashSet<string>> ConstructHandlerChains(MetaTextLine main, MetaTextLine machine)
        {
            // Activator code
            List<HashSet<string>> chains = new List<HashSet<string>>();
            foreach (MetaTextLine code in main.Nodes)
            {
                if (IsActivatorCode(code.KeyValue))
                {
                    // FVisited is shared with both BuildHandlersChain overloads, so it is reset
                    // here. Each activator then explores the machine from scratch instead of
                    // skipping states that an earlier activator already reached.
                    FVisited.Clear();
					chains.Add(BuildHandlersChain(code.Key, machine));
			    }
			}
			List<HashSet<string>> res = new List<HashSet<string>>();
			foreach (HashSet<string> set in chains)
			{
				// MergeChains may add to the set it is given, so a set from chains can grow as it
				// absorbs earlier groups.
				res = MergeChains(main, res, set);
			}
			return res;
		}

		/// <summary>
		/// Joins set with the first group in data that overlaps it on a handler that has local
		/// variables, then recurses so the grown set can absorb further groups. For example, data
		/// [{A,B},{C}] and set {B,D}, with B having local variables, first gives result {C} and set
		/// {A,B,D}. It then recurses and returns [{C},{A,B,D}]. If no group qualifies, set is
		/// appended as a new group.
		/// </summary>
		static List<HashSet<string>> MergeChains(MetaTextLine main, List<HashSet<string>> data, HashSet<string> set)
		{
			List<HashSet<string>> result = new List<HashSet<string>>();
			for (int i = 0; i < data.Count; i++)
			{
				if (data[i].Overlaps(set))
				{
					HashSet<string> intersect = new HashSet<string>(data[i]);
					intersect.IntersectWith(set);
					// An overlap made only of handlers without local variables does not join the
					// groups, so those handlers can appear in several groups.
					if (HaveLocalVariables(main, intersect))
					{
						for (int r = 0; r < data.Count; r++)
							if (i != r)
								result.Add(data[r]);
						// The merged group is rebuilt without data[i]. The recursion starts from a
						// fresh result, so groups examined earlier in this loop are not lost or
						// duplicated.
						set.UnionWith(data[i]);
						return MergeChains(main, result, set);
					}
				}
			}
			result.AddRange(data);
			result.Add(set);
			return result;
		}

		[SuppressMessage("ReSharper", "ForCanBeConvertedToForeach")]
		static bool HaveLocalVariables(MetaTextLine main, HashSet<string> handlers)
		{
			foreach (string handler in handlers)
				if (HaveLocalVariables(main, handler))
					return true;
			return false;
		}

		/// <summary>
		/// Looks up the handler's node by name in main. A handler with no node counts as having no
		/// local variables.
		/// </summary>
		static bool HaveLocalVariables(MetaTextLine main, string handler)
		{
			MetaTextLine model = main.QueryNode(handler);
			return model != null && HaveLocalVariables(model);
		}

		static bool HaveLocalVariables(MetaTextLine l)
		{
			// A "?" anywhere in a key or value of the subtree counts as a local variable, and the
			// search stops at the first hit.
			if (l.Key.Contains("?") || l.KeyValue.Contains("?"))
				return true;
			foreach (MetaTextLine node in l.Nodes)
				if (HaveLocalVariables(node))
					return true;
			return false;
		}

        /// <summary>
        /// Starts from the given handler and queues every "@" target state of the transitions that
        /// use it and that FVisited has not seen yet. It then unions in the chains of all handlers
        /// on those states' transitions. Targets without "@" add nothing here.
        /// </summary>
        static HashSet<string> BuildHandlersChain(string handler, MetaTextLine machine)
        {
            HashSet<string> thisChain = new HashSet<string>();
            thisChain.Add(handler);

            List<string> queue = new List<string>();
            MetaTextLine states = machine.QueryNode("States");
            foreach (MetaTextLine state in states.Nodes)
            {
                if (state.QueryNode("Transitions") == null) continue;
                foreach (MetaTextLine trans in state.QueryNode("Transitions").Nodes)
                {
                    MetaTextLine hdl = trans.QueryNode("Handler");
                    if (hdl != null)
                    {
                        if (hdl.KeyValue == handler)
                        {
                            if (trans.KeyValue.StartsWith("@"))
                            {
                                if (!FVisited.Contains(trans.KeyValue))
                                {
                                    // The state is marked visited before it is queued, so a second
                                    // transition to the same state does not queue it twice.
                                    FVisited.Add(trans.KeyValue);
                                    queue.Add(trans.KeyValue);
                                }
                            }
                        }
                    }
                }
            }
            // Each queued state is looked up by name and its transitions are followed through the
            // three-argument overload, which guards against revisiting.
            foreach (string transition in queue)
            {
                MetaTextLine state = states.QueryNode(transition);
                foreach (MetaTextLine t in state.QueryNode("Transitions").Nodes)
                {
                    MetaTextLine hdl = t.QueryNode("Handler");
                    if (hdl != null)
                    {
                        HashSet<string> chain = BuildHandlersChain(hdl.KeyValue, t.KeyValue, machine);
                        thisChain.UnionWith(chain);
                    }
                }
            }
            return thisChain;
        }

		/// <summary>
		/// Returns the handler, plus the chains of every transition of state when state is an
		/// unvisited "@" state. A target such as "Idle" without "@", or an already visited state,
		/// yields only {handler}, which ends the recursion.
		/// </summary>
		private static HashSet<string> BuildHandlersChain(string handler, string state, MetaTextLine machine)
		{
			HashSet<string> thisChain = new HashSet<string>();
			thisChain.Add(handler);
			if (!FVisited.Contains(state))
			{
				if (state.StartsWith("@"))
				{
					FVisited.Add(state);
				}
				else
				{
					return thisChain;
				}
			}
			else
			{
				return thisChain;
			}
			MetaTextLine states = machine.QueryNode("States");
			MetaTextLine s = states.QueryNode(state);
			foreach (MetaTextLine tr in s.QueryNode("Transitions").Nodes)
			{
				MetaTextLine hdl = tr.QueryNode("Handler");
				if (hdl != null)
				{
					HashSet<string> chain = BuildHandlersChain(hdl.KeyValue, tr.KeyValue, machine);
					thisChain.UnionWith(chain);
				}
			}
			return thisChain;
		}

		/// <summary>
		/// Renames the local variables written by this handler to "?hcl"-based names. It gathers
		/// Store values and Set keys, then swaps FVariables to a mapping that holds only these
		/// names while RenameVariables runs.
		/// </summary>
		private static void UpdateLocalVariableNamesInTerminalHandler(MetaTextLine handler)
		{
			HashSet<string> localVariables = new HashSet<string>();
			MetaTextLine store = handler.QueryNode("Store");
			if (store != null)
			{
				foreach (MetaTextLine item in store.Nodes)
				{
					if (H.IsLocalVariable(item.KeyValue))
					{
						localVariables.Add(item.KeyValue);
					}
				}
			}
			MetaTextLine set = handler.QueryNode("Set");
			if (set != null)
			{
				foreach (MetaTextLine item in set.Nodes)
				{
					if (H.IsLocalVariable(item.Key))
					{
						localVariables.Add(item.Key);
					}
				}
			}
			if (localVariables.Count > 0)
			{
				// The global mapping is copied aside and restored afterwards. RenameVariables then
				// runs while FVariables holds only this handler's names, and later passes still
				// see the original entries.
				Dictionary<string, string> saved = new Dictionary<string, string>(FVariables);
				FVariables.Clear();
				int n = 0;
				foreach (string variable in localVariables)
				{
					// Names are numbered in HashSet enumeration order: the first gets
					// MakeLocalVariableName("hcl0"), the next "hcl1", and so on, each prefixed
					// with "?".
					FVariables.Add(variable, "?" + MakeLocalVariableName("hcl" + n));
					n++;
				}
				RenameVariables(handler);
				FVariables.Clear();
				foreach (KeyValuePair<string, string> keyValue in saved)
					FVariables.Add(keyValue.Key, keyValue.Value);
			}
		}

		/// <summary>
		/// Passes the key and the value of every node in the subtree through Update, and writes
		/// back only a string that changed.
		/// </summary>
		private static void RenameVariables(MetaTextLine l)
		{
			string p = l.Key;
			string res = Update(p);
			if (p != res)
				l.Key = res;
			p = l.KeyValue;
			res = Update(p);
			if (res != p)
				l.KeyValue = res;
			l.InvokeOnNodes(RenameVariables);
		}

		/// <summary>
		/// Returns false as soon as any transition that uses h leads to a "@" state. A handler that
		/// no transition names counts as terminal.
		/// </summary>
		private static bool IsTerminalHandler(string h, MetaTextLine machine)
		{
			MetaTextLine states = machine.QueryNode("States");
			foreach (MetaTextLine state in states.Nodes)
			{
				if (state.QueryNode("Transitions") == null) continue;
				foreach (MetaTextLine trans in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine hdl = trans.QueryNode("Handler");
					if (hdl != null)
					{
						if (hdl.KeyValue == h)
						{
							if (trans.KeyValue.StartsWith("@"))
								return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Like IsTerminalHandler, but a "@" source state also disqualifies the handler. A handler
		/// named by no transition is reported as true.
		/// </summary>
		private static bool IsMonoliteHandler(string h, MetaTextLine machine)
		{
			MetaTextLine states = machine.QueryNode("States");
			foreach (MetaTextLine state in states.Nodes)
			{
				if (state.QueryNode("Transitions") == null) continue;
				foreach (MetaTextLine trans in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine hdl = trans.QueryNode("Handler");
					if (hdl != null)
					{
						if (hdl.KeyValue == h)
						{
							if (state.Key.StartsWith("@") || trans.KeyValue.StartsWith("@"))
								return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces a "$Machine" value with the quoted machine name, and a "$" followed by hex
		/// digit pairs with a brace list. For example, "$0A1B" becomes "{0x0A, 0x1B}". The pass
		/// recurses through all child nodes.
		/// </summary>
		private static void ProcessMetaVariables(MetaTextLine l, string machine)
		{
			if (l.KeyValue == "$Machine")
				l.KeyValue = "\"" + machine + "\"";
			if (l.KeyValue.StartsWith("$") && IsHexConstant(l.KeyValue.Substring(1)))
				l.KeyValue = "{" + MakeHexArray(l.KeyValue.Substring(1)) + "}";
			foreach (MetaTextLine node in l.Nodes)
				ProcessMetaVariables(node, machine);
		}

        [Obsolete("Platform.Hex")]
		private static bool IsHexConstant(string s)
		{
			// Needs at least two characters made up only of whole pairs of hex digits, so odd
			// counts such as "ABC" are rejected.
			return s.Length > 1 && Regex.IsMatch(s, @"\A\b([0-9a-fA-F][0-9a-fA-F])+\b\Z");
		}

        [Obsolete("Platform.Hex")]
        private static string MakeHexArray(string s)
		{
			// Appends ", 0x" before each pair and strips the first ", " at the end, so "0A1B"
			// gives "0x0A, 0x1B".
			string r = "";
			int i = 0;
			int n = s.Length;
			while (i < n)
			{
				r += ", 0x";
				r += s[i];
				i++;
				r += s[i];
				i++;
			}
			return r.Substring(2);
		}

		private static void ProcessInterpolatedStrings(MetaTextLine l)
		{
			if (H.IsInterpolatedString(l.KeyValue))
				l.KeyValue = InterpolatedStringToLambda(l.KeyValue);
			l.InvokeOnNodes(ProcessInterpolatedStrings);
		}

		/// <summary>
		/// Turns an interpolated string into a concat lambda of quoted text pieces and expressions.
		/// For example, $"id {x} end" has its first two and last characters stripped to give id {x}
		/// end. That produces &lt;concat:,"id ",x," end"&gt;. A string with no braces returns the
		/// stripped text itself, not a lambda.
		/// </summary>
		static string InterpolatedStringToLambda(string value)
		{
            string source = value.Substring(2, value.Length - 3);
			string program = "<" + "concat:";
			int i = 0;
			int n = source.Length;
			bool expressionFound = false;
			bool constant = false;
			while (i < n)
			{
				if (source[i] == '{')
				{
					i++;
					// A quote is closed only when literal text came before the brace. An
					// expression right after another expression needs just the comma.
					if (constant)
						program += "\",";
					else
						program += ",";
					constant = false;
					string variable = "";
					// The expression runs to the next "}" or the end of the text, and the shared
					// i++ below then steps over the closing brace.
					while (i < n && source[i] != '}')
					{
						variable += source[i];
						i++;
					}
					program += TranslateFormat(variable);
					expressionFound = true;
				}
				else
				{
					if (constant == false)
						program += ",\"";
					constant = true;
					program += source[i];
				}
				i++;
			}
			if (constant)
				program += "\"";
			program += ">";
			if (expressionFound == false)
				return source;
			return program;
		}

		/// <summary>
		/// Maps "$Machine" to the quoted FMachineName and "expr:X2" to "&lt;ToHex:expr&gt;". Any
		/// other expression passes through unchanged.
		/// </summary>
		static string TranslateFormat(string expression)
		{
			if (expression == "$Machine")
				return "\"" + FMachineName + "\"";
			if (expression.EndsWith(":X2"))
			{
				return "<ToHex:" + expression.Substring(0, expression.Length - 3) + ">";
			}
			return expression;
		}

		static void FixLength(MetaTextLine l)
		{
			l.KeyValue = FixLength(l.KeyValue);
			l.InvokeOnNodes(FixLength);
		}

		[SuppressMessage("ReSharper", "RedundantAssignment")]
		private static string FixLength(string p)
		{
			int i = p.IndexOf(".Length", StringComparison.Ordinal);
			if (i > 0)
			{
				int ei = i;
				bool partiteFound = false;
				i--;
				// The backward scan stops before index 0, so a dotted name that begins at the very
				// start of the string is never rewritten.
				while (i > 0)
				{
					switch (p[i])
					{
						case '.':
							partiteFound = true;
							i--;
							break;
						case ' ':
						case ',':
						case ':':
						case '<':
							if (partiteFound)
							{
								string length = p.Substring(i + 1, ei - i - 1);
								p = p.Substring(0, i + 1) + "<G:" + length + ">" + p.Substring(ei + 7);
								return FixLength(p);
							}
							else
							{

								// When no later ".Length" exists, IndexOf gives -1, which drives i
								// negative and ends the scan with p unchanged.
								i = p.IndexOf(".Length", ei + 1, StringComparison.Ordinal);
								ei = i;
								i--;
								break;
							}
						default:
							i--;
							break;
					}
				}
			}
			return p;
		}

		/// <summary>
		/// Applies every FForms replacement to the whole line text first, then removes the space
		/// after several one-letter lambda prefixes, so "&lt;G: x&gt;" becomes "&lt;G:x&gt;". The
		/// pass recurses through all children.
		/// </summary>
		static void OptimizeForms(MetaTextLine i)
		{
			foreach (KeyValuePair<string, string> form in FForms)
			{
				i.Value = i.Value.Replace(form.Key, form.Value);
			}
			i.Value = i.Value.Replace("<K: ", "<K:");
			i.Value = i.Value.Replace("<O: ", "<O:");
			i.Value = i.Value.Replace("<G: ", "<G:");
			i.Value = i.Value.Replace("<D: ", "<D:");
			i.Value = i.Value.Replace("<E: ", "<E:");
            i.Value = i.Value.Replace("<h: ", "<h:");
            i.Value = i.Value.Replace("<g: ", "<g:");
            i.InvokeOnNodes(OptimizeForms);
		}

		/// <summary>
		/// Walks handlers grouped under states. Each handler with value "1" whose tree mentions
		/// "?activator.SourceId" has that reference pointed at a stored or assigned variable
		/// through FActivatorRule, and the tree is then rewritten.
		/// </summary>
		static void RemoveActivatorSourceId(MetaTextLine handlers)
		{
			foreach (MetaTextLine state in handlers.Nodes)
			{
				foreach (MetaTextLine handler in state.Nodes)
				{
					if (DetectActivatorSourceId(handler))
					{
						if (handler.KeyValue == "1")
						{
							MetaTextLine v = handler.QueryNode("Verify");
							if (v != null)
							{
								// An option valued "-" in Verify makes the method return at once,
								// before any option of this handler is changed.
								foreach (MetaTextLine option in v.Nodes)
								{
									if (option.KeyValue == "-")
										return;
								}
								foreach (MetaTextLine option in v.Nodes)
								{
									MetaTextLine setSection = option.QueryNode("Set");
									if (setSection != null)
									{
										bool redirected = false;
										foreach (MetaTextLine set in setSection.Nodes)
										{
											// When a Set entry copies "?activator.SourceId" into a
											// variable, that variable's global name becomes the
											// replacement. The Set section is left untouched so
											// the copy itself keeps its source.
											if (set.KeyValue == "?activator.SourceId")
											{
												FActivatorRule["?activator.SourceId"] = H.MakeGlobalVariableName(set.Key);
												RemoveActivatorSourceIdInCodeTreeExceptSet(option);
												redirected = true;
											}
										}
										// A redirected option skips the Store fallback below.
										// Options without such a Set get a Store "SourceId" entry
										// instead.
										if (redirected)
											continue;
									}
                                    // An existing Store "SourceId" entry is reused. Otherwise a
                                    // new local variable from
                                    // MakeLocalVariableName("gvHCLSourceId") is stored and becomes
                                    // the replacement.
                                    MetaTextLine ls = option.QueryNode("Store") ?? option.AddChildren("Store", string.Empty);
									if (ls.QueryNode("SourceId") != null)
									{
										FActivatorRule["?activator.SourceId"] = ls.QueryNode("SourceId").KeyValue;
									}
									else
									{
										string varToStore = "?" + MakeLocalVariableName("gvHCLSourceId");
                                        ls.AddChildren("SourceId", varToStore);
										FActivatorRule["?activator.SourceId"] = varToStore;
									}
									RemoveActivatorSourceIdInCodeTree(option);
								}
							}
							else
							{
                                MetaTextLine ls = handler.QueryNode("Store") ?? handler.AddChildren("Store", string.Empty);
								if (ls.QueryNode("SourceId") != null)
								{
									FActivatorRule["?activator.SourceId"] = ls.QueryNode("SourceId").KeyValue;
								}
								else
								{
									string varToStore = "?" + MakeLocalVariableName("gvHCLSourceId");
                                    ls.AddChildren("SourceId", varToStore);
									FActivatorRule["?activator.SourceId"] = varToStore;
								}
								RemoveActivatorSourceIdInCodeTree(handler);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks the full text of each node in the subtree, key and value alike, and stops at the
		/// first mention.
		/// </summary>
		private static bool DetectActivatorSourceId(MetaTextLine h)
		{
			if (h.Value.Contains("?activator.SourceId"))
				return true;
			foreach (MetaTextLine n in h.Nodes)
			{
				if (DetectActivatorSourceId(n))
					return true;
			}
			return false;
		}

		private static void RemoveActivatorSourceIdInCodeTree(MetaTextLine l)
		{
			l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
			l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTree);
		}

		/// <summary>
		/// Stops at any node keyed "Set" and does not descend into it, so its whole subtree keeps
		/// the original references.
		/// </summary>
		private static void RemoveActivatorSourceIdInCodeTreeExceptSet(MetaTextLine l)
		{
			if (l.Key != "Set")
			{
				l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
				l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTreeExceptSet);
			}
		}

		/// <summary>
		/// Replaces MakeByteVector and GetBytes lambdas whose arguments are constants with a
		/// literal byte list. Lambdas that contain nested lambdas or "?" variables are left for
		/// runtime, and the pass continues into all children.
		/// </summary>
		private static void EvaluateStaticLambdas(MetaTextLine l)
		{
			if (MetaText.IsLambda(l.KeyValue))
			{
				if (l.KeyValue.StartsWith("<MakeByteVector:"))
				{
					TryEvalMakeByteVectorStatic(l);
				}
				if (l.KeyValue.StartsWith("<GetBytes:"))
				{
					TryEvalGetBytesStatic(l);
				}
			}
			l.InvokeOnNodes(EvaluateStaticLambdas);
		}

		private static void TryEvalGetBytesStatic(MetaTextLine l)
		{
			string a = l.KeyValue.Trim();
			// Removes the 10-character "<GetBytes:" prefix and the closing ">". The text then goes
			// through MetaText.UnwindString and is encoded with code page 1251.
			a = a.Substring(10);
			a = a.Substring(0, a.Length - 1).Trim();
			if (a.IndexOf("<", StringComparison.Ordinal) != -1)
				return;
			if (a.IndexOf(">", StringComparison.Ordinal) != -1)
				return;
			if (a.IndexOf("?", StringComparison.Ordinal) != -1)
				return;
			string unwind = MetaText.UnwindString(a);
			byte[] getBytes = Encoding.GetEncoding(1251).GetBytes(unwind);
			string vector = "{";
			for (int i = 0; i < getBytes.Length; i++)
			{
				if (i != 0)
					vector += ",";
				// Each byte is written as two uppercase hex digits, so the bytes 0x41 and 0x42
				// give "{0x41,0x42}".
				vector += "0x" + getBytes[i].ToString("X2");
			}
			vector += "}";
			l.KeyValue = vector;
		}

		private static void TryEvalMakeByteVectorStatic(MetaTextLine l)
		{
			string a = l.KeyValue.Trim();
			// Removes the 16-character "<MakeByteVector:" prefix and the closing ">". An unwound
			// string of odd length is left as the original lambda.
			a = a.Substring(16);
			a = a.Substring(0, a.Length - 1);
			if (a.IndexOf("<", StringComparison.Ordinal) != -1)
				return;
			if (a.IndexOf(">", StringComparison.Ordinal) != -1)
				return;
			if (a.IndexOf("?", StringComparison.Ordinal) != -1)
				return;
			string hex = MetaText.UnwindString(a);
			if (hex.Length % 2 == 0)
			{
				l.KeyValue = MakeByteArray(hex);
			}
		}

		/// <summary>
		/// Splits text into two-character pairs without checking the digits, so "0A1B" gives
		/// "{0x0A,0x1B}", with no spaces.
		/// </summary>
		static string MakeByteArray(string text)
		{
			string r = "{";
			for (int i = 0, n = text.Length / 2; i < n; i++)
			{
				r += "0x" + text.Substring(i * 2, 2);
				if (i != n - 1)
					r += ",";
			}
			r += "}";
			return r;
		}

		/// <summary>
		/// Turns each Raise node into a Send addressed to H.Registers.Self, at every level of the
		/// tree.
		/// </summary>
		private static void RemoveRaise(MetaTextLine l)
		{
			MetaTextLine raise = l.QueryNode("Raise");
			if (raise != null)
			{
				raise.Key = "Send";
				raise.KeyValue = H.Registers.Self;
			}
			l.InvokeOnNodes(RemoveRaise);
		}

		/// <summary>
		/// Any odd integer counts as an activator code, so "1" and "3" qualify while "2", "-2" and
		/// non-numbers do not.
		/// </summary>
		private static bool IsActivatorCode(string value)
		{
			int code;
			return int.TryParse(value, out code) && ((code & 1) == 1);
		}


		/// <summary>
		/// Replaces each reaction's value with a bit set built from its sections: 1 for an empty
		/// value or "1", 2 for Verify or Receive, 4 Send, 8 Raise, 16 Store, 32 Set, 128 "?event".
		/// The 64 bit is added by the checks below, and some of them test the exact sum, so any
		/// extra section blocks them. For example, a Store plus Raise reaction with value "1" gives
		/// 25, and then 89 if CheckOptimizedRaiseStore passes.
		/// </summary>
		private static void CalculateHandlerTypes(MetaTextLine l, MetaTextLine machine, bool bGenerateAsm)
		{
			foreach (MetaTextLine reaction in l.Nodes)
			{
				int type = string.IsNullOrEmpty(reaction.KeyValue) || (reaction.KeyValue == "1") ? 1 : 0;
				if (reaction.QueryNode("Verify") != null || reaction.QueryNode("Receive") != null)
					type |= 2;
				if (reaction.QueryNode("Send") != null)
				{
					type |= 4;
				}
				if (reaction.QueryNode("Raise") != null)
					type |= 8;
				if (reaction.QueryNode("Store") != null)
					type |= 16;
				if (reaction.QueryNode("Set") != null)
					type |= 32;
				if (reaction.CheckOnTree(x => x.Value.Contains("?event")))
					type |= 128;
				// Only a reaction that has nothing but a Send, with or without bit 1, gets here.
				// One recipient with no comma earns 64.
				if (type == 4 || type == 5)
				{
					string recepient = reaction.QueryNode("Send").KeyValue;
					if (!string.IsNullOrEmpty(recepient))
					{
						if (!recepient.Contains(","))
						{
							type |= 64;
						}
					}
					// An empty Send recipient with no Receive, whose sub-recipients contain no
					// comma, earns both 64 and 8.
					if (string.IsNullOrEmpty(recepient))
					{
						if (reaction.QueryNode("Send").QueryNode("Receive") == null)
						{
							bool canSuppressSelf = true;
							foreach (MetaTextLine recipient in reaction.QueryNode("Send").Nodes)
							{
								if (recipient.KeyValue.Contains(","))
								{
									canSuppressSelf = false;
									break;
								}
							}
							if (canSuppressSelf)
							{
								type |= 64;
								type |= 8;
							}
						}
					}
				}
				if (type == 2 || type == 3)
				{
					if (CheckOptimizedVerify(reaction, reaction.QueryNode("Verify"), machine))
					{
						type |= 64;
					}
				}
				// A reaction that is only a Raise, when assembly is not being generated, is
				// replaced by the Raise's own children and retyped as 1.
				if (type == 8)
				{
					if (!bGenerateAsm)
					{
						type = 1;
						MetaTextLine nodes = reaction.QueryNode("Raise");
						reaction.Clear();
						reaction.AddRange(nodes.Nodes);
					}
				}
				if (type == (1 | 8 | 16))
				{
					if (CheckOptimizedRaiseStore(reaction))
					{
						type |= 64;
					}
				}
				if (type == (1 | 4 | 16))
				{
					if (CheckOptimizedSendStore(reaction))
					{
						type |= 64;
					}
				}
				reaction.KeyValue = type.ToString();
			}
		}

		/// <summary>
		/// Fails when Send has an empty recipient or a Receive. It also fails when any Store key
		/// contains "." or "[". A missing Send or Store does not fail the check.
		/// </summary>
		static bool CheckOptimizedSendStore(MetaTextLine handler)
		{
			MetaTextLine send = handler.QueryNode("Send");
			if (send != null)
			{
				if (string.IsNullOrEmpty(send.KeyValue))
					return false;
				if (send.QueryNode("Receive") != null)
					return false;
			}
			MetaTextLine store = handler.QueryNode("Store");
			if (store != null)
			{
				foreach (MetaTextLine line in store.Nodes)
				{
					if (line.Key.Contains(@".") || line.Key.Contains(@"["))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fails when Raise has a Receive, or when any Store key contains "." or "[".
		/// </summary>
		static bool CheckOptimizedRaiseStore(MetaTextLine handler)
		{
			MetaTextLine raise = handler.QueryNode("Raise");
			if (raise?.QueryNode("Receive") != null)
				return false;
			MetaTextLine store = handler.QueryNode("Store");
			if (store != null)
			{
				foreach (MetaTextLine line in store.Nodes)
				{
					if (line.Key.Contains(@".") || line.Key.Contains(@"["))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Succeeds only when the handler has exactly one activator and Verify has no Default and
		/// no "-" option. Every check that is not a keyword must be keyed by that activator and
		/// have a non-negative integer value. Its conditions must not be "*", IsSet, IsNotSet or
		/// SetTo, and must have no key starting with "?" or "$" and no lambda key.
		/// </summary>
		private static bool CheckOptimizedVerify(MetaTextLine handler, MetaTextLine verify, MetaTextLine machine)
		{
			HashSet<string> activators = GetActivatorsListForHandler(handler.Key, machine);
			if (activators.Count == 1)
			{
				string gvActivator = activators.First();

				if (verify.QueryNode("Default") != null)
					return false;
				foreach (MetaTextLine option in verify.Nodes)
				{
					if (option.KeyValue == "-")
						return false;
					foreach (MetaTextLine check in option.Nodes)
					{
						if (H.IsKeyword(check.Key))
							continue;
						if (!IsGenerationValid(check.KeyValue))
							return false;
						if (check.Key != gvActivator || check.Key.EndsWith(".Default"))
							return false;
						foreach (MetaTextLine cond in check.Nodes)
						{
							if (cond.KeyValue == "*")
								return false;
							if (cond.QueryNode("IsSet") != null)
								return false;
							if (cond.QueryNode("IsNotSet") != null)
								return false;
							if (cond.QueryNode("SetTo") != null)
								return false;
							if (cond.Key.StartsWith("?"))
								return false;
							if (cond.Key.StartsWith("$"))
								return false;
							if (cond.Key.StartsWith("<") && cond.Key.EndsWith(">"))
								return false;
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Accepts "0" and positive integers. "-1", an empty value or non-numeric text give false.
		/// </summary>
		private static bool IsGenerationValid(string p)
		{
			int n;
			return int.TryParse(p, out n) && !(n < 0);
		}

		/// <summary>
		/// Removes local Set variables that no sibling section of the same node mentions. A Set
		/// left empty and without a value is removed too, and the pass then recurses into the
		/// children.
		/// </summary>
		private static void RemoveUnusedLocalVariables(MetaTextLine line)
		{
			// Removals are collected first and applied after the loop, so set.Nodes is not changed
			// while it is enumerated.
			List<MetaTextLine> forRemove = new List<MetaTextLine>();
			MetaTextLine set = line.QueryNode("Set");
			if (set != null)
			{
				foreach (MetaTextLine variable in set.Nodes)
				{
					if (H.IsLocalVariable(variable.Key))
					{
						bool isUsed = false;
						foreach (MetaTextLine data in line.Nodes)
						{
							if (data != set)
								if (FindVariableInBlock(data, variable.Key))
								{
									isUsed = true;
									break;
								}
						}
						if (!isUsed)
							forRemove.Add(variable);
					}
				}
				set.RemoveNodes(forRemove);
				if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
					line.RemoveNode(set);
			}
			line.InvokeOnNodes(RemoveUnusedLocalVariables);
		}

		/// <summary>
		/// Substitutes the value of each local Set variable into the node's Send section, or its
		/// Raise section when there is no Send, when CanBeInlined allows it. The Set entry itself
		/// stays in place.
		/// </summary>
		private static void TryMinimizeSetSections(MetaTextLine line)
		{
			MetaTextLine set = line.QueryNode("Set");
            MetaTextLine reaction = line.QueryNode("Send") ?? line.QueryNode("Raise");

            if (set != null && reaction != null)
			{
				foreach (MetaTextLine variable in set.Nodes)
				{
					if (H.IsLocalVariable(variable.Key))
                    {
                        if (CanBeInlined(variable.Key, reaction))
                        {
                            InlineVariable(reaction, variable.Key, variable.KeyValue);
                        }
                    }
				}
			}
			line.InvokeOnNodes(TryMinimizeSetSections);
		}

		private static void InlineVariable(MetaTextLine reaction, string variable, string value)
		{
			Dictionary<string, string> forUpdate = new Dictionary<string, string>();
			forUpdate.Add(variable, value);
            Refactor.UpdateProcedureBody(reaction, forUpdate);
		}

		private static bool CanBeInlined(string p, MetaTextLine reaction)
		{
			return !IsLocalVariableUsedIn2ndLevelBlock(reaction, p);
		}

		/// <summary>
		/// Without Send or Raise, any Invoke section blocks inlining whatever the variable. With a
		/// Receive, only the Receive block is searched. Otherwise the whole Send is searched, and
		/// only when it has an Await.
		/// </summary>
		private static bool IsLocalVariableUsedIn2ndLevelBlock(MetaTextLine instr, string variable)
		{
			MetaTextLine send = instr.QueryNode("Send") ?? instr.QueryNode("Raise");
			if (send == null)
			{
			    MetaTextLine invoke = instr.QueryNode("Invoke");
			    return invoke!=null;
			}
			MetaTextLine receive = send.QueryNode("Receive");
			if (receive == null)
				return send.QueryNode("Await") != null && FindVariableInBlock(send, variable);
			return FindVariableInBlock(receive, variable);
		}

		/// <summary>
		/// Matches a value equal to the variable or a lambda that mentions it, and searches depth
		/// first through all children.
		/// </summary>
		private static bool FindVariableInBlock(MetaTextLine data, string variable)
		{
			if (data.KeyValue == variable || IsLamdaContainsVariable(data.KeyValue, variable))
				return true;
			foreach (MetaTextLine node in data.Nodes)
			{
				if (FindVariableInBlock(node, variable))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Needs the value wrapped in "&lt;" and "&gt;" and the variable followed by "&gt;" or ",".
		/// For example, "&lt;F:?a,1&gt;" contains "?a". Index 0 is skipped because the opening
		/// "&lt;" is there.
		/// </summary>
		private static bool IsLamdaContainsVariable(string lambda, string variable)
		{
			if (!lambda.StartsWith("<") || !lambda.EndsWith(">"))
				return false;
			if (lambda.IndexOf(variable + ">", StringComparison.InvariantCulture) > 0)
				return true;
			return lambda.IndexOf(variable + ",", StringComparison.InvariantCulture) > 0;
		}

		/// <summary>
		/// Adds every *.dsl file from root/Templates and then from root/../../references/dsl to
		/// FDslTemplates. A missing directory is skipped, and the load order is the order in which
		/// ExpandDslTemplates tries them.
		/// </summary>
		static void LoadDsl(string root)
		{
			string templDir = root + Path.DirectorySeparatorChar + "Templates";
			if (Directory.Exists(templDir))
			{
				foreach (string dslFile in Directory.GetFiles(templDir, "*.dsl"))
				{
					FDslTemplates.Add(DslTemplate.Load(dslFile));
				}
			}
			templDir = root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar +
					   ".." + Path.DirectorySeparatorChar + "references" +
					   Path.DirectorySeparatorChar + "dsl";
			if (Directory.Exists(templDir))
			{
				foreach (string dslFile in Directory.GetFiles(templDir, "*.dsl"))
				{
					FDslTemplates.Add(DslTemplate.Load(dslFile));
				}
			}
		}

		/// <summary>
		/// Walks handlers from last to first and applies the first template that fits, passing the
		/// following sibling as well. When Transform returns true, that sibling is removed. After
		/// any single transformation it sets FChanged and returns, so one call expands at most one
		/// template. Handlers that no template fits are searched recursively.
		/// </summary>
		static void ExpandDslTemplates(MetaTextLine handlers)
		{
			int n = handlers.Nodes.Count;
			for (int i = n - 1; i >= 0; i--)
			{
				MetaTextLine handler = handlers.Nodes[i];
				MetaTextLine nextHandler = i + 1 < n ? handlers.Nodes[i + 1] : null;
				foreach (DslTemplate template in FDslTemplates)
				{
					if (template.IsApplicable(handler, FGlobalVariableTypes))
					{
						if (template.Transform(handler, nextHandler))
							handlers.RemoveNode(nextHandler);
						FChanged = true;
						return;
					}
				}
				ExpandDslTemplates(handler);
			}
		}

		/// <summary>
		/// Collapses a "&lt;MakeSelector:" or "&lt;MakeDictionary:" value continued on child lines
		/// into one value by appending the trimmed child text. Comments are stripped from selector
		/// lines only. The children are then cleared.
		/// </summary>
		private static void FixMultilineLambdaSelector(MetaTextLine l)
		{
			if (l.KeyValue.Trim() == "<MakeSelector:")
			{
                var sb = new StringBuilder("<MakeSelector:");
				foreach (MetaTextLine line in l.Nodes)
				{
                    sb.Append(MetaTextLine.RemoveComments(line.Value).Trim());
					l.Parent = null;
				}
				l.Clear();
				l.KeyValue = sb.ToString();
			}
            if (l.KeyValue.Trim() == "<MakeDictionary:")
            {
                var sb = new StringBuilder("<MakeDictionary:");
                foreach (MetaTextLine line in l.Nodes)
                {
                    sb.Append(line.Value.Trim());
                    l.Parent = null;
                }
                l.Clear();
                l.KeyValue = sb.ToString();
            }
			l.InvokeOnNodes(FixMultilineLambdaSelector);
		}
	}
}
