using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Core;
using System.Threading;
using Zalnovel.Ai;
using Zalnovel.Diagnostics;
using System.Collections;
using Zalnovel.Platform;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		/// <summary>
		/// These hold per-run state shared with the other Program parts. An empty toolchain root
		/// means the tools are started by bare name.
		/// </summary>
		static string FMachineName;
		static bool FUseRegisters;
		static string FToolchainRoot = "";

		/// <summary>
		/// The "&lt;root&gt;" entry is a header, not a module, so it is skipped here and in every
		/// module loop below.
		/// </summary>
		static void RunOnAllHandlers(MetaTextLine handlers, Action<MetaTextLine> f)
		{
			foreach (MetaTextLine module in handlers.Nodes)
			{
				if (module.Key == "<root>") continue;
				module.InvokeOnNodes(f);
			}
		}

		/// <summary>
		/// Matches are collected first and transformed afterwards, so the transformator can change
		/// module.Nodes without breaking enumeration. Only direct children of each module are
		/// tested. The count is returned so callers can loop until nothing matches.
		/// </summary>
		static int RunOnAllHandlers(MetaTextLine handlers, string title, Func<MetaTextLine, bool> predicate, Action<MetaTextLine> transformator)
		{
			var nodesForTransform = new List<MetaTextLine>();
			foreach (MetaTextLine module in handlers.Nodes)
			{
				if (module.Key == "<root>") continue;
				// Ищем все узлы в модуле, подошедшие под предикат
				foreach (MetaTextLine node in module.Nodes)
					if (predicate(node))
					{
						Console.WriteLine("[AI] {0} : {1}", title, node.Key);
						nodesForTransform.Add(node);
					}
			}
			foreach (MetaTextLine node in nodesForTransform)
				transformator(node);
			return nodesForTransform.Count;
		}

		private static void Convert(string root, string output, string obj, bool bSmallOptimization, bool bGenerateAsm)
		{
			// Each copy is retried once after a second. A second IOException is not caught and
			// aborts the conversion.
			foreach (string file in Directory.GetFiles(root, "*.utx"))
				try
				{
					LongFile.Copy(file, obj + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
				}
				catch (IOException e)
				{
					Console.WriteLine("[FATAL] " + e.ToString());
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					Thread.Sleep(1000);
					LongFile.Copy(file, obj + Path.DirectorySeparatorChar +  Path.GetFileName(file), true);
				}

			MetaTextLine handlers = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "handlers.utx", null);
			// If handlers.utx fails to parse, nothing is generated or written.
			if (handlers == null) return;

			// A root ending in a separator yields an empty name, and the config, .utx and module
			// lookups then all use "".
			var name = Path.GetFileName(root);
			var references = root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar 
				  + "references";

			// A node named after the machine with value "1" in handlers.utx turns on assembly
			// output even when the flag was not passed.
			if (!bGenerateAsm)
			{
				var cfg = handlers.QueryNode(name);
				if (cfg != null && cfg.KeyValue == "1") bGenerateAsm = true;
			}

			if (bGenerateAsm)
			{
				// Компиляция кода HNext
				CompileHNextCode(root, obj, name, references);
			}

			#region Расширяем шаблоны DSL обработчиков и процессов
			// Загрузка глобального списка имен переменных
			LoadGlobalVariables(root);

			// Расширение множественных вызовов
			FixMultilineLambdaSelector(handlers);

			// Расширение Try...Except сегментов
			ExpandTryExcept(root, handlers);

			// Загрузка библиотеки DSL
			LoadDsl(root);

			// Многократный вызов шаблонов, обновляющих родителей, что приводит к повторному разворачиванию сегментов
			while (FChanged)
			{
				// Each pass clears the flag, and the expansions set it again if they changed
				// anything. The tree settles when one pass changes nothing.
				FChanged = false;
				// * Удаляем все узлы Raise, после того как это сообщение было посылкой или раскрыто в обработчик. 
				handlers.InvokeOnNodes(RemoveRaise);
				// * Однократное расширение списка DSL-шаблонов внутренних секций
				ExpandDslTemplates(handlers);
				// * Обновляем родительские ссылки
				FixParents(handlers);
				// * Разворачиваем простые присваивания
				ExpandSetTo(handlers);
				FixParents(handlers);
				// * Разворот вызовов обработчиков
				ExpandCall(root, handlers);
				FixParents(handlers);
				// * Продолжаем, пока есть что менять
			}
			// This runs once more regardless of the loop, so SetTo and Call nodes are expanded
			// even when the loop body never executed.
			ExpandSetTo(handlers);
			FixParents(handlers);
			// * Разворот вызовов обработчиков
			ExpandCall(root, handlers);
			FixParents(handlers);
			// * Разворачиваем Answer блоки
			ExpandAnswer(handlers);
			#endregion

			Console.WriteLine("[AI] Применение правил трансформации");
			var x = FTransformator.Fire(handlers);
			Console.WriteLine("[AI] Сработало правил: {0}", x);
			FixParents(handlers);
			ProcessMetaVariables(handlers, name);

			FMachineName = name;

			// Разворачиваем интерполированные строки
			ProcessInterpolatedStrings(handlers);

			FCounter = 0;
			// Разворачиваем блоки `on` в `select`
			ExpandOn(handlers);
			FixParents(handlers);

			// Разворачиваем вызовы обработчиков с описанием секции `async`
			ExpandAsync(handlers);
			FixParents(handlers);

			// Разворачиваем вызов `await`, который формирует синхронно выполняемый запрос и обработчик, ждущий его ответа
			ExpandAwait(handlers);
			FixParents(handlers);

			// Добавляем секцию `Start`, выполняющую указанные действия при старте в нужном порядке
			UpdateStartSection(handlers);

			// Ищем SetTo присваивания, разворачиваем и удаляем пустые секции.
			ExpandSetTo(handlers);
			FixParents(handlers);

			// Пытаемся минимизировать секции Set, разрушая SetTo
			TryMinimizeSetSections(handlers);
			FixParents(handlers);

			// Удаляем повторные вычисления
			RemoveRedundandCalculations(handlers);
			FixParents(handlers);


			// Вставляем во все Send и Raise обязательное поле Step, даже если оно не указано, используем автогенерацию HstepId, если не указано
			UpdateStepNumbers(handlers);

			ExpandSetTo(handlers);

			CollapseSend(handlers);

			MinimizeCalculations(handlers);
			FixParents(handlers);

			// Расширяем указанные при создании экземпляра обработчика замыкания
			UpdateLambdas(handlers);
			FixParents(handlers);

			// Всё, что содержится в группах Store, переносится на уровень выше, освобождая место для активаторов
			ExpandStoreSections(handlers);
			FixParents(handlers);

			// Дублируем события в секциях Send и Raise в особых случаях, только для раёобранного кода
			const bool optimizeCase = true;
			if (optimizeCase)
			{
				OptimizeEventUsage(handlers);
				// Удаляем реквизиты соответствующие неиспользуемым сообщениям
				RemoveEventVariable(handlers);
				FixParents(handlers);
			}
			// Минимизируем секции Set, устраняя явные дубли
			MinimizeSetSections(handlers);
			FixParents(handlers);

			// Удалям переменные локального контекста, которые не использовались в коде.
			RemoveUnusedLocalVariables(handlers);
			FixParents(handlers);

			// Оцениваем лямбда выражения, содержащие только данные, без функций трансформации. 
			EvaluateStaticLambdas(handlers);
			FixParents(handlers);

			// Расчет длин хранилища
			FixLength(handlers);

			foreach (var module in handlers.Nodes)
			{
				if (module.Key == "<root>") continue;
				foreach (var h in module.Nodes)
				{
					SimplifyActivatorUsage(h);
					SimplifyActivatorUsageInSendRaise(h);
					// Оборачиваем отдельные хранилища в секции Store, если они остались единичными
					// путем этого преобразования мы получаем возможность перегруппировать их в будущем
					if (h.KeyValue == "1" || string.IsNullOrEmpty(h.KeyValue))
						ExpandStore(h);
				}
			}
			
			FixParents(handlers);

			/********************************************************************************
			 * Генерация структур данных (реквизитов), работающих в составе процесса
			 */
			MetaTextLine main = null;
			foreach (var module in handlers.Nodes)
			{
				if (module.Key == "<root>") continue;

				// Locals are renamed without registers here. Register mode is switched on only
				// after both renaming passes.
				FUseRegisters = false;

				// Формируем список используемых обработчиков
				main = module;
				// Формируем словарь обработчиков - он необходим для генератора имен локальных реквизитов
				FVariables.Clear();
				// The first pass registers every handler before any renaming happens, and marks it
				// with "1". The second pass renames each handler with its own cleared variable map
				// and a counter starting at zero.
				foreach (var handler in module.Nodes)
				{
					FHandlers.Add(handler.Key, handler);
					FCounter = 0;
					RefreshLocalVariableNames(handler, UpdateVariable);
					handler.KeyValue = "1";
				}
				// Обновляем локальные имена переменных
				foreach (var handler in module.Nodes)
				{
					FVariables.Clear();
					FCounter = 0;
					RefreshLocalVariableNames(handler, UpdateVariable);
				}

				FUseRegisters = true;

				// Обновляем родительские ссылки
				FixParents(handlers);

				// Определяем используемые переменные в порядке их востребованности в коде процесса
				FGlobalVariables.Remove("Self");
				module.InvokeOnNodes(CountGlobalVariables);

				// Процесс обеспечивается собственной матричной памятью, имя регистра задается как точка
				if (!bSmallOptimization)
				{
					// Выбираем 24 наиболее популярные глобальные переменные для хранения в регистрах	
					var usage = FGlobalVariablesUsage.ToList();
					// The list is sorted by ascending usage, so RemoveAt(0) drops the least used
					// variables until 24 remain. Equal counts have no defined order. For example,
					// 30 globals lose their 6 rarest, and the rest get register indices 0..23.
					usage.Sort((firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value));
					FVariables.Clear();

					while (usage.Count > 24)
						usage.RemoveAt(0);
					
					// The counter starts at 65 ('A'), so FCounter - 65 is the zero-based register
					// index and FUsedRegisters ends up equal to the number of variables kept (at
					// most 24).
					FCounter = 65;
					foreach (var pair in usage)
					{
						SendToRegister(pair.Key, FCounter - 65);
						FCounter++;
					}
					FUsedRegisters = FCounter - 65;

					FVariables.Add("<Self>", "$Z");
					// Используем инкремент переменных с переключением формата чтения/записи
					// > $Name:c -> $c2.номер_регистра
					// > $Name:g -> $g2.номер_регистра
					module.InvokeOnNodes(OptimizeGlobalVariables);
				}
				else
				{
					// Регистровое кэширование в режиме быстрых транзакций запрещено
					// Т.е. используется hcl.minimal.action.ver.2018.04.utx
					// и hcl.minimal.select.ver.2018.04.utx, в отличии от 
					// hcl.action.ver.2018.04.utx и hcl.select.ver.2018.04.utx
					FVariables.Clear();
					FVariables.Add("<Self>", "$Z");
					module.InvokeOnNodes(OptimizeGlobalVariables);
					FUsedRegisters = 0;
				}

				// Переписываем среду времени выполнения
				RewriteModuleUtx(root, obj, FindGoal(root));
			}
			if (bGenerateAsm)
			{
				RunOnAllHandlers(handlers, MarkActivators);
			}

			var utxFileName = root + Path.DirectorySeparatorChar + name + ".utx";
			if (File.Exists(utxFileName))
			{
				var body = MetaTextParser.ParseFile(utxFileName, null);
				// Проверяем, что все обработчики задействованы в схеме, иначе появляется висячий код,
				// который может вызвать ошибку при переводе в байт-код
				var machine = ValidateHandlersUsage(body);

				if (main != null)
					main.RemoveNodes(FHandlersToDelete);

				// Удаление кодов источников событий
				RemoveActivatorSourceId(handlers);
				FixParents(handlers);

				int counter;
				// RunOptimization returns the number of changes. Passes repeat until a pass
				// changes nothing, with a full collection between passes.
				while ((counter = RunOptimization(handlers, main, machine, bSmallOptimization)) > 0)
				{
					GC.Collect();
				}

				if (main != null)
					main.RemoveNodes(FHandlersToDelete);

				// Находим пустые секции Receive и удаляем из обработчиков, в которых они встречаются.
				// После этого перезапускаем процесс обнаружения оптимизаций.
				if (bGenerateAsm)
				{
					do
					{
						// Removing Receive sections can open new optimizations and the reverse, so
						// both steps repeat until neither changes anything.
						counter = RunOnAllHandlers(handlers, "Подготовка к преобразованию в байт-код", CanRemoveReceiveSections, (h) => RemoveReceive(h, main, machine));
						counter += RunOptimization(handlers, main, machine, bSmallOptimization);
					} while (counter > 0);

					if (main != null)
						main.RemoveNodes(FHandlersToDelete);

				}

				// Оптимизация конструкций, общих для всех обработчиков, 
				// которые относятся к кодам состояния и отправки заявок
				foreach (var module in handlers.Nodes)
				{
					if (module.Key == "<root>") continue;
					Console.WriteLine("[AI] Оптимизация обработчиков");
					x = FOptimizer.Fire(module.Nodes);
					Console.WriteLine("[AI] Сработало правил: {0}", x);

					// Опредляем тип кода обработчика по префиксу секций
					CalculateHandlerTypes(module, machine, bGenerateAsm);
				}
				FixParents(machine);

				// Переписываем машину состояния в XUTS, обновляя классификаторы допустимых значений
				RewriteStateMachine(machine);

				// Дополнительно проводим анализ областей видимости и твкже оптимизируем локальные переменные,
				// Эти преобразования нельзя проводить перед FixProcessCast, т.к. оптимизированные обработчики не подлежат приведению по состояниям
				if (main != null)
				{
					// Все имена переменных, за исключением Event, требуют свертки
					// Event = @e2
					// $Event = $e2
					// $Z = $$e2
					FUseRegisters = true;
					// Обеспечиваем минимальное закрепить регистровой памяти для любой активации. 
					FMaxLocalVariableIndex = 25;
					FVariables.Clear();
					// Local registers are numbered after the global ones. Every activator handler
					// and every chain restarts from this same base, so they may reuse the same
					// local registers.
					FCounter = FUsedRegisters - 1;
					var baseCount = FCounter;
					foreach (var handler in main.Nodes)
					{
						// Monolithic activator handlers get registers on their own because their
						// state crosses handler boundaries. The chain loop below skips them for
						// that reason.
						if (IsActivatorCode(handler.KeyValue) && IsMonoliteHandler(handler.Key, machine))
						{
							FVariables.Clear();
							FCounter = baseCount;
							RefreshLocalVariableNames(handler, IntroduceRegisters);
						}
						else if (IsTerminalHandler(handler.Key, machine))
						{
							UpdateLocalVariableNamesInTerminalHandler(handler);
						}
					}

					FCounter = baseCount;
					FVariables.Clear();

					// При существенно различающихся цепочках обработки можно распределить регистры через него, 
					// а локальные переменные, перезаписывающие регистры уже не нужны, они компилируются
					// напрямую в регистровые обращения
					// Цепочки формируются по отношению следования, если секция Receive (и соответвующих ей Sent/NoDelivery)
					// ссылается на конкретный обработчик, который устанавливает состояние, а не выполняет диспетчерские операции
					var chains = ConstructHandlerChains(main, machine);
					foreach (var chain in chains)
					{
						FCounter = baseCount;
						FVariables.Clear();
						foreach (var handlerName in chain)
						{
							var handler = main.QueryNode(handlerName);
							// Переменные активаторов не подлежат задаче об оптимальном распределении регистров, 
							// т.к. состояние переноситься между обработчиками (наиболее типовым является СообщениеLoad/ErrorLoad и 
							// СообщениеRollback/Rollback определяющие ответ активатора
							if (!IsActivatorCode(handler.KeyValue) || !IsMonoliteHandler(handler.Key, machine))
							{
								RefreshLocalVariableNames(handler, IntroduceRegisters);
							}
						}
					}

					// The counter is reset once for this whole pass, not per handler.
					FCounter = 0;
					foreach (var handler in main.Nodes)
					{
						RefreshLocalVariableNames(handler, MinimizeVariableNames);
					}

					// Сохраняем локальные переменные в определенных состояниях во время запроса к базе данных
					// Это будут Pervasive, которые отработают быстрее, чем поиск в системном реквизите среды, а также Oracle, т.к. 
					// драйвер в этом контексте должен выполняться без активатора. 
					main.InvokeOnNodes(OptimizeForms);
				}

				// Определяем длину системного реквизита, а также смещения сегментов исходя из длин типов
				FixLengthOnRegister(handlers);

				// Снова обновляем родительские свойства, т.к. состояние мест использования менялось
				FixParents(machine);
				// Переписаем снова машину состояния, уже с учетом кодов завершения и действий в концевых состояниях 
				RewriteStateMachine(machine);

				// Модификация обработчиков бэк офиса (1C)
				if (bGenerateAsm)
				{
					RunOnAllHandlers(handlers, BuildUnifiedStore);

					// $Z is moved into the next free letter register only while one exists. For
					// example, FMaxUsedRegister 10 becomes 11 and $Z becomes "$L".
					if (FMaxUsedRegister < 25)
					{
						FVariables.Clear();
						FMaxUsedRegister += 1;
						FVariables.Add("$Z", "$" + (char)('A' + FMaxUsedRegister));
						RunOnAllHandlers(handlers, RenameVariables);
					}

					// Генерация кода пролога
					string code = string.Format("function HlrUnitLoad\n  pop\t#{0:D2}\n  end\n", FMaxUsedRegister);

					// Генерируем исходный код
					HNextGenerator asm = new HNextGenerator();
					// Self takes the highest used register and Activator the one after it. For
					// example, 11 gives "#11" and "#12". That extra register is counted only when
					// MarkActivators set FNeedRegisterForActivator.
					HNextGenerator.Self = string.Format("#{0:D2}", FMaxUsedRegister);
					HNextGenerator.Activator = string.Format("#{0:D2}", FMaxUsedRegister + 1);
					if (FNeedRegisterForActivator)
						FMaxUsedRegister += 1;
					foreach (var handler in main.Nodes)
					{
						code += asm.ConvertHandler(handler);
					}

					// Сохраняем исходный код
					File.WriteAllText(obj + Path.DirectorySeparatorChar + "handlers.hasm", code);
					File.WriteAllText(obj + Path.DirectorySeparatorChar + "messages.hdef", asm.GetMessagesSegment(), Encoding.GetEncoding(1251));
					GenerateMessagesSegment(obj + Path.DirectorySeparatorChar + "messages.hdef",
						obj + Path.DirectorySeparatorChar + "messages.segment");

					// handlers.hasm is passed to the assembler first and system.def last. The list
					// is then cleared so the later call at the end only sees files added
					// afterwards.
					FAsmFiles.Insert(0, obj + Path.DirectorySeparatorChar + "handlers.hasm");
					LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "handlers.htx",
						Encoding.GetEncoding(1251).GetBytes(handlers.Serialize("").TrimStart()));

					var systemDef = references + Path.DirectorySeparatorChar + "system.def";
					if (File.Exists(systemDef))
						FAsmFiles.Add(systemDef);

					GenerateCodeSegment(FAsmFiles, obj + Path.DirectorySeparatorChar);
					FAsmFiles.Clear();

					if (asm.HasDfsIndex())
					{
						LongFile.WriteAllText(obj + Path.DirectorySeparatorChar + "dfs.index.utx", 
							asm.GetDfsIndex(FMachineName), Encoding.GetEncoding(1251));
					}

					// code.def is produced in obj by GenerateCodeSegment above, so this must run
					// after it. Handlers with no entry in code.def keep their bodies.
					var code_def = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "code.def", Terminator.Instance);
					foreach (var handler in main.Nodes) // обновление коэффициентов самих обработчиков
					{
						var code_def_handler = code_def.QueryNode(handler.Key);
						if (code_def_handler != null)
						{
							// The handler body is replaced by a single "0" child carrying its
							// coefficient from code.def.
							handler.Nodes.Clear();
							handler.AddChildren("0", code_def_handler.KeyValue);
						}
					}

					var opt = machine.QueryNode("Options");
					opt.KeyValue = "1";
					// Registers is a count, one more than the highest index. For example, index 12
					// gives 13.
					opt.AddChildren("Registers", FMaxUsedRegister + 1);
				}

				LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + name + ".utx", Encoding.GetEncoding(1251).GetBytes(body.Serialize("").TrimStart()));
			}

			LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "handlers.utx", Encoding.GetEncoding(1251).GetBytes(handlers.Serialize("").TrimStart()));

			if (FHclMappings.NodesCount > 0)
				LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + "hcl.dfs.utx",
					Encoding.GetEncoding(1251).GetBytes("<root>: Kernel/DFS/" + name + Environment.NewLine + FHclTransforms.Serialize("").TrimStart()));

			if (bGenerateAsm)
			{
				// This is reached with a non-empty list when the machine .utx is absent, because
				// then the HNext outputs from CompileHNextCode were never assembled and cleared
				// above.
				if (FAsmFiles.Count > 0)
				{
					GenerateCodeSegment(FAsmFiles, obj + Path.DirectorySeparatorChar);
					// The assembled code.def is published as include/system.def two levels above
					// root.
					LongFile.Copy(obj + Path.DirectorySeparatorChar + "code.def", root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar +
						"include" + Path.DirectorySeparatorChar + "system.def", true);
				}

				var module = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "module.utx", Terminator.Instance);
				var def = module.QueryNode(name);
				if (def != null)
				{
					// Only non-empty segments are attached. CodeBase is then dropped from the
					// written module.
					var segments = def.AddChildren("Segments", "");
					var code_segment		= LoadSegment(obj + Path.DirectorySeparatorChar + "code.segment");
					var data_segment		= LoadSegment(obj + Path.DirectorySeparatorChar + "data.segment");
					var messages_segment	= LoadSegment(obj + Path.DirectorySeparatorChar + "messages.segment");
					
					if (!string.IsNullOrEmpty(code_segment)) segments.AddChildren("Code", code_segment);
					if (!string.IsNullOrEmpty(data_segment)) segments.AddChildren("Data", data_segment);
					if (!string.IsNullOrEmpty(messages_segment)) segments.AddChildren("Messages", messages_segment);

					def.RemoveNode("CodeBase");
				}
				File.WriteAllBytes(obj + Path.DirectorySeparatorChar + "module.utx", Encoding.GetEncoding(1251).GetBytes(module.Serialize("").TrimStart()));
				CopyLibraryFiles(obj, root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar +
					"include");
			}
		}

		private static void CopyLibraryFiles(string root, string target)
		{
			foreach (var file in Directory.GetFiles(root, "*.hlib"))
				try
				{
					LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
				}
				catch (IOException e)
				{
					Console.WriteLine("[FATAL] " + e.ToString());
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					Thread.Sleep(1000);
					LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
				}

			foreach (var file in Directory.GetFiles(root, "*.href"))
				try
				{
					LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
				}
				catch (IOException e)
				{
					Console.WriteLine("[FATAL] " + e.ToString());
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					Thread.Sleep(1000);
					LongFile.Copy(file, target + Path.DirectorySeparatorChar + Path.GetFileName(file), true);
				}
		}

		/// <summary>
		/// Компиляция кода HNext
		/// </summary>
		static void CompileHNextCode(string root, string obj, string machineName, string references)
		{
			var module = MetaTextParser.ParseFile(obj + Path.DirectorySeparatorChar + "module.utx", Terminator.Instance);
			var def = module.QueryNode(machineName);
			if (def != null)
			{
				var fsms = def.QueryNode("CodeBase");
				if (fsms != null)
				{
					foreach (var fm in fsms.Nodes)
					{
						Console.WriteLine(string.Format("Компиляция: {0}", fm.Key));
						var name = Path.GetFileNameWithoutExtension(fm.Key);
						var fn_object = obj + Path.DirectorySeparatorChar + name + ".object";
						Compile(root + Path.DirectorySeparatorChar + fm.Key, fn_object, references);
						var fn = obj + Path.DirectorySeparatorChar + name + ".hasm";
						Generate(fn_object, GetLibraries(obj, root), fn);
						FAsmFiles.Add(fn);
					}
				}
			}
		}

		/// <summary>
		/// Libraries from obj come first, then those in the references folder two levels above
		/// root, the same place Convert uses.
		/// </summary>
		static IList<string> GetLibraries(string s, string root)
		{
			var result = GetLibraries(s);
			result.AddRange(GetLibraries(root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "references"));
			return result;
		}

		private static List<string> GetLibraries(string root)
		{
			var result = new List<string>();
			result.AddRange(Directory.GetFiles(root, "*.hlib"));
			return result;
		}

		static void BuildUnifiedStore(MetaTextLine handler)
		{
			// Work is done only when every non-Default branch has at most one activator, all of
			// them with the same key, and at least one branch has no activator or an empty one. A
			// branch valued "-" aborts the whole step.
			var verify = handler.QueryNode("Verify");
			if (verify == null) return;
			///  Проверка на то, что состояние системы в этом обработчике определяет переход
			/// к одному или нескольким разным последующим обработчикам. 
			// Если это так, то нужно сохранить следы. Если же одному, то делать больше ничего не нужно.
			var state = "";
			var requibaseSet = false;
			foreach (var member in verify.Nodes)
			{
				if (member.KeyValue == "-") return;
				if (member.Key != "Default")
				{
					var activators = H.FindActivatorNodesInSection(member);
					if (activators == null) return;
					if (activators.Count > 1) return;
					if (activators.Count == 0)
						requibaseSet = true;
					else
					{
						if (activators[0].Nodes.Count == 0) requibaseSet = true;
						if (string.IsNullOrEmpty(state))
							state = activators[0].Key;
						else if (state != activators[0].Key)
							return;
					}
				}
			}
			if (!requibaseSet) return;

			/// Здесь получаем 2 и более ветвей проверки состояния
			/// порожденного текущим обработчиком. Каждая должна указывать
			/// на разные обработчики, т.к. этим проверяется состояние.
			/// 
			/// Теперь необходимо размножить Store, переведя его в секцию Set
			/// Проверяем, нет ли среди значений слов, зависимых от типа подчиненной проверки!
			/// Здесь обрабатываются в первую очередь переменные, для которых статически определена 
			/// необходимость присваивания из Store. Это не только переменные, вынесенные в выход,
			/// но и те, которые установлены в Store, попавшем на следующий уровень.
			/// Колнтекст активации заведомо имеет более алияя секцию
			var stores = new List<MetaTextLine>();
			// At least two branches are needed, and every branch, Default included, must have a
			// Store. Otherwise nothing is moved.
			if (verify.Nodes.Count <= 1) return;
			foreach (var member in verify.Nodes)
			{
				var store = member.QueryNode("Store");
				if (store == null) return;
				stores.Add(store);
			}
			var common = Intersect(stores);
			if (common == null) return;
			var setNode = handler.QueryOrCreateNode("Store");
			// Разделяем общую часть
			foreach (var node in common.Nodes)
			{
				// The shared entries move up into the handler's own Store and are removed by key
				// from every branch.
				setNode.AddChildren(node.Clone());
				foreach (var store in stores)
				{
					store.RemoveNode(node.Key);
				}
			}
		}

		/// <summary>
		/// Returns null for an empty list, and a copy for a single node. With more nodes, all must
		/// share Key and KeyValue, and every child key common to all of them must hold equal nodes.
		/// One mismatching key makes the whole result null instead of just dropping that key.
		/// </summary>
		static MetaTextLine Intersect(IList<MetaTextLine> nodes)
		{
			switch (nodes.Count)
			{
				case 0: return null;
				case 1: return nodes[0].Clone();
				default:
					{
						var keys = new HashSet<string>();
						keys.UnionWith(nodes[0].GetChildKeyNames());
						for (int i = 1; i < nodes.Count; i++)
						{
							if (nodes[0].Key != nodes[i].Key) return null;
							if (nodes[0].KeyValue != nodes[i].KeyValue) return null;
							keys.IntersectWith(nodes[i].GetChildKeyNames());
						}
						var result = new MetaTextLine(0, nodes[0].Key, nodes[0].Value);
						foreach (string key in keys)
						{
							var list = new List<MetaTextLine>();
							for (int i = 0; i < nodes.Count; i++)
								list.Add(nodes[i].QueryNode(key));
							if (MetaTextLine.IsEqual(list))
							{
								result.AddChildren(list[0].Clone());
							}
							else return null;
						}
						return result;
					}
			}
		}

		static void MarkActivators(MetaTextLine h)
		{
			// Any node whose value mentions "?activator" reserves a Store and an extra register
			// for the handler.
			if (h.CheckOnTree((x) => x.Value.Contains("?activator")))
			{
				// Резервируем регистр для любого генератора
				var store = h.QueryOrCreateNode("Store");
				store.KeyValue = "1";
				FNeedRegisterForActivator = true;
			}
		}

		/// <summary>
		/// Загрузка сегмента кода
		/// </summary>
		private static string LoadSegment(string path)
		{
			if (File.Exists(path))
			{
				byte[] bytes = File.ReadAllBytes(path);
				// Files of zero or one byte count as absent and give "". Callers then leave out
				// that segment.
				if (bytes.Length > 1) return "#" + ByteArrayToHex(bytes);
			}
			return "";
		}

		static string ByteArrayToHex(byte[] barray)
		{
			var c = new char[barray.Length * 2];
			for (var i = 0; i < barray.Length; ++i)
			{
				var b = ((byte)(barray[i] >> 4));
				// Uppercase hex digits, because 10 + 0x37 is 'A'. For example, bytes 0x01 and 0xAB
				// give "01AB".
				c[i * 2] = (char)(b > 9 ? b + 0x37 : b + 0x30);
				b = ((byte)(barray[i] & 0xF));
				c[i * 2 + 1] = (char)(b > 9 ? b + 0x37 : b + 0x30);
			}
			return new string(c);
		}

		static void GenerateCodeSegment(IEnumerable<string> sources, string target)
		{
			// Strip a trailing separator so the quoted target never ends in a backslash, because
			// on Windows a backslash before the closing quote escapes it and merges the following
			// arguments into the target.
			if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar))) target = target.Substring(0, target.Length - 1);
			var arguments = "";
			// Each path is quoted and followed by a space, so paths with spaces stay single
			// arguments.
			foreach (var source in sources) arguments += string.Format("\"{0}\" ", source);
			if (!string.IsNullOrEmpty(FToolchainRoot))
				Tool.Execute(FToolchainRoot + string.Format("{0}mvmasm.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" {1}", target, arguments));
			else
				Tool.Execute("mvmasm.exe", string.Format("\"{0}\" {1}", target, arguments));
		}

		/// <summary>
		/// Компиляция сегментов сообщений
		/// </summary>
		static void GenerateMessagesSegment(string source, string target)
		{
			if (!string.IsNullOrEmpty(FToolchainRoot))
				Tool.Execute(FToolchainRoot + string.Format("{0}mvmsegm.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\"", source, target));
			else
				Tool.Execute("mvmsegm.exe", string.Format("\"{0}\" \"{1}\"", source, target));
		}

		static void Compile(string source, string target, string references)
		{
			// Same trailing-separator strip as in GenerateCodeSegment, so the quoted target does
			// not swallow the next argument.
			if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar))) target = target.Substring(0, target.Length - 1);
			if (!string.IsNullOrEmpty(FToolchainRoot))
				Tool.Execute(FToolchainRoot + string.Format("{0}hncl.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\" \"{2}\"", source, target, references));
			else
				Tool.Execute("hncl.exe", string.Format("\"{0}\" \"{1}\" \"{2}\"", source, target, references));
		}

		static void Generate(string source, IEnumerable<string> libraries, string target)
		{
			var arguments = "";
			foreach (var library in libraries) arguments += string.Format("\"{0}\" ", library);
			if (!string.IsNullOrEmpty(FToolchainRoot))
				Tool.Execute(FToolchainRoot + string.Format("{0}mvmgen.exe", Path.DirectorySeparatorChar), string.Format("\"{0}\" \"{1}\" {2}", source, target, arguments));
			else
				Tool.Execute("mvmgen.exe", string.Format("\"{0}\" \"{1}\" {2}", source, target, arguments));
		}
	}
}
