/*
 * Rewrites a parsed MetaTextLine tree of handlers such as Verify, Receive, Send, Set and Store,
 * and rewrites module.utx and state-machine descriptions. Most tree methods change nodes in place
 * and then walk downward, either by calling themselves on each child or through InvokeOnNodes. The
 * rewrites move "?activator." and "?event." assignments from Set into Store, turn repeated lambda
 * expressions into variables, substitute known constants, fold a trivial Verify into its parent,
 * and expand Invoke, Await, On and Answer shorthand into explicit Send and Receive sections. The
 * module.utx and state-machine code shares the static fields FGlobalVariables,
 * FGlobalVariableTypes, FVariables and FCounter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		#region Minimize
		/// <summary>
		/// Заменяет пути, бесполезные для непрерывного мыслительного процесса, на перезапись переменных.
		/// <example>
		/// Verify :
		///		# : *
		///			Set : 
    ///              activator.name: "in'valid bulGAr'"
		///              response: <name> * 2
		/// становится
		/// Verify :
		///		# : *
		///			Store:
		///              name: in'valid bulGAr'
		///			Set  :
		///              \<response\> : <name> * 2
		/// </example>
		/// </summary>
		/// <param name="handlers"></param>
		static void MinimizeSetSections(MetaTextLine handlers)
		{
			// The Set-to-Store move applies to a Verify only when its parent's value is exactly
			// "1". A Verify anywhere else falls through to the final else, so only its children
			// are visited.
			if (handlers.Key == "Verify" && handlers.Parent != null && handlers.Parent.KeyValue == "1")
			{
				foreach (MetaTextLine handler in handlers.Nodes)
				{
					// Default sections and sections whose value is "-" keep their Set untouched,
					// but they are still recursed into below.
					if (handler.Key != "Default" && handler.KeyValue != "-")
					{
						var set = handler.QueryNode("Set");
						if (set != null)
						{
							var store = handler.QueryNode("Store");
							// Matching entries are collected first and removed afterwards, so
							// set.Nodes is not changed while it is being enumerated.
							var toMove = new List<MetaTextLine>();
							foreach (var expr in set.Nodes)
							{
								if (expr.KeyValue.StartsWith("?activator."))
									toMove.Add(expr);
							}
							if (toMove.Count > 0)
							{
								if (store == null)
									store = handler.AddNode("Store");
								foreach (var exprToMove in toMove)
								{
									// Substring(11) strips the 11 characters of "?activator.". For
									// example, the entry response: "?activator.name" becomes the
									// Store line "name:<response>".
									store.AddNode(exprToMove.KeyValue.Substring(11) + ":" + MakeVariableName(exprToMove.Key));
									set.RemoveNode(exprToMove);
								}
								// The emptied Set is dropped only when it also has no inline
								// value. A "Set : x" line therefore survives even with no
								// children.
								if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
									handler.RemoveNode(set);
							}
						}
					}

					// Recursion runs for every handler, skipped ones included, so nested Verify or
					// Receive nodes are processed too.
					MinimizeSetSections(handler);
				}
			}
			else if (handlers.Key == "Receive")
			{
				foreach (MetaTextLine handler in handlers.Nodes)
				{
					if (handler.Key != "Default" && handler.KeyValue != "-")
					{
						var set = handler.QueryNode("Set");
						if (set != null)
						{
							var store = handler.QueryNode("Store");
							var toMove = new List<MetaTextLine>();
							foreach (var expr in set.Nodes)
							{
								if (expr.KeyValue.StartsWith("?event."))
									toMove.Add(expr);
							}
							if (toMove.Count > 0)
							{
								if (store == null)
									store = handler.AddNode("Store");
								foreach (var exprToMove in toMove)
								{
									// Substring(7) strips "?event.". For example, the entry x:
									// "?event.count" becomes the Store line "count:<x>".
									store.AddNode(exprToMove.KeyValue.Substring(7) + ":" + MakeVariableName(exprToMove.Key));
									set.RemoveNode(exprToMove);
								}
								if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
									handler.RemoveNode(set);
							}
						}
					}

					MinimizeSetSections(handler);
				}
			}
			else
				handlers.InvokeOnNodes(MinimizeSetSections);
		}

		/// <summary>
		/// Returns names already written as &lt;name&gt;, ?name or $name unchanged. Any other name
		/// is wrapped in angle brackets, so "total" becomes "&lt;total&gt;". A name such as "&lt;a"
		/// that starts with "&lt;" but does not end with "&gt;" is wrapped again.
		/// </summary>
		private static string MakeVariableName(string p)
		{
			if (p.StartsWith("<") && p.EndsWith(">"))
				return p;
			if (p.StartsWith("?"))
				return p;
			if (p.StartsWith("$"))
				return p;
			return "<" + p + ">";
		}

		/// <summary>
		/// Performs the same activator move as the Verify branch above, but on one given section
		/// only. It has no Default or "-" check and no recursion.
		/// </summary>
		private static void ExpandStore(MetaTextLine section)
		{
			var set = section.QueryNode("Set");
			if (set != null)
			{
				var store = section.QueryNode("Store");
				var toMove = new List<MetaTextLine>();
				foreach (var expr in set.Nodes)
				{
					if (expr.KeyValue.StartsWith("?activator."))
						toMove.Add( expr );
				}
				if (toMove.Count > 0)
				{
					if (store == null)
						store = section.AddNode("Store");
					foreach (var exprToMove in toMove)
					{
						store.AddNode(exprToMove.KeyValue.Substring(11) + ":" + MakeVariableName(exprToMove.Key));
						set.RemoveNode(exprToMove);
					}
					if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue))
						section.RemoveNode(set);
				}
			}
		}

		#endregion

		#region Minimize Calculations
		/// <summary>
		/// Acts only on a Send with an empty inline value, where scenarios sit under Send. Without
		/// a sibling Set, it introduces variables for repeated lambdas. With a Set, it replaces
		/// expressions in Send that already have a Set entry by that entry's variable name.
		/// </summary>
		private static void MinimizeCalculations( MetaTextLine handlers )
		{
			var send = handlers.QueryNode( "Send" );
			var set = handlers.QueryNode( "Set" );
			if ( send != null && string.IsNullOrEmpty( send.KeyValue ) )
			{
				if ( set == null )
				{
					var calcMap = BuildCalculationsMap( send );
					foreach ( var kv in calcMap )
					{
						var count = kv.Value;
						if ( count > 1 )
						{
							// Only expressions counted more than once by BuildCalculationsMap get
							// a local "?" variable. The name is derived from the expression by
							// MakeLocalVariableName.
							var varname = "?" + MakeLocalVariableName(kv.Key);
							IntroduceVariable(send, varname, kv.Key);

							// Set is created lazily, so it appears only if at least one variable
							// is introduced.
							if (set == null)
								set = handlers.AddNode("Set");
							set.AddChildren(varname, kv.Key);
						}
					}
				}
				else
				{
					// Maps each Set value starting with "?" or "<" to the variable name built from
					// its key. When the same value appears twice, the first entry wins.
					var toReplace = new Dictionary<string, string>();
					foreach (var variable in set.Nodes)
					{
						if (variable.KeyValue.StartsWith("?") || variable.KeyValue.StartsWith("<"))
							if ( !toReplace.ContainsKey( variable.KeyValue ) )
								toReplace.Add( variable.KeyValue, Refactor.MakeVariableName(variable.Key) );
					}
					// Keyword children of Send are skipped. For the rest, the scenario's own value
					// is rewritten, along with values two levels below it, but not the values of
					// its direct children.
					foreach ( var com in send.Nodes )
					{
						if ( !H.IsKeyword( com.Key ) )
						{
							com.KeyValue = Refactor.UpdateValue( com.KeyValue, toReplace );
							foreach (var com2 in com.Nodes)
								foreach ( var com3 in com2.Nodes )
								{
									com3.KeyValue = Refactor.UpdateValue(com3.KeyValue, toReplace);
								}
						}
					}
				}
			}
			// Children are visited after this node has been rewritten, so nested handlers get the
			// same treatment.
			handlers.InvokeOnNodes( MinimizeCalculations );
		}

		/// <summary>
		/// Replaces the expression text p with varname in every value three levels under Send
		/// (scenario, command, move), the same depth that BuildCalculationsMap counts.
		/// </summary>
		private static void IntroduceVariable(MetaTextLine send, string varname, string p)
		{
			foreach (var scen in send.Nodes)
			{
				foreach (var com in scen.Nodes)
					foreach (var mov in com.Nodes)
						mov.KeyValue = Refactor.Replace(mov.KeyValue, p, varname);
			}
		}

		/// <summary>
		/// In the first pass, each distinct lambda value three levels under Send is counted by
		/// exact occurrences. In the second pass, every other lambda value that contains it as a
		/// substring adds one more. For example, "a+b" appearing once inside "(a+b)*2" scores 2, so
		/// it qualifies for a variable.
		/// </summary>
		private static Dictionary<string, int> BuildCalculationsMap( MetaTextLine send )
		{
			var ret = new Dictionary<string, int>();

			foreach ( var scen in send.Nodes )
			{
				foreach ( var com in scen.Nodes )
				{
					foreach ( var mov in com.Nodes )
					{
						if ( MetaText.IsLambda( mov.KeyValue ) )
						{
							if ( ret.ContainsKey( mov.KeyValue ) )
								ret[ mov.KeyValue ]++;
							else
								ret[ mov.KeyValue ] = 1;
						}
					}
				}
			}
			// The loop runs over a snapshot so that counts in ret can be incremented while
			// iterating.
			foreach ( var kv in new Dictionary<string, int>(ret) )
			{
				foreach ( var scen in send.Nodes )
				{
					foreach ( var com in scen.Nodes )
					{
						foreach ( var mov in com.Nodes )
						{
							if ( MetaText.IsLambda( mov.KeyValue ) )
							{
								if ( mov.KeyValue != kv.Key && mov.KeyValue.Contains( kv.Key ) )
									ret[ kv.Key ]++;
							}
						}
					}
				}
			}
			return ret;
		}
		#endregion

		#region Module refactoring
		/// <summary>
		/// Each handler two levels below gets a fresh knownValues map, so constants never carry
		/// over from one handler to another.
		/// </summary>
		private static void RemoveRedundandCalculations(MetaTextLine handlers)
		{
			foreach (var section in handlers.Nodes)
			{
				foreach (var handler in section.Nodes)
				{
					var knownValues = new Dictionary<string, string>();
					RemoveRedundandCalculationsInHandler(handler, knownValues);
				}
			}
		}

		private static void RemoveRedundandCalculationsInHandler(MetaTextLine handler, Dictionary<string, string> knownValues)
		{
			switch (handler.Key)
			{
				// A Verify section starts from an empty map and ignores the caller's values.
				// Non-keyword children whose own key does not start with "?activator." give
				// "?activator.<key>" constants. Because Dictionary.Add throws on a repeated key,
				// these keys must be unique within a section.
				case "Verify":
					foreach (var section in handler.Nodes)
					{
						if (section.Key != "Default")
						{
							var startKnownValues = new Dictionary<string, string>();
							foreach (var s in section.Nodes)
							{
								if (!H.IsKeyword(s.Key) && !s.Key.StartsWith("?activator."))
								{
									foreach (var l in s.Nodes)
									{
										if (IsConstant(l.KeyValue))
											startKnownValues.Add("?activator." + l.Key, l.KeyValue);
									}
								}
							}
							foreach (var k in section.Nodes)
							{
								if (H.IsKeyword(k.Key))
								{
									// Only keyword children, such as Set or Send, have known
									// values substituted into them.
									RemoveRedundandCalculationsInHandler(k, startKnownValues);
								}
							}

						}
					}
					break;
				case "Receive":
					foreach (var section in handler.Nodes)
					{
						if (section.Key != "Default")
						{
							// A Receive section inherits only the "?activator." constants. It then
							// adds "?event.<key>" constants through the indexer, so a repeated key
							// keeps its last value.
							var endKnownValues = new Dictionary<string, string>();
							foreach (var kv in knownValues)
							{
								if (kv.Key.StartsWith("?activator."))
									endKnownValues.Add(kv.Key, kv.Value);
							}
							foreach (var s in section.Nodes)
							{
								if (!H.IsKeyword(s.Key))
								{
									foreach (var l in s.Nodes)
									{
										if (IsConstant(l.KeyValue))
											endKnownValues["?event." + l.Key] = l.KeyValue;
									}
								}
							}

							foreach (var k in section.Nodes)
							{
								if (H.IsKeyword(k.Key))
								{
									RemoveRedundandCalculationsInHandler(k, endKnownValues);
								}
							}

						}
					}
					break;
				default:
					// Any other node has its own value rewritten with the known constants, and
					// then its children are visited with the same map.
					var s1 = handler.KeyValue;
					handler.KeyValue = Refactor.UpdateValue(s1, knownValues);
					foreach (var handl in handler.Nodes)
						RemoveRedundandCalculationsInHandler(handl, knownValues);
					return;
			}
		}

		/// <summary>
		/// A value is constant unless it contains ":" after its first character or is just "*" once
		/// trimmed. For example, "5" is constant, while "a:b" and " * " are not.
		/// </summary>
		private static bool IsConstant(string p)
		{
			if (p.IndexOf(":", System.StringComparison.Ordinal) > 0) return false;
			return p.Trim() != "*";
		}
		#endregion

		#region Remove redundant Verify

    /// <summary>
    /// Удаляет в случае если обработчик Verify содержит секции которые тождественны обработчику, т.е. и не имеют смысла
    /// например Set : или пустая секция
    /// В этом случае обрабатчик отбрасвается.
    /// <remarks>Уаление обработчика Verify полезно так как он, кроме перезаписи данных несет опасность 
    /// дополнительного поиска по правилам.</remarks>
    /// <remarks>Пример:
    /// <code>
    /// Verify :
    ///		# : *
    ///			Send : ...
    /// </code>
    /// Обработчик Verify отбрасывается.
    /// </remarks>
    /// </summary>
    /// <param name="handlers"></param>
    private static void RemoveRedundantVerify(MetaTextLine handlers)
		{
			// A Verify is folded only when it has exactly one section. In that section, every
			// child other than Set, Store, Send or Raise must have no children of its own.
			if (handlers.Key == "Verify" )
			{
			    if (handlers.Nodes.Count != 1) return;
				var handler = handlers.Nodes[0];
				foreach (var n in handler.Nodes)
				{
					switch (n.Key)
					{
						case "Set":
						case "Store":
						case "Send":
						case "Raise":
							break;
              default:
                  if ( n.Nodes.Count > 0 )
                      return;
                  break;
          }
      }
				// Send and Raise nodes, then Set, then Store, are merged into the Verify's parent
				// before the Verify node is removed from it by key.
				foreach (var send in handler.FilterNodes(x => x.Key == "Raise" || x.Key == "Send"))
					handlers.Parent.AddOrMergeChildren(send);

				var set = handler.QueryNode("Set");
				if (set != null)
				{
					handlers.Parent.AddOrMergeChildren(set);
				}
				
				var store = handler.QueryNode("Store");
				if (store != null)
				{
					handlers.Parent.AddOrMergeChildren(store);
				}

				handlers.Parent.RemoveNode("Verify");
			}
			else
			{
				// When a Verify child exists, only that child is processed and its siblings are
				// not recursed into. Otherwise every child is visited.
				var h = handlers.QueryNode("Verify");
				if (h != null)
					RemoveRedundantVerify(h);
				else
					handlers.InvokeOnNodes(RemoveRedundantVerify);
			}
		}
		#endregion

		#region Expand Async
		/// <summary>
		/// Создает Receive-обработчик для Send-конструкций с Invoke-ом
		/// Метод Проверяется
		/// </summary>
		/// <param name="line"></param>
		static void ExpandAsync(MetaTextLine line)
		{
			// Applies when a node has an Invoke child. Await, Send, Raise, Invoke, Set and Select
			// are detached from the Invoke, and whatever remains is the call to make. The code
			// then generates a Receive section that waits for the answer and runs the detached
			// continuation.
			var send = line.QueryNode("Send");
			var invoke = line.QueryNode("Invoke");
			if (invoke != null)
			{
				var await = invoke.QueryNode("Await");
			  var invsend = invoke.QueryNode("Send");
			  var invraise = invoke.QueryNode("Raise");
			  var invinvoke = invoke.QueryNode("Invoke");
			  var asyncSet = invoke.QueryNode("Set");
				var select = invoke.QueryNode("Select");

        if (invsend != null)
					invoke.RemoveNode(invsend);
				if (invraise != null)
					invoke.RemoveNode(invraise);
				if (await != null)
					invoke.RemoveNode(await);
        if ( invinvoke != null )
          invoke.RemoveNode( invinvoke );
        if ( asyncSet != null )
          invoke.RemoveNode( asyncSet );
        if ( select != null )
					invoke.RemoveNode( select );
        // An Invoke holding nothing but modifiers is left alone. This early return also skips the
        // recursion over line's children at the end.
        if ( invoke.Nodes.Count == 0 )
					return;
			  if (send != null)
				{
				  // An inline "Send : target" form is first turned into a scenario "00" that holds
				  // the old value and children. This requires exactly one child; otherwise it
				  // throws.
				  if (send.KeyValue != string.Empty)
				  {
				    if (send.NodesCount != 1)
				      throw new Exception("Invalid Syntax Construction");
				    var bak = new List<MetaTextLine>();
				    bak.AddRange( send.Nodes );
				    send.Nodes.Clear();
				    var sce = send.AddChildren( "00", send.KeyValue );
				    sce.AddRange( bak );
				    send.KeyValue = "";
				  }
				  line.RemoveNode(invoke);
          // The Invoke becomes a further scenario of the existing Send, keyed by the next free
          // section index. Without a Send, the Invoke itself is renamed to Send.
          invoke.Key = Refactor.QueryNextSectionIndex(send);
					send.AddChildren( invoke );
				}
				else
				{
					send = invoke;
					send.Key = "Send";
				}

				var invinvokeName = invoke.Nodes[ 0 ].Key;
        // The answer message defaults to the first call's key plus "Answer", followed by its
        // value; for example, "GetPrice : item" gives "GetPriceAnswer : item". An Await value
        // replaces it.
        var invinvokeAnswerName = invinvokeName + "Answer" + " : " + invoke.Nodes[0].KeyValue;
        if (await != null )
          invinvokeAnswerName = await.KeyValue;

        // The default name always contains "Answer : ", so this error can only come from an Await
        // with an empty value.
        if (string.IsNullOrEmpty( invinvokeAnswerName ))
        {
          RegisterError( "E0080044 Неверное оформление конструкции Await Образ не будет работоспособен" );
        }

				var invinvokeanswer = new MetaTextLine(0, "Receive");

				// Without Select, one Receive section "01 : *" matches the answer message, with
				// the Await children attached, and carries the detached Send, Raise, Invoke and
				// Set.
				if ( select == null )
				{
					var f = invinvokeanswer.AddChildren( "01", "*" );
					var h = new MetaTextLine(0, invinvokeAnswerName);
					if ( await != null )
						h.AddRange( await.Nodes );
				  f.AddChildren( h );
          if ( invsend != null )
					  f.AddChildren( invsend );
          if ( invraise != null )
				  	f.AddChildren( invraise );
          if ( invinvoke != null )
            f.AddChildren( invinvoke );
          if ( asyncSet != null )
            f.AddChildren( asyncSet );
        }
				else
				{
					// With Select, each Select child gets its own section numbered 1, 2 and so on.
					// Its message carries a child whose key is the Select value and whose value is
					// the child's key. Clones of that child's nodes are followed by the same
					// continuation nodes.
					var v = 1;
					foreach ( var se in select.Nodes )
					{
						var y = invinvokeanswer.AddChildren( v + "", "*" );
						var h = new MetaTextLine(0, invinvokeAnswerName);
						if (await != null)
							h.AddRange(await.Nodes);
						h.AddChildren(select.KeyValue, se.Key);
						y.AddChildren(h);
            foreach ( var l in se.Nodes )
              y.AddChildren( l.Clone() );
            if ( invsend != null )
              y.AddChildren( invsend );
            if ( invraise != null )
              y.AddChildren( invraise );
            if ( invinvoke != null )
              y.AddChildren( invinvoke );
            if ( asyncSet != null )
              y.AddChildren( asyncSet );
						++v;
					}
				}
				send.AddChildren( invinvokeanswer );
			}
			line.InvokeOnNodes( ExpandAsync );
		}
		#endregion

		#region Expand Await
		/// <summary>
		/// Создает Receive-обработчик для Send-конструкций с Await-ом
		/// Метод не проверяется, т.к. применялся до появления более глаоьального ExpandAsync
		/// </summary>
		/// <param name="line"></param>
		static void ExpandAwait(MetaTextLine line)
		{
			// Performs the same expansion as ExpandAsync, but for a Send holding an Await
			// directly. The answer name comes only from the Await value, and the Receive is added
			// under that Send.
			foreach (var send in line.Nodes)
			{
				if (send.Key == "Send")
				{
					var await = send.QueryNode("Await");
					if (await != null)
					{
						var send2 = send.QueryNode("Send");
						var raise = send.QueryNode("Raise");
						var invoke = send.QueryNode("Invoke");
						var asyncSet = send.QueryNode("Set");
						var select = send.QueryNode("Select");
						if (send2 != null)
							send.RemoveNode(send2);
						if (raise != null)
							send.RemoveNode(raise);
						send.RemoveNode(await);
						if (invoke != null)
							send.RemoveNode(invoke);
						if (asyncSet != null)
							send.RemoveNode(asyncSet);
						if (select != null)
							send.RemoveNode( select );
						// Returning here also ends the loop, so later siblings in line are not
						// visited.
						if ( send.Nodes.Count == 0 )
							return;

						var answerName = await.KeyValue;

						if (string.IsNullOrEmpty(answerName))
            {
						  RegisterError("E0080044 Неверное оформление конструкции Await Образ не будет работоспособен");
						}

						var answer = new MetaTextLine(0, "Receive");

						if (select == null)
						{
							var f = answer.AddChildren("01", "*");
							var h = new MetaTextLine(0, answerName);
							// Await children always become the pattern of the answer message here,
							// because this branch requires an Await.
							h.AddRange(@await.Nodes);
							f.AddChildren(h);
							if (send2 != null)
								f.AddChildren(send2);
							if (raise != null)
								f.AddChildren(raise);
							if (invoke != null)
								f.AddChildren(invoke);
							if (asyncSet != null)
								f.AddChildren(asyncSet);
						}
						else
						{
							var v = 1;
							foreach (var se in select.Nodes)
							{
								var y = answer.AddChildren(v + "", "*");
								var h = new MetaTextLine(0, answerName);
								h.AddRange(@await.Nodes);
								h.AddChildren(select.KeyValue, se.Key);
								y.AddChildren(h);
								foreach (var l in se.Nodes)
									y.AddChildren(l.Clone());
								if (send2 != null)
									y.AddChildren(send2);
								if (raise != null)
									y.AddChildren(raise);
								if (invoke != null)
									y.AddChildren(invoke);
								if (asyncSet != null)
									y.AddChildren(asyncSet);
								++v;
							}
						}
						send.AddChildren(answer);
					}
				}
				// The recursion also walks into the Receive just added under this Send.
				ExpandAwait(send);
			}
		}
		#endregion

		#region Update Start Section

		/// <summary>
		/// Переделывает обработчики Receive в Verify.
		/// </summary>
		/// <param name="handlers"></param>
		private static void UpdateStartSection(MetaTextLine handlers)
		{
			// Renames every Receive found three levels down (section, handler, child) to Verify,
			// keeping its contents.
			foreach (var section in handlers.Nodes)
			{
				foreach (var handler in section.Nodes)
				{
					var receive = handler.QueryNode("Receive");
					if (receive != null)
						receive.Key = "Verify";
				}
			}
		}
		#endregion

		#region Expand On

    /// <summary>
    /// Раскрывает запись-сокращение On Событие ...
    /// <remarks>В ходе работы метода надо переписать записи
    /// <code>
    /// Scenario:
		///			Send	: A
		///			On		: B
		///				Send: C
		///			On		: D
		///				Raise: E
    /// </code>
    /// <code>
    /// Scenario:
		///			Send	: A
    /// Receive:
		///		# : B
		///      Send: C
		///		# : D
		///      Raise: E
    /// 
    /// </code>
    /// </remarks>
    /// </summary>
    /// <param name="line"></param>
    private static void ExpandOn(MetaTextLine line)
		{
		  // Rewritten nodes that must disappear are gathered in toRemove and deleted after the
		  // loop, because line.Nodes is being enumerated.
		  var toRemove = new List<MetaTextLine>();
			foreach (var node in line.Nodes)
			{
				if (node.Key == "On")
				{

					// Handles the keyed form "On : B". The branch below handles a node whose raw
					// Value reads "On B".
					var value = node.KeyValue.Trim();
					var msg = value;
					FCounter++;
					// FCounter is shared across the whole run, so each generated "<n> : *" section
					// gets a distinct key; the first gets "1 : *".
					var cms = new MetaTextLine(0, FCounter.ToString() + " : *");
					var cms2 = cms.AddNode(msg);
					foreach (var child in node.Nodes)
					{
						// Send, Raise, Set and Invoke children become actions of the new section.
						// Any other child is treated as part of the event pattern and goes under
						// the message node.
						if (child.Key == "Send" || child.Key == "Raise" || child.Key == "Set" || child.Key == "Invoke" )
							cms.AddChildren(child);
						else
							cms2.AddChildren(child);
					}
					node.Clear();
					// The first On under a parent is itself turned into the Receive node. Later On
					// nodes find that Receive, add their section to it and are removed, which
					// yields the single Receive shown in the summary example.
					var receive = node.Parent.QueryNode("Receive");
					if (receive == null)
					{
						node.Value = "Receive";
						receive = node;
					}
				  else
            toRemove.Add( node );
					receive.AddChildren(cms);
					// The new section is expanded too, so On nodes nested in its actions are
					// unfolded.
					ExpandOn( cms );
				}
				else if (node.Value.Trim().StartsWith("On "))
				{
					// Substring(2) removes "On" before trimming, so "On Ready" yields the message
					// "Ready".
					var msg = node.Value.Trim().Substring(2).Trim();
					FCounter++;
          var cms = new MetaTextLine(0, FCounter.ToString() + " : *");
					var cms2 = cms.AddNode(msg);
					foreach (var child in node.Nodes)
					{
						if (child.Key == "Send" || child.Key == "Raise" || child.Key == "Set" || child.Key == "Invoke" )
							cms.AddChildren(child);
						else
							cms2.AddChildren(child);
					}
					node.Clear();
					var receive = node.Parent.QueryNode("Receive");
					if (receive == null)
					{
						node.Value = "Receive";
						receive = node;
					}
          else
            toRemove.Add( node );
					receive.AddChildren(cms);
					ExpandOn( cms );
				}
				else
					ExpandOn(node);
			}
			line.RemoveNodes( toRemove );
		}
		#endregion

		/// <summary>
		/// An Answer with no inline value becomes a Send addressed to "?activator.SourceId". It is
		/// detached from line and merged back through DslTemplate.Merge, then recursion continues
		/// over line's children.
		/// </summary>
		private static void ExpandAnswer(MetaTextLine line)
		{
			var send = line.QueryNode("Answer");
			if (send != null && string.IsNullOrEmpty(send.KeyValue))
			{
				send.Parent = null;
				line.RemoveNode(send);
				send.Key = "Send";
				send.KeyValue = "?activator.SourceId";
				DslTemplate.Merge(line, send);
			}
			line.InvokeOnNodes(ExpandAnswer);
		}


    /// <summary>
    /// Returns the name of the directory two levels above root; for example,
    /// "work/goal/mods/canvas" gives "goal".
    /// </summary>
    private static string FindGoal( string root )
    {
      return Path.GetFileName( Path.GetDirectoryName( Path.GetDirectoryName( root ) ) );
    }

		/// <summary>
		/// Reads root/module.utx, then the node named after root's last path segment. Connections
		/// entries are registered as "&lt;key&gt;" global variables with possible types, and
		/// Properties entries as names only. Only the type map is reset here, so names from earlier
		/// calls stay in FGlobalVariables.
		/// </summary>
		private static void LoadGlobalVariables(string root)
    {
      FGlobalVariableTypes.Clear();
			string canvas = Path.GetFileName(root);
			if (File.Exists(root+Path.DirectorySeparatorChar + "module.utx"))
			{
			  var text = MetaTextParser.ParseFile(root+Path.DirectorySeparatorChar + "module.utx");
				var wa = text.QueryNode(canvas);
			  if (wa != null)
			  {
			    var connections = wa.QueryNode("Connections");
			    var properties = wa.QueryNode("Properties");
			    if (connections != null)
			    {
			      foreach (var variable in connections.Nodes)
			      {
			        FGlobalVariables.Add("<" + variable.Key + ">");
              FGlobalVariableTypes[ "<" + variable.Key + ">" ] = DetectPossibleTypes(variable);
        }
      }

			    if (properties != null)
			    {
			      foreach (var variable in properties.Nodes)
			      {
			        FGlobalVariables.Add("<" + variable.Key + ">");
          }
        }
			  }
      }
    }

    /// <summary>
    /// The possible types are the child keys of a Type node, or an empty list when there is none.
    /// </summary>
    private static IList<string> DetectPossibleTypes( MetaTextLine l )
    {
      var typeNode = l.QueryNode( "Type" );
      if ( typeNode != null )
        return typeNode.GetChildKeyNames();
      return new List<string>();
    }

    /// <summary>
    /// Rereads root/module.utx and adds a Variable child to each Connections or Properties entry
    /// whose "&lt;key&gt;" has a mapping in FVariables. It then appends Goal and writes the result
    /// to obj/module.utx. Nothing is written if the file or the canvas node is absent.
    /// </summary>
    private static void RewriteModuleUtx(string root, string obj, string goal)
    {
			string canvas = Path.GetFileName(root);
			if (File.Exists(root+Path.DirectorySeparatorChar + "module.utx") )
			{
			  var text = MetaTextParser.ParseFile(root+Path.DirectorySeparatorChar + "module.utx");
				var wa = text.QueryNode(canvas);
			  if (wa != null)
			  {
			    var connections = wa.QueryNode("Connections");
			    var properties = wa.QueryNode("Properties");

			    if (connections != null)
			    {
			      foreach (var variable in connections.Nodes)
			      {
              string value;
              if ( FVariables.TryGetValue( "<" + variable.Key + ">", out value ) )
			          variable.AddChildren( "Variable", value );
			      }
			    }
			    if (properties != null)
			    {
			      foreach (var variable in properties.Nodes)
			      {
			        string value;
			        if ( FVariables.TryGetValue( "<" + variable.Key + ">", out value ) )
			          variable.AddChildren( "Variable", value );
			      }
			    }
			    FixParents( wa );
					wa.AddChildren("Goal", goal);

					string content = text.Serialize( "" ).TrimStart();
					// The content is encoded with the Windows-1251 code page, not UTF-8.
					File.WriteAllBytes(obj + Path.DirectorySeparatorChar + "module.utx", Encoding.GetEncoding(1251).GetBytes(content));
				}
			}
		}

		private static void RewriteStateMachine( MetaTextLine machine )
		{
			// исключим тупые переходы.
			var sta = machine.QueryNode("States");
			if (sta == null) return;

			// A non-default transition whose Handler value equals the Default transition's Handler
			// is deleted, because the default already produces that outcome. States with no
			// Transitions, no Default or no default Handler are skipped.
			foreach (var state in sta.Nodes)
			{
				var transitions = state.QueryNode("Transitions");
				if (transitions == null) continue;
				var defaultTransition = transitions.QueryNode("Default");
				if (defaultTransition == null) continue;
				var handler = defaultTransition.QueryNode("Handler");
				if (handler == null) continue;
				var toDelete = new List<MetaTextLine>();
				foreach(var tr in transitions.Nodes)
				{
					if (tr.Key == "Default") continue;
					var otherHandler = tr.QueryNode("Handler");
					if (otherHandler == null) continue;
					if (otherHandler.KeyValue == handler.KeyValue)
						toDelete.Add(tr);
				}
				transitions.RemoveNodes( toDelete );
			}
			FixParents( machine );
			// теперь оптимизируем одинаковые состояния
			var doRepeat = new List<KeyValuePair<MetaTextLine, MetaTextLine>>();

			do
			{
				// одна итерация
				doRepeat.Clear();
				var toCompare = new List<MetaTextLine>(500);
				// The first stage compares "@es" states pairwise with the two-argument
				// CompareStates. It removes the second state of each equal pair and redirects
				// links to the first.
				while (true)
				{
					foreach (var node in sta.Nodes)
						if (node.Key.StartsWith("@es"))
							toCompare.Add(node);

					// At most 100 pairs are collected per scan. When the cap is reached, the scan
					// restarts on the reduced list; for example, 150 duplicate pairs take at least
					// two scans.
					for (var q1 = 0; q1 < toCompare.Count - 1 && doRepeat.Count < 100; ++q1)
						for (var q2 = q1 + 1; q2 < toCompare.Count && doRepeat.Count < 100; ++q2)
						{
							if (CompareStates(toCompare[q1], toCompare[q2]))
							{
								doRepeat.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(toCompare[q1], toCompare[q2]));
							}
						}
					foreach (var pair in doRepeat)
					{
						// RemoveNode returning false means the state was already removed through
						// an earlier pair, so no links are redirected for it.
						if (sta.RemoveNode(pair.Value))
						{
						  Console.WriteLine("[AI] Удаляется состояние {0}", pair.Value.Key);
							ChangeLinksTo(pair.Value.Key, pair.Key.Key, sta);
						}
					}
					toCompare.Clear();
					if (doRepeat.Count == 100)
					{
						doRepeat.Clear();
						continue;
					}
					break;
				}
				foreach (var node in sta.Nodes)
					if (node.Key.StartsWith("@es"))
						toCompare.Add(node);
				FixParents(machine);

				doRepeat.Clear();
				// The second stage uses the CompareStates overload that also receives the states
				// list. Before removing the duplicate, it merges the duplicate's outgoing
				// transitions into the kept state.
				for (var q1 = 0; q1 < toCompare.Count - 1; ++q1)
					for (var q2 = q1 + 1; q2 < toCompare.Count; ++q2)
					{
						if (CompareStates(toCompare[q1], toCompare[q2], sta))
						{
							doRepeat.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(toCompare[q1], toCompare[q2]));
						}
					}
				foreach (var pair in doRepeat)
				{
					MergeOutputLinks(pair.Key, pair.Value);
					if (sta.RemoveNode(pair.Value))
						ChangeLinksTo(pair.Value.Key, pair.Key.Key, sta);
					// Only the first pair is applied per pass, because each merge can change which
					// states compare equal. The do-while loop repeats until this stage finds no
					// pair.
					break;
				}
			} while (doRepeat.Count > 0);
		}

		/// <summary>
		/// Both states must have a Transitions node. Transitions whose key the kept state lacks are
		/// moved over, and the removed state's transitions are then cleared.
		/// </summary>
		private static void MergeOutputLinks(MetaTextLine toStore, MetaTextLine toRemove)
		{
			var trs = toStore.QueryNode("Transitions");
			var toFeed = toRemove.QueryNode("Transitions");
			foreach (var con in toFeed.Nodes)
			{
				if (trs.QueryNode(con.Key) == null)
				{
					trs.AddChildren(con);
				}
			}
			toFeed.Clear();
		}

		/// <summary>
		/// Every transition in every state whose value names oldName is redirected to newName.
		/// </summary>
		private static void ChangeLinksTo(string oldName, string newName, MetaTextLine states)
		{
			foreach (var state in states.Nodes)
			{
				var transitions = state.QueryNode("Transitions");
				if (transitions == null) continue;
				foreach (var tr in transitions.Nodes)
				{
					if ( tr.KeyValue == oldName )
						tr.KeyValue = newName;
				}
			}
		}
	}
}
