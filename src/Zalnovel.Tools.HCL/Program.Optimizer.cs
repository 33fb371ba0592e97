/*
 * Rewrites handler trees and the state machine that refers to them, all held as MetaTextLine
 * trees, and counts the rewrites it makes. RunOptimization runs a fixed sequence of passes over
 * every handler under each non-"<root>" group of handlers. Many passes first collect candidates
 * and only then split, replace or remove them, removing replaced handlers from main and updating
 * machine. The two CompareStates overloads test whether two states may be treated as one, the
 * GenerateMapping family turns a key-to-value dictionary into an "HclM" mapping node plus an
 * expression template, and FindDifferences compares trees path by path. The static counters
 * FCounter and FMappingsCounter and the collections FHclMappings and FHandlersToDelete are shared
 * across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		#region Optimizer
		/// <summary>
		/// Looser merge test than the two-argument overload. Both states need equal IsEndState and
		/// Transitions values, and every transition of both must carry one shared non-empty value.
		/// At least one transition key of s1 must exist in s2 with equal content, no ".Default" key
		/// of one state may cover a key prefix of the other, and transitions into s1 from any state
		/// in states must not conflict with those into s2. A missing IsEndState or Transitions node
		/// gives false.
		/// </summary>
		private static bool CompareStates(MetaTextLine s1, MetaTextLine s2, MetaTextLine states)
		{
			MetaTextLine s1IsEndState = s1.QueryNode("IsEndState");
			MetaTextLine s2IsEndState = s2.QueryNode("IsEndState");

			if (s1IsEndState == null || s2IsEndState == null || s1IsEndState.KeyValue != s2IsEndState.KeyValue)
				return false;

			MetaTextLine s1Transitions = s1.QueryNode("Transitions");
			MetaTextLine s2Transitions = s2.QueryNode("Transitions");

			if (s1Transitions == null || s2Transitions == null || s1Transitions.KeyValue != s2Transitions.KeyValue)
				return false;

			// Holds the KeyValue of s1's transitions; the first non-empty value sets it and any
			// later different value rejects the pair.
			string sDefaultValue = "";
			
			// проходим по списку переходов в первом состоянии
			bool bFoundAny = false;
			foreach (MetaTextLine s1Transition in s1Transitions.Nodes)
			{
				if (string.IsNullOrEmpty(sDefaultValue))
					sDefaultValue = s1Transition.KeyValue;
				else if (sDefaultValue != s1Transition.KeyValue)
					return false;

				// Keys missing from s2 are allowed here; only keys present in both states must be
				// equal through IsEqual.
				MetaTextLine s2Transition = s2Transitions.QueryNode(s1Transition.Key);
				if(s2Transition != null)
				{
					if (!MetaTextLine.IsEqual(s2Transition, s1Transition))
						return false;

					bFoundAny = true;
				}
				// Every s1 key is checked against every s2 key, not only the matching one. The 8
				// removed characters are the length of ".Default", so "A.Default" is cut to the
				// prefix "A", which clashes with an s2 key such as "A.x".
				foreach (var mtlSecondNode in s2Transitions.Nodes)
				{
					// если в первом обработчике встречается секция Default, а во втором имеется секция 
					// соответствующая первой части префикса , то это могут быть разные обработчики. Например :
					// обработчики T5.mov((ResetHandlerIndex+3)*8+PrHandlerIndex).Default и T5.mov(ResetHandlerIndex+3).Default принадлежат разным обработчикам
					if (s1Transition.Key.EndsWith(".Default") && mtlSecondNode.Key.StartsWith(s1Transition.Key.Substring(0, s1Transition.Key.Length - 8)))
						return false;
					// Same check with the roles swapped, so a ".Default" key in s2 also rejects
					// the pair when it covers an s1 key.
					if (mtlSecondNode.Key.EndsWith(".Default") && s1Transition.Key.StartsWith(mtlSecondNode.Key.Substring(0, mtlSecondNode.Key.Length - 8)))
						return false;

				}
			}
			// An s1 with no transitions, or with no key shared with s2, ends here with false.
			if (!bFoundAny || string.IsNullOrEmpty(sDefaultValue))
				return false;

			// проходим по списку переходов во втором состоянии на предмет соответствия значения по умолчанию 
			foreach (MetaTextLine s2Transition in s2Transitions.Nodes)
			{
				// Every transition of s2 must carry the same value as s1's, including transitions
				// under keys that s1 does not have.
				if (sDefaultValue != s2Transition.KeyValue)
					return false;
			}

			// проверка конфликта переходов в сравниваемые состояния
			List<MetaTextLine> listStateTransitions1 = new List<MetaTextLine>();
			List<MetaTextLine> listStateTransitions2 = new List<MetaTextLine>();
			// Collects incoming transitions: every transition of any state whose value equals
			// s1.Key or s2.Key. A transition matching s1.Key goes only into the first list.
			foreach (MetaTextLine node in states.Nodes)
			{
				if (node.QueryNode("Transitions") == null) continue;
				foreach (var nodeTransition in node.QueryNode("Transitions").Nodes)
				{
					if (nodeTransition.KeyValue == s1.Key)
					{
						listStateTransitions1.Add(nodeTransition);
					}
					else if (nodeTransition.KeyValue == s2.Key)
					{
						listStateTransitions2.Add(nodeTransition);
					}
				}
			}
			// Merging is refused if any transition into s1 conflicts with any transition into s2
			// according to FindConflict.
			foreach (var nodeTransitionS1 in listStateTransitions1)
			{
				if (FindConflict(listStateTransitions2, nodeTransitionS1))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Reports a conflict when two equal keys have different Handler children, or when a
		/// ".Default" key on either side covers the other key once its 8-character suffix is
		/// removed. The prefix test also runs after equal keys with equal handlers, so two keys
		/// both equal to "X.Default" still count as a conflict.
		/// </summary>
		private static bool FindConflict(IEnumerable<MetaTextLine> transitions, MetaTextLine transition)
		{
			foreach (MetaTextLine t in transitions)
			{
				if (t.Key == transition.Key)
				{
					MetaTextLine secondHandler = t.QueryNode("Handler");
					MetaTextLine firstHandler = transition.QueryNode("Handler");
					if (!MetaTextLine.IsEqual(secondHandler, firstHandler))
						return true;
				}
				if (t.Key.EndsWith(".Default"))
				{
					if(transition.Key.StartsWith(t.Key.Substring(0, t.Key.Length - 8)))
						return true;
				}
				if (transition.Key.EndsWith(".Default"))
				{
					if (t.Key.StartsWith(transition.Key.Substring(0, transition.Key.Length - 8)))
						return true;
				}
			}
			// An empty transitions sequence never conflicts.
			return false;
		}

		/// <summary>
		/// Strict equality test. Both states need the same number of child nodes, equal IsEndState
		/// values, and Transitions sections of the same size that compare equal through IsEqual.
		/// The count checks run before the deeper IsEqual call.
		/// </summary>
		private static bool CompareStates(MetaTextLine s1, MetaTextLine s2)
		{
			if (s1.Nodes.Count != s2.Nodes.Count)
				return false;

			MetaTextLine s1IsEndState = s1.QueryNode("IsEndState");
			MetaTextLine s2IsEndState = s2.QueryNode("IsEndState");

			if (s1IsEndState == null || s2IsEndState == null || s1IsEndState.KeyValue != s2IsEndState.KeyValue)
				return false;

			MetaTextLine s1Transitions = s1.QueryNode("Transitions");
			MetaTextLine s2Transitions = s2.QueryNode("Transitions");

			return s1Transitions != null && s2Transitions != null && s1Transitions.Nodes.Count == s2Transitions.Nodes.Count
				   && MetaTextLine.IsEqual(s1Transitions, s2Transitions);

		}

		/// <summary>
		/// Applies the optimization passes in order and returns the number of changes counted.
		/// Later passes work on the handlers and machine as earlier passes left them, so reordering
		/// the passes changes the output. bSmallOptimization only affects the final caching pass,
		/// where it turns off full declarative mode.
		/// </summary>
		private static int RunOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine, bool bSmallOptimization)
		{
			// result is captured by the lambdas passed to RunOnAllHandlers, so their increments
			// are added here too.
			var result = 0;

			// специальный, первоочередной проход по всем обработчикам с целью устранения избыточности в секциях верификации
			RunOnAllHandlers(handlers, x =>
			{
				if (RemoveDefaultSectionInVerify(x, machine))
				{
					++result;
				}
			});

			// Groups keyed "<root>" are skipped here and in every later pass; the handlers
			// themselves are the children of the remaining groups.
			foreach (MetaTextLine l in handlers.Nodes)
			{
				if (l.Key != "<root>")
				{
					foreach (var o in l.Nodes)
					{
						SimplifyActivatorUsage(o);
						SimplifyActivatorUsageInSendRaise(o);
					}
				}
			}
			FixParents(handlers);

			// This overload returns a count that is added to result. Each handler accepted by
			// CanDisjoinHandler is split into main and machine and then removed from main.
			result += RunOnAllHandlers(handlers, "Разделение обработчика", CanDisjoinHandler,
				h =>
				{
					SplitHandler(h, main, machine);
					main.RemoveNode(h);
				});

			// проверка обработчиков на предмет разделения на поля Set и Verify
			List<KeyValuePair<MetaTextLine, HashSet<string>>> handlersToDisjoin = new List<KeyValuePair<MetaTextLine, HashSet<string>>>();
			HashSet<string> activatorsToDisjoin;
			// Splitting waits until the scan is finished, so the loops over handlers.Nodes are not
			// running while SplitHandler and RemoveNode rewrite the tree.
			// VerifyStateMachineForDisjoin is still called during the scan, once per candidate.
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						activatorsToDisjoin = CanDisjoinHandlerWithDefaultSection(o);
						if (activatorsToDisjoin.Count > 0)
						{
							Console.WriteLine("[AI] Разделение обработчика с секцией Default : " + o.Key);
							handlersToDisjoin.Add(new KeyValuePair<MetaTextLine, HashSet<string>>(o, activatorsToDisjoin));
							VerifyStateMachineForDisjoin(o, activatorsToDisjoin, machine);
						}
					}
				}
			}
			foreach (var iter in handlersToDisjoin)
			{
				SplitHandler(iter, main, machine);
				main.RemoveNode(iter.Key);
				++result;
			}

			// проход по списку обработчиков на предметы разделения неверифицируемой линии на отправку и на обработку
			List<MetaTextLine> handlersForSplitting = new List<MetaTextLine>();
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (CanSplitSendReceiveHandler(o))
						{
							Console.WriteLine("[AI] Разделение обработчика : " + o.Key);
							handlersForSplitting.Add(o);
						}
					}
				}
			}
			foreach (MetaTextLine h in handlersForSplitting)
			{
				// When SplitSendReceiveHandler returns true, the original handler stays in main;
				// either way the pass is counted.
				if (!SplitSendReceiveHandler(h, main, machine))
				{
					main.RemoveNode(h);
				}
				++result;
			}
			handlersForSplitting.Clear();

			// проход по списку обработчиков на предмет упрощения обработчиков на тактовом уровне
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (CanSimplifyHandler(o))
						{
							Console.WriteLine("[AI] Разделение обработчика по линии Send/Receive : " + o.Key);
							handlersForSplitting.Add(o);
							++result;
						}
					}
				}
			}
			foreach (MetaTextLine mtlHandler in handlersForSplitting)
			{
				SimplifyHandler(mtlHandler, main, machine);
				main.RemoveNode(mtlHandler);
				++result;
			}
			handlersForSplitting.Clear();

			// проход по списку обработчиков на предмет упрощения неверифицированных обработчиков
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (CanSimplifyVerifyHandler(o))
						{
							Console.WriteLine("[AI] Упрощение обработчика : " + o.Key);
							handlersForSplitting.Add(o);
							++result;
						}
					}
				}
			}
			// TrySimplifyVerify runs on all handlers after the candidates are picked but before
			// SimplifyVerifyHandler rewrites them.
			RunOnAllHandlers(handlers, TrySimplifyVerify);
			foreach (MetaTextLine h in handlersForSplitting)
			{
				SimplifyVerifyHandler(h, main, machine);
				main.RemoveNode(h);
				++result;
			}

			FixParents(handlers);
			RemoveRedundantVerify(handlers);

			Dictionary<string, string> redundantHandlers = new Dictionary<string, string>();
			// Pairwise duplicate search within each group. For nodes A, B and C where B and C both
			// match A, the dictionary gets B→A and C→A, and B and C are marked so they are not
			// used later as the handler to keep.
			foreach (var hroot in handlers.Nodes)
			{
				if (hroot.Key != "<root>")
				{
					var isExclude = new List<bool>();
					for (int i = 0; i < hroot.Nodes.Count; i++)
						isExclude.Add(false);

					for (int i = 0; i < hroot.Nodes.Count; i++)
					{
						if (!isExclude[i])
						{
							for (int j = i + 1; j < hroot.Nodes.Count; j++)
							{
								if (CompareHandlers(hroot.Nodes[i], hroot.Nodes[j]))
								{
									redundantHandlers.Add(hroot.Nodes[j].Key, hroot.Nodes[i].Key);
									isExclude[j] = true;
								}
							}
						}
					}
				}
			}
			foreach (var item in redundantHandlers)
			{
				// ChangeHandlerTo receives the kept handler's key first and the duplicate's key
				// second, before the duplicate is removed from main.
				ChangeHandlerTo(machine, item.Value, item.Key);
				Console.WriteLine("[AI] Удаление ненужного обработчика : " + item.Key);
				main.RemoveNode(item.Key);
				++result;
			}
			handlersForSplitting.Clear();

			// проходим по списку обработчиков на предмет выделения секций Default при знаниях о реяих состояниях
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (CanDisjoinDefaultSection(o))
						{
							Console.WriteLine("[AI] Splitting default section in handler : " + o.Key);
							handlersForSplitting.Add(o);
						}
					}
				}
			}
			foreach (MetaTextLine h in handlersForSplitting)
			{
				SimplifyVerifyHandlerWithDefault(h, main, machine);
				main.RemoveNode(h);
				++result;
			}

			// проверка слияния секций верификации
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (MergeVerifySections(o))
						{
							++result;
						}
					}
				}
			}
			FixParents(handlers);
			RemoveRedundantVerify(handlers);
			FixParents(handlers);

			// сдвигаем команды в обработчитках по независимым линиям
			UpdateStepNumbers(handlers);

			// выявляем ненужные обработчики и убираем ссылки на них из переходов машины состояний
			RunOnAllHandlers(handlers, DetectRedundantHandlers);
			MetaTextLine states = machine.QueryNode("States");
			if (states != null)
			{
				// Every transition whose Handler child names a handler listed in FHandlersToDelete
				// loses that Handler child; the transition itself stays.
				foreach (string handler in FHandlersToDelete)
				{
					foreach (MetaTextLine state in states.Nodes)
					{
						MetaTextLine transitions = state.QueryNode("Transitions");
						if (transitions != null)
						{
							foreach (MetaTextLine transition in transitions.Nodes)
							{
								MetaTextLine h = transition.QueryNode("Handler");
								if (h != null)
								{
									if (h.KeyValue == handler)
									{
										transition.RemoveNode("Handler");
									}
								}
							}
						}
					}
				}
			}
			FixLengthOnRegister(handlers);

			// проходим по списку обработчиков на предмет слияния линий validate
			RunOnAllHandlers(handlers, x =>
			{
				if (TryMergeVerifySections(x))
				{
					++result;
				}
			});
			FixParents(handlers);

			// проходим по списку обработчиков на предмет выделения секции receive
			List<MetaTextLine> newHandlers = new List<MetaTextLine>();
			List<MetaTextLine> forRemove = new List<MetaTextLine>();
			// Receive sections are split off only after the whole scan; the new handlers are
			// gathered in newHandlers and the originals in forRemove.
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						MetaTextLine receiveSection = CanReceiveBeDisjoined(o);
						if (receiveSection != null)
						{
							Console.WriteLine("[AI] Disjoining receive sections from {0} handler", o.Key);
							newHandlers.AddRange(DisjoinReceiveFromHandler(o, receiveSection, machine));
							forRemove.Add(o);
							++result;
						}
					}
				}
			}

			// The removals and additions are applied to the first non-"<root>" group only, after
			// which the loop stops.
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					h.RemoveNodes(forRemove);
					h.AddRange(newHandlers);
					break;
				}
			}
			newHandlers.Clear();
			forRemove.Clear();

			//проходим по списку обработчиков на предмет выделения секций verify
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (CanVerifyBeSplitted(o))
						{
							Console.WriteLine("[AI] Splitting verify in handler {0}", o.Key);
							newHandlers.AddRange(MakeChainFromHandler(o, machine));
							forRemove.Add(o);
							++result;
						}
					}
				}
			}

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					h.RemoveNodes(forRemove);
					h.AddRange(newHandlers);
					break;
				}
			}
			FixParents(handlers);

			// вычищаем все избыточности в обработчиках с условиями определения отправки
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						// Handlers whose value is "1" get type simplification, empty-section
						// removal, activator simplification and Set minimization; the others get
						// only empty-section removal. In both cases the verify changes need
						// exactly one activator from the machine.
						if (o.KeyValue == "1")
						{
							HashSet<string> activators = GetActivatorsListForHandler(o.Key, machine);
							if (activators.Count == 1)
							{
								MetaTextLine verify = o.QueryNode("Verify");
								if (verify != null)
								{
									if (SimplifyVerifySectionsType(verify, activators.First()))
									{
										++result;
									}

									if (RemoveRedundantVerifySections(verify, activators.First()))
									{
										Console.WriteLine("[AI] Удаление пустой секции в verify в обработчике " + o.Key);
										++result;
									}
								}
							}
							SimplifyActivatorUsage(o);
							MinimizeSetSections(o);
						}
						else
						{
							HashSet<string> activators = GetActivatorsListForHandler(o.Key, machine);
							if (activators.Count == 1)
							{
								MetaTextLine verify = o.QueryNode("Verify");
								if (verify != null)
								{
									if (RemoveRedundantVerifySections(verify, activators.First()))
									{
										++result;
									}
								}
							}
						}
					}
				}
			}

			// вычищаем избыточные переходы в машине состояний
			SimplifyMachine(states);
			forRemove.Clear();
			newHandlers.Clear();
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						// TryDisjoinCommonPart signals success by returning handlers, so a larger
						// newHandlers count marks o for removal.
						int iTempCount = newHandlers.Count;
						newHandlers.AddRange(TryDisjoinCommonPart(o, machine));
						if (newHandlers.Count != iTempCount)
							forRemove.Add(o);
					}
				}
			}
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					h.RemoveNodes(forRemove);
					h.AddRange(newHandlers);
					break;
				}
			}
			SimplifyMachine(states);

			// сокращаем условия определения типов событий
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						if (o.KeyValue == "1")
						{
							HashSet<string> activators = GetActivatorsListForHandler(o.Key, machine);
							if (activators.Count == 1)
							{
								TryCompressConditionActivator(o, activators.First());
							}
						}
						else
						{
							HashSet<string> activators = GetActivatorsListForHandler(o.Key, machine);
							if (activators.Count == 1)
							{
								TryCompressConditionEvent(o, activators.First());
							}
						}

						if (TryRemoveRedundantSections(o))
						{
							++result;
						}
					}
				}
				// This call sits inside the group loop, so it runs once for each group, "<root>"
				// included.
				FixLengthOnRegister(handlers);
			}

			// ищем случаи приведения задачи покрытия из составения отдельных значений к расчету с локальным вспомогательным отображением
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						List<MetaTextLine> chain;
						MetaTextLine newHandler;
						// On success the generated mappings are registered in FHclMappings and o's
						// children are replaced by newHandler's. o itself stays in its group, so
						// code holding o keeps the same node.
						if (CanVerifyBeReducedWithMapping(o, out chain, out newHandler))
						{
							foreach (var mapping in chain)
							{
								Console.WriteLine("[AI] Определение трансформации: " + mapping.Key);
								FHclMappings.AddChild(mapping);
							}
							Console.WriteLine("[AI] Внедрение трансформаций в обработчик: " + o.Key);
							o.Clear();
							o.AddRange(newHandler.Nodes);
							++result;
						}

						if (MergeVerifySectionsWithMapping(o, out chain, out newHandler))
						{
							foreach (var mapping in chain)
							{
								Console.WriteLine("[AI] Определение трансформации: " + mapping.Key);
								FHclMappings.AddChild(mapping);
							}
							Console.WriteLine("[AI] Слияние секций Verify через внедрение трансформаций в обработчик: " + o.Key);
							o.Clear();
							o.AddRange(newHandler.Nodes);
							++result;
						}
					}
				}
			}

			// FCounter is saved and restored around each handler, so every handler numbers its
			// cache variables from the same start. With FCounter at 5, each handler's first new
			// variable is numbered 6.
			int iTemp;
			// кешируем вычисления
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key != "<root>")
				{
					foreach (MetaTextLine o in h.Nodes)
					{
						iTemp = FCounter;
						CacheFormsCalculationResult(o, !bSmallOptimization);
						FCounter = iTemp;
					}
				}
			}

			return result;
		}

		// функция создания переменных для кеширования повторяющихся вычислений
		// в секциях Send обработчика и его вложенных узлов
		// isFullDeclarative - разрешаются смешанные вычисления выражений
		private static void CacheFormsCalculationResult(MetaTextLine h, bool isFullDeclarative)
		{
			var o = h.QueryNode("Send");
			if (o != null && string.IsNullOrEmpty(o.KeyValue))
			{
				var calculations = BuildCalculationsMap(o);
				foreach (var item in calculations)
				{
					if (item.Value > 1)
					{
						MetaTextLine setSection = h.QueryOrCreateNode("Set");
						// Outside full declarative mode, a form that mentions a variable already
						// declared in a non-empty Set is left uncached.
						if (!isFullDeclarative && setSection.NodesCount != 0)
						{
							if (!CheckForConflicts(setSection, item.Key))
								continue;
						}

						++FCounter;
						string variable = "?" + MakeLocalVariableName(FCounter.ToString());
						IntroduceVariable(o, variable, item.Key);
						setSection.AddChildren<string>(variable, item.Key);
					}
				}
			}

			// Below a node with Verify or Receive, the counter is restored after each child, so
			// sibling branches reuse the same variable numbers; elsewhere the numbering keeps
			// growing across children.
			o = h.QueryNode("Verify") ?? h.QueryNode("Receive");
			if (o != null)
			{
				foreach (var item in h.Nodes)
				{
					int iTemp = FCounter;
					CacheFormsCalculationResult(item, isFullDeclarative);
					FCounter = iTemp;
				}
			}
			else
			{
				foreach (var item in h.Nodes)
				{
					CacheFormsCalculationResult(item, isFullDeclarative);
				}
			}
		}

		/// <summary>
		/// Plain substring test, where true means no conflict. A Set key "?v1" also matches inside
		/// a form that contains "?v12".
		/// </summary>
		private static bool CheckForConflicts(MetaTextLine set, string form)
		{
			foreach (var item in set.Nodes)
				if (form.Contains(item.Key))
					return false;

			return true;
		}

		// генерация отображения на выражения
		private static MappingDescriptor GenerateMapping(Dictionary<string, string> mapping, bool lockEval)
		{
			// FMappingsCounter advances on every call, even when the method later returns null.
			// Type1 comes from the keys and Type2 from the values. Keys with no single type, or
			// keys typed as addresses, make the mapping impossible.
			var map = new MetaTextLine(0, "HclM" + FMappingsCounter + " : directed");
			++FMappingsCounter;
			string sType = DetectType1(mapping);
			string sType2 = DetectType2(mapping);
			if (string.IsNullOrEmpty(sType))
				return null;
			if (sType == "address")
				return null;
			map.AddChildren<string>("Type1", sType);
			// Values without one common type are retried as lambdas of one form that differ in a
			// single argument. The mapping is built for that argument alone, and its expression is
			// placed into the form where MakeUnifiedForm left ##M##.
			if (string.IsNullOrEmpty(sType2))
			{
				var u = MakeUnifiedForm(mapping);
				if (u == null)
					return null;
				var p = GenerateMapping(u.Mapping, lockEval);
				if (p == null)
					return null;
				p.Expression = u.Expression.Replace("##M##", p.Expression);
				return p;
			}
			bool eval = false;
			// Address values are stored as strings and the result is wrapped in eval; callers
			// passing lockEval get null instead.
			if (sType2 == "address")
			{
				eval = true;
				sType2 = "string";
				if (lockEval)
					return null;
			}
			map.AddChildren<string>("Type2", sType2);
			var section = map.AddChildren<string>("Map", "");
			// The "*" key becomes the Default entry; MakeValue strips the type prefix from the
			// other keys and from all values.
			foreach (var item in mapping)
			{
				if (item.Key != "*")
				{
					section.AddChildren<string>(MakeValue(sType, item.Key), MakeValue(sType2, item.Value));
				}
				else
					map.AddChildren<string>("Default", MakeValue(sType2, item.Value));
			}
			var r = new MappingDescriptor();
			r.Mapping = map;
			// A direct mapping needs no table, only the ##P## placeholder. A bool-to-bool mapping
			// accepted by IsNotFunction becomes a Not, and anything else refers to the table by
			// its key in a Transform expression.
			if (IsDirectMapping(map))
			{
				r.Expression = "##P##";
				r.Mapping = null;
			}
			else
			{
				if (sType == "bool" && sType2 == "bool" && IsNotFunction(mapping))
				{
					r.Mapping = null;
					r.Expression = "<Not:##P##>";
				}
				else
					r.Expression = "<Transform:Hcl," + map.Key + ",##P##>";
			}
			if (eval)
				r.Expression = "<eval:" + r.Expression + ">";
			return r;
		}

		/// <summary>
		/// Example: for {"1": "&lt;f:a,x,b&gt;", "2": "&lt;f:a,y,b&gt;"} with arguments parsed as
		/// a,x,b and a,y,b, only position 1 differs. Mapping becomes {"1": "x", "2": "y"} and
		/// Expression becomes "&lt;f:a,##M##,b&gt;". Null is returned for any non-lambda value, an
		/// unparsable form, differing names or argument counts, more than one differing position,
		/// or none at all, which covers empty and single-entry input.
		/// </summary>
		private static UnifiedForm MakeUnifiedForm(Dictionary<string, string> mapping)
		{
			foreach (var item in mapping)
				if (!MetaText.IsLambda(item.Value))
					return null;
			UnifiedForm r = new UnifiedForm();
			List<Form> forms = new List<Form>();
			List<string> formKeys = new List<string>();
			foreach (var item in mapping)
			{
				var form = ParseForm(item.Value);
				if (form == null)
					return null;
				forms.Add(form);
				formKeys.Add(item.Key);
			}
			List<bool> flags = new List<bool>();
			if (forms.Count > 0)
				for (int i = 0; i < forms[0].Arguments.Count; ++i)
					flags.Add(false);
			for (int i = 1; i < forms.Count; ++i)
			{
				if (forms[0].FormName != forms[i].FormName)
					return null;
				if (forms[0].Arguments.Count != forms[i].Arguments.Count)
					return null;
				for (int l = 0; l < forms[0].Arguments.Count; ++l)
					if (forms[0].Arguments[l] != forms[i].Arguments[l])
						flags[l] = true;
			}
			int n = -1;
			for (int i = 0; i < flags.Count; ++i)
			{
				if (flags[i])
				{
					if (n == -1)
						n = i;
					else
						return null;
				}
			}
			if (n == -1)
				return null;
			r.Mapping = new Dictionary<string, string>();
			for (int i = 0; i < forms.Count; ++i)
			{
				r.Mapping.Add(formKeys[i], forms[i].Arguments[n]);
			}
			string result = "<" + forms[0].FormName + ":";
			for (int i = 0; i < forms[0].Arguments.Count; ++i)
			{
				if (n != i)
					result += forms[0].Arguments[i];
				else
					result += "##M##";
				if (i < forms[0].Arguments.Count - 1)
				{
					result += ",";
				}
			}
			result += ">";
			r.Expression = result;
			return r;
		}

		/// <summary>
		/// Expects text shaped like "&lt;name:args&gt;". For "&lt;Add:1,2&gt;" the colon is at 4,
		/// the name is "Add", and ParseInstructions receives "1,2". Text with no colon, or with its
		/// first colon at position 0, gives null.
		/// </summary>
		private static Form ParseForm(string value)
		{
			value = value.Trim();
			Form r = new Form();
			var iPos = value.IndexOf(":", StringComparison.Ordinal);
			if (iPos > 0)
			{
				r.FormName = value.Substring(1, iPos - 1);
				r.Arguments = new List<string>();
				r.Arguments.AddRange(ParseInstructions(value.Substring(iPos + 1, value.Length - iPos - 2)));
				return r;
			}
			return null;
		}

		/// <summary>
		/// For sType "int", "&lt;int.5&gt;" loses its prefix to become "5&gt;" and then its last
		/// character to become "5". Other values come back unchanged.
		/// </summary>
		private static string MakeValue(string sType, string value)
		{
			if (MetaText.IsExpression(value))
			{
				if (value.StartsWith("<" + sType + "."))
				{
					value = value.Replace("<" + sType + ".", "");
					value = value.Substring(0, value.Length - 1);
				}
			}
			return value;
		}

		/// <summary>
		/// Keys are typed one by one, skipping "*". Only a single shared type is returned, so mixed
		/// types, or a mapping with nothing but "*", give an empty string.
		/// </summary>
		private static string DetectType1(Dictionary<string, string> mapping)
		{
			HashSet<string> result = new HashSet<string>();
			foreach (var item in mapping)
			{
				if (item.Key != "*")
					result.Add(DetectType(item.Key));
			}
			if (result.Count == 1)
				return result.First();
			return string.Empty;
		}

		/// <summary>
		/// The checks run in this order and the first match wins. A lambda gives empty and a "$"
		/// prefix is an address. An expression is typed by the text before the first dot of its
		/// unwound form, or address if there is no dot. Then come string, int, bool from the exact
		/// words True and False, and byte vector; anything else is empty.
		/// </summary>
		private static string DetectType(string s)
		{
			if (MetaText.IsLambda(s))
				return string.Empty;
			if (s.StartsWith("$"))
				return "address";
			if (MetaText.IsExpression(s))
			{
				s = MetaText.UnwindExpression(s);
				var iPos = s.IndexOf(".", StringComparison.Ordinal);
				if (iPos == -1)
					return "address";
				return s.Substring(0, iPos);
			}
			if (MetaText.IsString(s))
				return "string";
			int n;
			if (int.TryParse(s, out n))
				return "int";
			if (s == "True" || s == "False")
				return "bool";
			if (MetaText.IsByteVector(s))
				return "bytevector";
			return string.Empty;
		}

		/// <summary>
		/// Unlike DetectType1, the value under "*" is typed too, so a default of another type makes
		/// the result empty.
		/// </summary>
		private static string DetectType2(Dictionary<string, string> mapping)
		{
			HashSet<string> result = new HashSet<string>();
			foreach (var item in mapping)
			{
				result.Add(DetectType(item.Value));
			}
			if (result.Count == 1)
				return result.First();
			return string.Empty;
		}

		// вычисление различий между деревьями
		private static List<Difference> FindDifferences(string root, List<MetaTextLine> l1, List<MetaTextLine> l2)
		{
			List<Difference> result = new List<Difference>();
			foreach (var item in l1)
			{
				var item2 = Find(l2, item.Key);
				if (item2 == null)
					return null;
				var r = FindDifferences(root + "\\" + item.Key, item, item2);
				if (r == null)
					return null;
				result.AddRange(r);
			}
			return result;
		}

		/// <summary>
		/// Returns null when the two nodes differ in child count or a child key of l1 is missing in
		/// l2. Otherwise it lists every child whose value differs: under root "R", a child Send
		/// with value "x" against "y" gives a Difference for "R\Send" with "x" and "y". Any null
		/// from a deeper level makes the whole result null, while an empty list means no value
		/// differs.
		/// </summary>
		private static List<Difference> FindDifferences(string root, MetaTextLine l1, MetaTextLine l2)
		{
			if (l1.NodesCount != l2.NodesCount)
				return null;
			List<Difference> result = new List<Difference>();
			foreach (var item in l1.Nodes)
			{
				var i = l2.QueryNode(item.Key);
				if (i == null)
					return null;
				if (item.KeyValue != i.KeyValue)
					result.Add(new Difference(root + "\\" + item.Key, item.KeyValue, i.KeyValue));
				var r = FindDifferences(root + "\\" + item.Key, item, i);
				if (r == null)
					return null;
				result.AddRange(r);
			}
			return result;
		}
		#endregion
	}
}
