/*
 * Loads a DSL rewrite rule from a MetaText file and applies it to parsed MetaText trees. The
 * rule's DSL node holds a pattern line whose markers set flags when the file is loaded: '...',
 * '..1.'/'?1' to '..3.'/'?3', '$', a leading '@' and a trailing '*'. The same markers are turned
 * lazily into a regular expression with named groups. IsApplicable tests a node against the
 * pattern. Transform clones the Template node, records where placeholders such as [[Content]],
 * [[Next]], [[Chain]] and parameter-named sections sit, fills them from the node and its following
 * siblings, and substitutes captured text for the markers. It then puts the result in place of the
 * node, folding Send and Set nodes through the same rules as the public static Merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Core
{
    public class DslTemplate
    {
        /// <summary>
        /// The pattern line as read from the rule file. For closures the trailing '*' is removed at
        /// load time, but a trailing '...' is kept, unlike in the DslString property.
        /// </summary>
        private string FDslString;

        /// <summary>
        /// True when the pattern contains '$'. The text at that position is captured as group obj
        /// and can be checked by a Where clause.
        /// </summary>
        private bool FIsMethod;
        /// <summary>
        /// True when the pattern starts with '@'. The regex then captures everything before the
        /// operator as group 'variable', and Transform puts that text in place of '@'.
        /// </summary>
        private bool FIsOperator;
        /// <summary>
        /// True when the pattern contains a numbered marker ('..1.' to '..3.' or '?1' to '?3'),
        /// captured as groups var1 to var3.
        /// </summary>
        private bool FIsMultiVariardic;
        /// <summary>
        /// Format string from the rule's Format node, used only for closures to split one argument
        /// item into named values.
        /// </summary>
        private string FItemFormat;
        /// <summary>
        /// Built on first use by the DslRegex property from FDslString and reused afterwards.
        /// </summary>
        private Regex FDslRegex;
        /// <summary>
        /// True when the pattern contains '...', captured as group var.
        /// </summary>
        private bool FIsVariardic;
        /// <summary>
        /// Set when the pattern ends with '*'. Transform then consumes one comma-separated item of
        /// the text after the pattern per call.
        /// </summary>
        private bool FIsClosure;
        /// <summary>
        /// Cache for IsVariableContent; null until first read.
        /// </summary>
        private bool? FIsVariableContent;
        /// <summary>
        /// Root of the parsed rule file. Every lookup of the DSL, Template, Where and Format nodes
        /// goes through it.
        /// </summary>
        private MetaTextLine FBody;

        /// <summary>
        /// Construction alone leaves FBody unset, so the load step runs here before any other
        /// member can use the rule.
        /// </summary>
        public static DslTemplate Load( string file )
        {
            var result = new DslTemplate();
            result.LoadFromFile( file );
            return result;
        }

        public string DslString
        {
            get
            {
                // Re-read from the DSL node on every call instead of using FDslString, so a
                // trailing '...' is stripped here although FDslString keeps it; e.g. 'print ...'
                // gives 'print'.
                var dslString = FBody.QueryNode( "DSL" ).KeyValue;

                // Generalize
                if ( dslString.EndsWith( "..." ) )
                {
                    return dslString.Substring( 0, dslString.Length - 3 ).Trim();
                }
                else if ( dslString.EndsWith( "*" ) )
                {
                    return dslString.Substring( 0, dslString.Length - 1 ).Trim();
                }

                return dslString;
            }
        }

        public MetaTextLine Template
        {
            get { return FBody.QueryNode( "Template" ); }
        }

        /// <summary>
        /// Child key names of the DSL node. Transform gives each one a role by its value: closure,
        /// section, next, or otherwise a default argument value.
        /// </summary>
        public IEnumerable<string> Arguments
        {
            get
            {
                var header = FBody.QueryNode( "DSL" );
                return header.GetChildKeyNames();
            }
        }

        private void LoadFromFile( string file )
        {
            // A null parse result leaves every flag false and FDslString null.
            FBody = MetaTextParser.ParseFile( file );

            if ( FBody != null )
            {
                // Читаем DSL-код, который нужно заменять...
                FDslString = FBody.QueryNode( "DSL" ).KeyValue;

                // Проверяем, не вариативные ли если DSL-код содержит аргументы...
                FIsVariardic = FDslString.Contains( "..." );
                // '..1.' does not contain '...', so numbered and plain markers are detected
                // independently.
                FIsMultiVariardic = FDslString.Contains( "..1." ) || FDslString.Contains( "..2." ) ||
                                    FDslString.Contains( "..3." ) || FDslString.Contains( "?1" ) ||
                                    FDslString.Contains( "?2" ) || FDslString.Contains( "?3" );
                FIsMethod = FDslString.Contains( "$" );
                FIsOperator = FDslString.StartsWith( "@" );

                if ( FDslString.EndsWith( "*" ) )
                {
                    // Это закрытие, необходимо построить правила для разбора аргументов...
                    FIsClosure = true;
                    // Drops '*' so exact key comparisons and the generated regex see the bare
                    // pattern; e.g. 'vars*' becomes 'vars'.
                    FDslString = FDslString.Substring( 0, FDslString.Length - 1 ).Trim();
                    // A closure rule reads its Format node here; its value drives ParseArguments.
                    FItemFormat = FBody.QueryNode( "Format" ).KeyValue;
                }
            }
        }

        public bool IsApplicable( string text, Dictionary<string, IList<string>> objectTypes )
        {
            // Prefix test: true when the pattern starts with the given text, e.g. 'for' against
            // 'foreach ...'. An empty text always matches, and objectTypes is not consulted.
            return FDslString.StartsWith( text );
        }


        public bool IsApplicable( MetaTextLine key, Dictionary<string, IList<string>> objectTypes )
        {
            // Nodes directly under a 'Call ...' or 'Set' node are never rewritten.
            if ( key.Parent != null && ( key.Parent.Key.StartsWith( "Call " ) || key.Parent.Key == "Set" ) )
                return false;
            // An exact key match wins before any regex work, which covers plain patterns without
            // markers.
            if ( key.Key == FDslString )
                return true;

            // Only patterns with markers use the regex, which runs on the node's trimmed Value.
            if ( FIsVariardic || FIsClosure || FIsMethod || FIsMultiVariardic )
            {
                var match = DslRegex.Match( key.Value.Trim() );
                if ( match.Success )
                {
                    // Если определен фильтр, то дополнительно проверяем его
                    if ( FIsMethod && FBody.QueryNode( "Where" ) != null )
                    {
                        // A Where clause is honoured only for '$' patterns; e.g. '$ is List'
                        // requires the text captured for obj to have List among its types in
                        // objectTypes.
                        var rule = FBody.QueryNode( "Where" ).KeyValue.Trim();
                        return CheckConstraint( rule, match, objectTypes );
                    }
                    return true;
                }
            }
            // Multi-marker patterns get a second try against the node's Key alone when the full
            // Value did not match.
            if ( FIsMultiVariardic )
            {
                var match = DslRegex.Match( key.Key );
                return match.Success;
            }
            return false;
        }

        /// <summary>
        ///     Проверяет что значения объекта соответствует типу
        /// </summary>
        private static bool CheckConstraint( string constraint, Match m,
            IReadOnlyDictionary<string, IList<string>> objectTypes )
        {
            // The rule is split at the first occurrence of 'is', and an index of 0 or -1 fails the
            // check. E.g. '$ is Number' gives index 2, path '$' and type 'Number'.
            var index = constraint.IndexOf( "is", StringComparison.Ordinal );
            if ( index > 0 )
            {
                // Производим проверку
                var objPath = constraint.Substring( 0, index ).Trim();
                var type = constraint.Substring( index + 2 ).Trim();

                // '$' in the rule stands for the regex group obj.
                if ( objPath == "$" )
                    objPath = "obj";
                // The captured text is normalised by Refactor.MakeVariableName to match the keys
                // of objectTypes. A group name absent from the regex yields an empty string here.
                objPath = Refactor.MakeVariableName( m.Groups[objPath].Value );

                IList<string> types;
                // An unknown variable and a type missing from its list both give false.
                if ( objectTypes.TryGetValue( objPath, out types ) )
                {
                    if ( types.Contains( type ) )
                        return true;
                }
            }
            return false;
        }

        private Regex DslRegex
        {
            // Built once, on first access, and cached in FDslRegex.
            get { return FDslRegex ?? ( FDslRegex = MakeDslRegex( FDslString ) ); }
        }

        private static Regex MakeDslRegex( string x )
        {
            // For operator patterns, everything before the operator is captured as 'variable'.
            // Substring(1) drops the '@' that the conversion copied through as its first
            // character.
            if ( x.StartsWith( "@" ) )
                return new Regex( @"(?<variable>.*)" + MakeDslRegexStr( x ).Substring( 1 ) );

            var p = MakeDslRegexStr( x );
            // The pattern may start at any word boundary or at the start of the text. E.g. 'each $
            // do ...' yields \beach\s(?<obj>.*)\sdo\s(?<var>.*) as the first alternative.
            return new Regex( @"\b" + p + "|^" + p );
        }

        /// <summary>
        /// Recursive conversion: each step splits at the first occurrence of the highest-priority
        /// marker present, emits its group and recurses on the rest. The order is '$', then '[' and
        /// ']', then '...', '..1.', '?1', '..2.', '?2', '..3.', '?3'. Text with no markers goes to
        /// MakeRegexStr.
        /// </summary>
        private static string MakeDslRegexStr( string x )
        {
            int index;
            index = x.IndexOf( "$", StringComparison.Ordinal );
            // '$' must follow at least one character. The text before it goes through MakeRegexStr
            // only, so markers are recognised only after the '$'.
            if ( index > 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<obj>.*)" +
                       MakeDslRegexStr( x.Substring( index + 1 ) );

            // [...] нужно заменить на \[ \]
            index = x.IndexOf( @"[", StringComparison.Ordinal );
            // Brackets after the first character are escaped here because MakeRegexStr copies them
            // verbatim. Both sides recurse, so markers on either side still apply.
            if ( index > 0 )
                return MakeDslRegexStr( x.Substring( 0, index ) ) + @"\[" + MakeDslRegexStr( x.Substring( index + 1 ) );
            index = x.IndexOf( @"]", StringComparison.Ordinal );
            if ( index > 0 )
                return MakeDslRegexStr( x.Substring( 0, index ) ) + @"\]" + MakeDslRegexStr( x.Substring( index + 1 ) );

            // Построение регулярного выражения входного фрагмента кода
            // код ...
            index = x.IndexOf( "...", StringComparison.Ordinal );
            // Unlike '$', '...' is accepted at index 0, producing a leading (?<var>.*).
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var>.*)" +
                       MakeDslRegexStr( x.Substring( index + 3 ) );
            // '..1.' and '?1' both become group var1; the same pairing holds for 2 and 3.
            index = x.IndexOf( "..1.", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var1>.*)" +
                       MakeDslRegexStr( x.Substring( index + 4 ) );
            index = x.IndexOf( "?1", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var1>.*)" +
                       MakeDslRegexStr( x.Substring( index + 2 ) );
            index = x.IndexOf( "..2.", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var2>.*)" +
                       MakeDslRegexStr( x.Substring( index + 4 ) );
            index = x.IndexOf( "?2", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var2>.*)" +
                       MakeDslRegexStr( x.Substring( index + 2 ) );
            index = x.IndexOf( "..3.", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var3>.*)" +
                       MakeDslRegexStr( x.Substring( index + 4 ) );
            index = x.IndexOf( "?3", StringComparison.Ordinal );
            if ( index >= 0 )
                return MakeRegexStr( x.Substring( 0, index ) ) + "(?<var3>.*)" +
                       MakeDslRegexStr( x.Substring( index + 2 ) );
            return MakeRegexStr( x );
        }


        /// <summary>
        /// Rewrites key using the template. next is the first following sibling, which a 'next'
        /// parameter or a [[Next]] placeholder may absorb together with every sibling after it.
        /// Placeholders are first only recorded as Injection entries and then expanded together, so
        /// key and the template can still be changed in between.
        /// </summary>
        public bool Transform( MetaTextLine key, MetaTextLine next )
        {
            // Works on a clone so the rule's own Template stays unchanged for later calls.
            var template = FBody.QueryNode( "Template" ).Clone();

            // Если DSL произодит извлечение из тела новой процедуры аргументов, то запоминаем его...
            var arguments = new Dictionary<string, string>();

            // Если стоит признак Closure, то необходимо получить полный список аргументов Closure и 
            // запомнить их...
            var closureArgs = "";
            if ( FIsClosure )
            {
                // Text after the pattern: for pattern 'vars' and value 'vars a, b' it is ' a, b'.
                // The first item fills arguments, and the remainder ' b' is kept in closureArgs.
                var args = key.Value.Trim().Substring( FDslString.Length );
                closureArgs = ParseClosureParameters( args, arguments );
            }

            // A 'generate' template is rebuilt from the pattern. Each template child becomes a
            // node keyed by the pattern's key plus the child's key, valued with the pattern's
            // KeyValue and holding only the parameters key actually has.
            if ( template.KeyValue == "generate" )
            {
                // Генерация диалектического представления 
                var t = new MetaTextLine( "Template" );
                // The pattern line parsed into Key and KeyValue.
                var g = new MetaTextLine( 0, FDslString );

                foreach ( var node in template.Nodes )
                {
                    if ( node.NodesCount > 0 )
                    {
                        // Фильтр проверяет, что все ключи содержаться внутри..
                        var n = g.Key + node.Key;
                        // A group child is emitted when at least one of its listed parameters is
                        // present on key, and only the present ones are copied.
                        var match = node.Nodes.Any( arg => key.QueryNode( arg.Key ) != null );
                        if ( match )
                        {
                            var b = t.AddChildren( n, g.KeyValue );
                            foreach ( var c in node.Nodes )
                                if ( key.QueryNode( c.Key ) != null )
                                    b.AddChildren( c.Key, key.QueryNode( c.Key ).KeyValue );
                        }
                    }
                    else if ( key.QueryNode( node.Key ) != null )
                    {
                        var n = g.Key + node.Key;
                        var c = t.AddChildren( n, g.KeyValue );
                        c.AddChildren( node.Key, key.QueryNode( node.Key ).KeyValue );
                    }
                    else
                    {
                        // A [[Next]] that key does not carry is kept as an empty placeholder, so
                        // the next-sibling injection can still find it.
                        if ( node.Key == "[[Next]]" )
                        {
                            t.AddChildren( node.Key, "" );
                        }
                    }
                }
                template = t;
            }

            var injected = false;
            // Content is registered with key itself as its body. Parameter children are stripped
            // from key further down, before expansion, so only the remaining children end up in
            // [[Content]].
            var injections = new List<Injection>();

            // Injecting Value .. ( Exception )
            if ( key.Nodes.Count > 0 )
                InjectSection( "Content", template, key, injections );

            // Injecting
            foreach ( var header in FBody.QueryNode( "DSL" ).Nodes )
            {
                // Closure, section and next parameters name placeholders to fill. Any other value
                // is a default argument value that key can override with a child of the same name.
                switch ( header.KeyValue )
                {
                    case "closure":
                        // With no remaining closure text, the section is filled from key's child
                        // of that name.
                        if ( string.IsNullOrEmpty( closureArgs ) )
                        {
                            InjectSection( header.Key, template, key.QueryNode( header.Key ), injections );
                        }
                        else
                        {
                            // Otherwise a copy of key carrying the leftover items as its value is
                            // wrapped in an empty node and injected. The leftover items then
                            // reappear as a new node for another pass of the rule.
                            var body = key.Clone();
                            body.KeyValue = closureArgs;
                            var node = new MetaTextLine( 0, "" );
                            node.AddChildren( body );
                            InjectSection( header.Key, template, node, injections );
                        }
                        break;
                    case "section":
                        InjectSection( header.Key, template, key.QueryNode( header.Key ), injections );
                        break;
                    case "next":
                        InjectSection( header.Key, template, next, injections );
                        // A 'next' parameter marks the following siblings as consumed even if no
                        // [[Next]] placeholder is found.
                        injected = true;
                        break;
                    default:
                        // The default comes first and is replaced by key's own child value when
                        // one exists; e.g. a parameter valued 'x' becomes 'y' when key has that
                        // parameter valued 'y'.
                        arguments[header.Key] = header.KeyValue;
                        var argument = key.QueryNode( header.Key );
                        if ( argument != null )
                            arguments[header.Key] = argument.KeyValue;
                        break;
                }
            }


            // Если есть аргументы, то необходимо произвести их внедрение
            if ( arguments.Count > 0 )
                Refactor.UpdateProcedureBody( template, arguments );

            // Удаляем из текущего узла DSL-команды...
            foreach ( var header in FBody.QueryNode( "DSL" ).Nodes )
            {
                // Parameter children other than 'next' ones are stripped from key, so they stay
                // out of the later Content expansion.
                if ( header.KeyValue != "next" )
                    key.RemoveNode( header.Key );
            }

            // STEP 2 - Если это процедура и она с переменным количеством аргументов, то необходимо производить развертку
            // ВАЖНО :: Сначала разворачиваем процедуру и только потом то что зависит от нее..
            // Два варианта - либо развертка... либо наоборот-разворачиваем то что вне процедуры: 
            //      тогда из того что находиться внутри в процедуру просто добавить...
            var lines = new List<MetaTextLine>();
            // next and every sibling after it are gathered into a dummy node; these are the lines
            // deleted from the parent if absorbed. Without a next sibling, every [[Next]]
            // placeholder is deleted instead.
            if ( next != null )
            {
                // Injection count before registering Next, compared afterwards to tell whether any
                // [[Next]] placeholder was found.
                var count = injections.Count;
                var dummy = new MetaTextLine( 0, "" );
                var body = next.Parent;
                var found = false;
                // Siblings before next are skipped; from next onwards all are collected in order.
                foreach ( var arg in body.Nodes )
                {
                    if ( found )
                    {
                        dummy.AddChild( arg );
                    }
                    else if ( arg == next )
                    {
                        found = true;
                        dummy.AddChild( next );
                    }
                }

                InjectSection( "Next", template, dummy, injections );
                // Absorbed when a 'next' parameter exists or a [[Next]] placeholder added a new
                // entry.
                if ( !injected )
                    injected = count != injections.Count;

                if ( injected )
                {
                    lines.AddRange( dummy.Nodes );
                }
            }
            else
                RemoveSection( "Next", template );

            // Chain is registered last. During expansion it copies clones of key's later siblings
            // into the placeholder's node.
            InjectSection( "Chain", template, key, injections );


            // STEP : 3 : развертка блоков
            foreach ( var injection in injections )
            {
                // Each placeholder node is removed and replaced by content. Injections expand in
                // registration order: Content, DSL parameters, Next, Chain.
                var node = injection.Parent.QueryNode( "[[" + injection.Section + "]]" );
                injection.Parent.RemoveNode( node );

                if ( injection.Section == "Chain" )
                {
                    // Копирование и обработка команд цепочки
                    var body = injection.Body.Parent;
                    // Find key's position among its siblings and start copying right after it.
                    var ir = 0;
                    while ( ir < body.Nodes.Count && body.Nodes[ir] != injection.Body ) ir++;
                    ir++;

                    while ( ir < body.Nodes.Count )
                    {
                        injection.Parent.AddChildren( body.Nodes[ir].Clone() );
                        ir++;
                    }
                }
                else
                {
                    // The body's children are merged as clones. A body with no children
                    // contributes its KeyValue as one new line, or nothing if that is empty.
                    if ( injection.Body.Nodes.Count > 0 )
                    {
                        Merge( injection.Parent, injection.Body.Nodes );
                    }
                    else
                    {
                        if ( !string.IsNullOrEmpty( injection.Body.KeyValue ) )
                            injection.Parent.AddNode( injection.Body.KeyValue );
                    }
                }
            }

            // Content expansion above already cloned key's children, so they can be cleared. key's
            // Value is matched again below to capture the marker text.
            key.Clear();

            // Обновляем параметры вариативного шаблона
            if ( FIsVariardic || FIsMethod || FIsOperator || FIsMultiVariardic )
            {
                // Captures are substituted by plain text replacement in every template node. E.g.
                // pattern 'print ...' with value 'print a, b' captures var 'a, b' and turns 'Call
                // Print(...)' into 'Call Print(a, b)'.
                var match = DslRegex.Match( key.Value.Trim() );
                if ( match.Success )
                {
                    if ( FIsVariardic )
                    {
                        // Все что идет после процедуры
                        var var = match.Groups["var"].Value;
                        UpdateVariardic( "...", template, var );
                    }
                    if ( FIsMultiVariardic )
                    {
                        // Both spellings of each numbered marker receive the same capture. A group
                        // absent from the regex gives an empty string.
                        var var = match.Groups["var1"].Value;
                        UpdateVariardic( "..1.", template, var );
                        UpdateVariardic( "?1", template, var );
                        var = match.Groups["var2"].Value;
                        UpdateVariardic( "..2.", template, var );
                        UpdateVariardic( "?2", template, var );
                        var = match.Groups["var3"].Value;
                        UpdateVariardic( "..3.", template, var );
                        UpdateVariardic( "?3", template, var );
                    }
                    if ( FIsMethod )
                    {
                        // Первый животрепещущий символ, до скобки
                        var var = Refactor.MakeVariableName( match.Groups["obj"].Value );
                        UpdateVariardic( "$", template, var );
                    }
                    if ( FIsOperator )
                    {
                        // Выражение до | ([ ... @ ... ] )
                        var var = match.Groups["variable"].Value;
                        // The text captured before the operator replaces '@'.
                        UpdateVariardic( "@", template, var );
                    }
                }
            }

            // Удаляем все и добавляем результат...
            if ( injected )
            {
                // The absorbed siblings collected earlier are removed from key's parent.
                foreach ( var n in lines )
                    key.Parent.RemoveNode( n );
                injected = false;
            }

            // Если в родителе есть узел SEND то необходимо его использовать
            var parent = key.Parent;
            // The rewritten template now takes key's place. A single node either goes under the
            // parent's Send or overwrites key in place. Several nodes are merged into the parent
            // after key is removed.
            if ( parent != null )
            {
                // Производим Merge...

                if ( template.Nodes.Count == 1 )
                {
                    // Один из шаблонов просто производит замену ключа
                    var send = parent.QueryNode( "Send" );
                    // Send folding applies only when the template's single node is Send and the
                    // parent already has a Send.
                    if ( template.Nodes[0].Key == "Send" && send != null )
                    {
                        // Создает новый идентификатор, который будет содержать информацию...

                        // Проверяем что нужно перестроить узлы
                        if ( send.KeyValue != string.Empty )
                        {
                            // A Send that still carries a value must hold exactly one child. That
                            // child and the value move into a new '00' child so Send can hold
                            // indexed entries; e.g. Send 'x' with child c becomes Send with child
                            // '00 x' holding c.
                            if ( send.NodesCount != 1 )
                                throw new Exception( "Invalid Syntax Construction" );

                            var oldNodes = new List<MetaTextLine>();
                            oldNodes.AddRange( send.Nodes );
                            send.Nodes.Clear();

                            var nn = send.AddChildren( "00", send.KeyValue );
                            nn.AddRange( oldNodes );

                            send.KeyValue = "";
                        }

                        parent.RemoveNode( key );
                        key.Parent = null;

                        // key is detached and renamed to the next index from
                        // Refactor.QueryNextSectionIndex before it is added under Send.
                        key.Key = Refactor.QueryNextSectionIndex( send );

                        if ( string.IsNullOrEmpty( template.Nodes[0].KeyValue ) )
                        {
                            // Если ключа нет, то его нужно перестроить...
                            key.KeyValue = template.Nodes[0].KeyValue;
                            send.AddChildren( key );
                            key.SetChildren( template.Nodes[0].Nodes );
                        }
                        else
                        {
                            // Если ключ есть нужно разделить захват по ключам..
                            key.KeyValue = template.Nodes[0].KeyValue;
                            send.AddChildren( key );

                            key.Clear();

                            // Non-keyword children stay inside key, and keyword children go
                            // straight under Send.
                            foreach ( var item in template.Nodes[0].Nodes )
                            {
                                if ( !item.Key.IsKeyword() )
                                    key.AddChildren( item );
                                else
                                {
                                    // Если такой ключ есть, то добавляем..
                                    send.AddChildren( item );
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise key stays where it is and takes the template node's Value and
                        // children.
                        key.Value = template.Nodes[0].Value;
                        key.SetChildren( template.Nodes[0].Nodes );
                    }
                }
                else
                {
                    // Several result nodes: key is removed, and each node is merged into the
                    // parent as a clone.
                    parent.RemoveNode( key );

                    Merge( parent, template.Nodes );
                }
            }

            return injected;
        }

        /// <summary>
        /// Deletes every [[p]] placeholder at all depths, checking the current node before its
        /// remaining children.
        /// </summary>
        private static void RemoveSection( string p, MetaTextLine template )
        {
            var node = template.QueryNode( "[[" + p + "]]" );

            if ( node != null )
                template.RemoveNode( node );

            foreach ( var n in template.Nodes )
                RemoveSection( p, n );
        }

        /// <summary>
        /// Each item is cloned before merging, since Merge renames, moves or splits the node it
        /// receives.
        /// </summary>
        private static void Merge( MetaTextLine p, IEnumerable<MetaTextLine> list )
        {
            foreach ( var item in list )
                Merge( p, item.Clone() );
        }

        /// <summary>
        /// Inserts a node into parent while folding Set and Send. A second Set is combined into the
        /// existing one, and Send content becomes indexed children of the existing Send. All other
        /// keys are simply appended.
        /// </summary>
        public static void Merge( MetaTextLine parent, MetaTextLine inserted )
        {
            if ( inserted.Key != "Send" )
            {
                if ( inserted.Key == "Set" )
                {
                    // Нужно проверять и добавлять...
                    var set = parent.QueryNode( "Set" );
                    // An empty existing Set adopts the inserted value, while one that has a value
                    // keeps it. Children are combined through AddOrMergeChildren.
                    if ( set != null )
                    {
                        // Два Set внутри друг друга - попытка свернуть...
                        if ( string.IsNullOrEmpty( set.KeyValue ) && !string.IsNullOrEmpty( inserted.KeyValue ) )
                            set.KeyValue = inserted.KeyValue;
                        foreach ( var item in inserted.Nodes )
                            set.AddOrMergeChildren( item );
                    }
                    else
                        parent.AddChildren( inserted );
                }
                else
                    parent.AddChildren( inserted );
            }
            else
            {
                var send = parent.QueryNode( "Send" );

                if ( send == null )
                {
                    parent.AddChildren( inserted );
                }
                else
                {
                    // Проверяем что нужно перестроить узлы
                    if ( send.KeyValue != string.Empty )
                    {
                        // Same normalisation as in Transform: a Send with a value must have one
                        // child, which is moved under a new '00' child carrying that value.
                        if ( send.NodesCount != 1 )
                            throw new Exception( "Invalid Syntax Construction" );

                        var oldNodes = new List<MetaTextLine>();
                        oldNodes.AddRange( send.Nodes );
                        send.Nodes.Clear();

                        var nn = send.AddChildren( "00", send.KeyValue );
                        nn.AddRange( oldNodes );

                        send.KeyValue = "";
                    }

                    // The inserted Send is renamed to the next free index of the existing Send.
                    inserted.Key = Refactor.QueryNextSectionIndex( send );
                    // With a value, the node is kept as one indexed entry, and only its keyword
                    // children are lifted to Send level.
                    if ( !string.IsNullOrEmpty( inserted.KeyValue ) )
                    {
                        // В этом случае скорее всего нужно отобрать ключи из тела объединяемого узла и перенести внутрь send...
                        var oldNodes = new List<MetaTextLine>();

                        // Keyword children are collected here and removed from inserted only after
                        // the loop.
                        foreach ( var n in inserted.Nodes )
                        {
                            if ( n.Key.IsKeyword() )
                            {
                                send.AddChildren( n );
                                oldNodes.Add( n );
                            }
                        }

                        inserted.RemoveNodes( oldNodes );

                        send.AddChildren( inserted );
                    }
                    else
                    {
                        // В этом случае необходимо помещать содержимое ..
                        var oldNodes = new List<MetaTextLine>();
                        // Without a value, the node itself is not added. Keyword children are
                        // lifted to Send, and each remaining child becomes its own indexed entry.
                        foreach ( var n in inserted.Nodes )
                        {
                            if ( n.Key.IsKeyword() )
                            {
                                send.AddChildren( n );
                                oldNodes.Add( n );
                            }
                        }
                        inserted.RemoveNodes( oldNodes );

                        // .... и поместить внутрь...
                        foreach ( var n in inserted.Nodes )
                        {
                            n.Parent = null;
                            n.Key = Refactor.QueryNextSectionIndex( send );
                            send.AddChildren( n );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits off the first item of a comma list: scans to a comma outside (), &lt;&gt; and {},
        /// fills arguments from that item and returns the text after the comma. E.g. ' a(1, 2), b'
        /// stops after the comma at index 8 and returns ' b'. With no such comma, the whole text is
        /// parsed and an empty string is returned.
        /// </summary>
        private string ParseClosureParameters( string args, Dictionary<string, string> arguments )
        {
            // Number of top-level commas still allowed; the scan ends when it reaches 0, so only
            // the first one counts.
            var mode = 1;
            var lround = 0; // (
            var langle = 0; // <
            var lcurly = 0; // {
            var i = 0;
            while ( i < args.Length && mode > 0 )
            {
                switch ( args[i] )
                {
                    case ',':
                        if ( lround == 0 && langle == 0 && lcurly == 0 )
                            mode--;
                        break;
                    case '(':
                        lround++;
                        break;
                    case ')':
                        // Closers never drive a depth below 0.
                        if ( lround > 0 )
                            lround--;
                        break;
                    case '<':
                        langle++;
                        break;
                    case '>':
                        if ( langle > 0 )
                            langle--;
                        break;
                    case '{':
                        lcurly++;
                        break;
                    case '}':
                        if ( lcurly > 0 )
                            lcurly--;
                        break;
                }
                i++;
            }

            // i is one past the comma, so the comma is included here and trimmed off below.
            var item = args.Substring( 0, i ).Trim();

            if ( item.EndsWith( "," ) )
                item = item.Substring( 0, item.Length - 1 );

            ParseArguments( item, arguments );
            return args.Substring( i );
        }

        private void ParseArguments( string item, Dictionary<string, string> arguments )
        {
            // The Format regex is rebuilt on every call. On a match, every group name is stored,
            // including the '0' that Regex.GetGroupNames lists for the whole match; without a
            // match, arguments stays unchanged.
            var r = MakeRegex( FItemFormat );
            var m = r.Match( item );
            if ( m.Success )
            {
                foreach ( var g in r.GetGroupNames() )
                {
                    arguments[g] = m.Groups[g].Value;
                }
            }
        }

        /// <summary>
        /// A space becomes \s, parentheses and hyphen are escaped, a balanced '&lt;name&gt;'
        /// becomes a named group (?&lt;name&gt;.*), and other characters are copied as they are.
        /// E.g. '&lt;type&gt; &lt;name&gt;' gives (?&lt;type&gt;.*)\s(?&lt;name&gt;.*), which on
        /// 'int x' captures type 'int' and name 'x'.
        /// </summary>
        private static string MakeRegexStr( string format )
        {
            var result = "";
            var i = 0;
            while ( i < format.Length )
            {
                switch ( format[i] )
                {
                    case ' ':
                        result += @"\s";
                        break;
                    case '(':
                        result += @"\(";
                        break;
                    case ')':
                        result += @"\)";
                        break;
                    case '-':
                        result += @"\-";
                        break;
                    case '<':
                        {
                            var index = i;
                            var count = 1;
                            i++;
                            // Scan forward to the matching '>', counting nested '<'.
                            while ( ( count != 0 ) && ( i < format.Length ) )
                            {
                                switch ( format[i] )
                                {
                                    case '>':
                                        --count;
                                        break;
                                    case '<':
                                        count++;
                                        break;
                                }
                                i++;
                            }
                            // No closing '>' was found: rewind, emit an escaped '<' and continue
                            // after it.
                            if ( count > 0 )
                            {
                                i = index;
                                result += @"\<";
                            }
                            else
                            {
                                // Back on the closing '>', so the outer i++ moves past it; s spans
                                // from '<' through '>'.
                                i--; // на закрывающей скобке
                                var s = format.Substring( index, i + 1 - index );
                                result = result + "(?" + s + ".*)";
                            }
                        }
                        break;
                    case '>':
                        result += @"\>";
                        break;
                    default:
                        result += format[i];
                        break;
                }
                i++;
            }

            return result;
        }

        private static Regex MakeRegex( string format )
        {
            return new Regex( MakeRegexStr( format ) );
        }


        /// <summary>
        /// If this node has a [[section]] child, one entry with this node as parent is added and
        /// the search stops in this branch. Otherwise every child is searched, so separate branches
        /// can each yield an entry.
        /// </summary>
        private static void InjectSection( string section, MetaTextLine template, MetaTextLine body,
            ICollection<Injection> injections )
        {
            var node = template.QueryNode( "[[" + section + "]]" );
            // Если найдено в ноде, то это значить что вырезаем её...
            if ( node != null )
            {
                injections.Add( new Injection
                {
                    Section = section,
                    Body = body,
                    Parent = template
                } );
            }
            else
            {
                // Если не найдено продолжаем поиск
                foreach ( var n in template.Nodes )
                    InjectSection( section, n, body, injections );
            }
        }

        /// <summary>
        /// Plain, non-regex replacement of pattern by args in the Value of this node and all its
        /// descendants.
        /// </summary>
        private static void UpdateVariardic( string pattern, MetaTextLine template, string args )
        {
            template.Value = template.Value.Replace( pattern, args );
            foreach ( var n in template.Nodes )
            {
                UpdateVariardic( pattern, n, args );
            }
        }

        /// <summary>
        /// True when the rule's Template contains a [[Next]] placeholder, as found by
        /// MetaTextLine.FindNodeWithKey.
        /// </summary>
        public bool IsChain
        {
            get
            {
                var p = FBody.QueryNode( "Template" );
                return p != null && MetaTextLine.FindNodeWithKey( p, "[[Next]]" ) != null;
            }
        }

        public bool IsVariableContent
        {
            get
            {
                if ( FIsVariableContent.HasValue )
                    return FIsVariableContent ?? false;

                // Searched in the whole rule file, not only in Template, and cached after the
                // first read.
                FIsVariableContent = MetaTextLine.FindNodeWithKey( FBody, "[[Content]]" ) != null;
                return FIsVariableContent ?? false;
            }
        }

        public bool IsVariardic
        {
            get { return FIsVariardic; }
        }

        public bool IsClosure
        {
            get { return FIsClosure; }
        }

        public MetaTextLine Header
        {
            get { return FBody.QueryNode( "DSL" ); }
        }

        /// <summary>
        /// One pending placeholder: Section is its name, Parent the template node holding
        /// [[Section]], and Body the source node whose content replaces it.
        /// </summary>
        private class Injection
        {
            public string Section { get; set; }

            public MetaTextLine Parent { get; set; }

            public MetaTextLine Body { get; set; }
        }
    }
}
