// Stand-in for the PowerShell engine: parses a whole script into closures, then runs them. It knows
// the language and the commands that the host's script uses, Active Directory read from a file.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management.Automation;

/// <summary>
/// A compiled statement: it writes what it outputs into the list it is given.
/// </summary>
internal delegate void Code(List<object> output);

/// <summary>
/// Parses and runs one script with PowerShell's dynamic scopes: a called function or script block
/// gets a new scope on top of its caller's, so an event handler sees the locals of the code that
/// showed its dialog. A script block is a Func of $_ to its output.
/// </summary>
internal class Interpreter
{
    const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    static readonly string[] Switches = { "Force", "Append", "Recurse", "Unique" };
    readonly List<Dictionary<string, object>> scopes = new() { new(StringComparer.OrdinalIgnoreCase) { ["true"] = true, ["false"] = false } };
    readonly Dictionary<string, Code> functions = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Component> created = new();
    readonly Dictionary<string, Regex> patterns = new();
    string s;
    int p;
    // Where the expression just parsed can be assigned to, the code that assigns it.
    Action<object> setter;

    internal Code Parse(string script)
    {
        s = script;
        return Statements('\0');
    }

    internal void Run(Code main)
    {
        main(new List<object>());
        // Mono finalizes undisposed forms on its own thread at exit, and crashes there once a
        // dialog owned by the main window was shown.
        created.Reverse();
        created.ForEach(c => c?.Dispose());
    }

    List<object> Run(Code body, object current)
    {
        scopes.Add(new(StringComparer.OrdinalIgnoreCase) { ["_"] = current });
        var output = Output(body);
        scopes.RemoveAt(scopes.Count - 1);
        return output;
    }

    object Get(string name)
    {
        if (Scoped(ref name, "env:"))
            return Environment.GetEnvironmentVariable(name);
        for (int i = Scoped(ref name, "global:") ? 0 : scopes.Count - 1; i >= 0; i--)
            if (scopes[i].TryGetValue(name, out var value))
                return value;
        return null;
    }

    void Set(string name, object value) => scopes[Scoped(ref name, "global:") ? 0 : scopes.Count - 1][name] = value;

    static bool Scoped(ref string name, string scope)
    {
        bool found = name.StartsWith(scope, IgnoreCase);
        name = found ? name.Substring(scope.Length) : name;
        return found;
    }

    // The parser: each method reads s from p on and returns the closure that does what it read.
    char C => p < s.Length ? s[p] : '\0';

    Exception Fail(string what) => new FormatException($"Parse error at line {s.Take(p).Count(c => c == '\n') + 1}: {what}");

    // Reads what the pattern matches at p, without case, or returns null where it does not match.
    string Read(string pattern)
    {
        if (!patterns.TryGetValue(pattern, out var regex))
            patterns[pattern] = regex = new Regex(@"\G(?:" + pattern + ")", RegexOptions.IgnoreCase);
        var match = regex.Match(s, p);
        p += match.Length;
        return match.Success ? match.Value : null;
    }

    void Expect(string text) => _ = Read(Regex.Escape(text)) ?? throw Fail($"'{text}' expected");

    void Skip(bool lines = false) => Read(lines ? @"(\s|#.*)*" : @"([ \t\r]|#.*)*");

    bool Keyword(string word) => Read(word + @"\b") != null;

    string Name(bool scoped = false) => Read(scoped ? @"\w+(:\w+)?" : @"\w+") ?? throw Fail("name expected");

    string Bare() => Read(@"[^\s;|)}(]*");

    string TypeName() => Read(@"\[[\w.]+(\[])?]") is string type ? type.Substring(1, type.Length - 2) : null;

    static bool End(char c) => "\0\n;|)}".IndexOf(c) >= 0;

    // An error ends only its own statement, and is shown unless $ErrorActionPreference silences it.
    Code Statements(char end)
    {
        var list = new List<Code>();
        for (Skip(true); C != end; Skip(true))
            if (Read(";") == null)
            {
                list.Add(C != '\0' ? Statement() : throw Fail($"'{end}' expected"));
                Skip();
                if (C != end && C != '\n' && C != ';')
                    throw Fail($"unexpected '{C}'");
            }
        p++;
        return o => list.ForEach(statement =>
        {
            try
            {
                statement(o);
            }
            catch (Exception e)
            {
                if (!"SilentlyContinue".Equals(Get("ErrorActionPreference") as string, IgnoreCase))
                    Console.Error.WriteLine((e.InnerException ?? e).Message);
            }
        });
    }

    Code Block()
    {
        Skip(true);
        Expect("{");
        return Statements('}');
    }

    Code Statement()
    {
        if (Keyword("function"))
        {
            Skip();
            string name = Bare();
            Skip();
            if (C == '(')
                Condition();
            var body = Block();
            return o => functions[name] = body;
        }
        if (Keyword("if"))
        {
            var condition = Condition();
            var then = Block();
            int save = p;
            Skip(true);
            var otherwise = Keyword("else") ? Block() : null;
            p = otherwise == null ? save : p;
            return o => (Truth(Value(condition)) ? then : otherwise)?.Invoke(o);
        }
        if (!Keyword("foreach"))
            return Assignment(false);
        Skip();
        string variable = Regex.Match(Read(@"\(\s*\$\w+\s+in\b") ?? throw Fail("'($name in' expected"), @"\w+").Value;
        var items = Condition(true);
        var loop = Block();
        return o => Items(Value(items)).ToList().ForEach(item =>
        {
            Set(variable, item);
            loop(o);
        });
    }

    // The parenthesized pipeline of if, foreach and function, its '(' already read where opened.
    Code Condition(bool opened = false)
    {
        Skip(true);
        if (!opened)
            Expect("(");
        Skip(true);
        var pipe = C == ')' ? o => { } : Pipe();
        Skip(true);
        Expect(")");
        return pipe;
    }

    Code Assignment(bool emit)
    {
        int start = p;
        var target = C == '$' ? Postfix() : null;
        var set = setter;
        Skip();
        string op = target != null && set != null ? Read(@"\+?=") : null;
        if (op == null)
        {
            p = start;
            return Pipe();
        }
        Skip(true);
        var value = Assignment(true);
        return o =>
        {
            var v = op == "+=" ? Add(target(), Value(value)) : Value(value);
            set(v);
            if (emit)
                o.Add(v);
        };
    }

    Code Pipe()
    {
        var stages = new List<Func<List<object>, List<object>>>();
        Func<object> lone = null;
        do
        {
            Skip(true);
            if (C == '&' || char.IsLetter(C))
                stages.Add(Command());
            else
            {
                var e = lone = Expression();
                stages.Add(input => Items(e()).ToList());
            }
            Skip();
        }
        while (Read(@"\|") != null);
        // A lone expression outputs its value as it is, so that an assignment keeps an array.
        if (stages.Count == 1 && lone != null)
            return o => o.Add(lone());
        return o => o.AddRange(stages.Aggregate((List<object>)null, (input, stage) => stage(input)));
    }

    Func<List<object>, List<object>> Command()
    {
        Read("&");
        Skip();
        string name = Bare();
        var parts = new List<(string Name, Func<object> Value)>();
        for (Skip(); !End(C); Skip())
        {
            string parameter = Read(@"-[a-z]\w*")?.Substring(1);
            Skip();
            parts.Add((parameter, Switches.Contains(parameter, StringComparer.OrdinalIgnoreCase) ? () => true : Argument()));
        }
        return input => RunCommand(name.ToLowerInvariant(), parts.Where(part => part.Name != null).ToDictionary(part => part.Name, part => part.Value(), StringComparer.OrdinalIgnoreCase),
            parts.Where(part => part.Name == null).Select(part => part.Value()).ToList(), input ?? new List<object>()).ToList();
    }

    Func<object> Argument()
    {
        int start = p;
        if ("$\"'({@".IndexOf(C) >= 0)
        {
            var e = Postfix();
            if (End(C) || char.IsWhiteSpace(C) || s[start] != '$')
                return e;
            p = start;
        }
        // A bare word, such as a path; its variables expand as in a double-quoted string.
        return Expand(Bare());
    }

    // The odd pieces are variables, such as $env:HOMEDRIVE; the others are text with backtick escapes.
    Func<object> Expand(string text)
    {
        var pieces = Regex.Split(text, @"\$(\w+(?::\w+)?)").Select((piece, i) => i % 2 == 1 ? piece : Regex.Replace(piece, "`(.)", m => m.Value == "`n" ? "\n" : m.Groups[1].Value)).ToArray();
        return () => string.Concat(pieces.Select((piece, i) => i % 2 == 1 ? Str(Get(piece)) : piece));
    }

    // Comparisons bind loosest; method arguments leave out the comma lists, as commas split them.
    Func<object> Expression(bool comma = true)
    {
        var left = Sum(comma);
        for (string op; (op = Read(@"-(eq|ne|like|split|replace)\b")) != null;)
        {
            Skip(true);
            var (l, right, name) = (left, Sum(comma), op.Substring(1).ToLowerInvariant());
            left = () => Binary(name, l(), right());
        }
        return left;
    }

    Func<object> Sum(bool comma)
    {
        var left = List(comma);
        while (Read(@"\+(?!=)") != null)
        {
            Skip(true);
            var (l, right) = (left, List(comma));
            left = () => Add(l(), right());
        }
        return left;
    }

    Func<object> List(bool comma)
    {
        var items = new List<Func<object>> { Unary() };
        for (Skip(); comma && Read(",") != null; Skip())
        {
            Skip(true);
            items.Add(Unary());
        }
        return items.Count == 1 ? items[0] : () => items.Select(item => item()).ToArray();
    }

    Func<object> Unary()
    {
        Skip();
        int start = p;
        if (Read("!") != null)
        {
            var operand = Unary();
            return () => !Truth(operand());
        }
        if (TypeName() is string type && C != ':' && !End(C))
        {
            var operand = Unary();
            return () => Cast(type, operand());
        }
        p = start;
        return Postfix();
    }

    Func<object> Postfix()
    {
        var e = Primary();
        for (string access; (access = Read(@"\.|::|\[")) != null;)
        {
            var target = e;
            bool isStatic = access == "::";
            setter = null;
            if (access == "[")
            {
                var index = Expression();
                Expect("]");
                e = () => Index(target(), Convert.ToInt32(index()));
                continue;
            }
            string name = Name();
            e = () => Member(target(), name, isStatic);
            if (Read(@"\(") == null)
            {
                setter = v => SetMember(target(), name, v);
                continue;
            }
            var arguments = new List<Func<object>>();
            for (Skip(true); Read(@"\)") == null; Skip(true))
            {
                arguments.Add(Expression(false));
                if (C != ')')
                    Expect(",");
            }
            setter = null;
            e = () => Call(target(), name, arguments.Select(a => a()).ToArray(), isStatic);
        }
        return e;
    }

    Func<object> Primary()
    {
        setter = null;
        if (Read(@"\$") != null)
        {
            string name = Name(true);
            setter = v => Set(name, v);
            return () => Get(name);
        }
        if (Read(@"'[^']*'|""(`.|[^""`])*""") is string quoted)
        {
            string text = quoted.Substring(1, quoted.Length - 2);
            return quoted[0] == '"' ? Expand(text) : () => text;
        }
        if (Read(@"\d+") is string digits)
        {
            object number = int.Parse(digits);
            return () => number;
        }
        if (Read(@"@?\(") is string open)
        {
            var body = Statements(')');
            return open == "(" ? () => Value(body) : () => Output(body).SelectMany(Items).ToArray();
        }
        if (Read("@{") != null)
        {
            var entries = new List<(string Key, Code Value)>();
            for (Skip(true); Read("}") == null; Skip(true))
            {
                string key = Name();
                Skip();
                Expect("=");
                entries.Add((key, Pipe()));
            }
            return () => entries.ToDictionary(entry => entry.Key, entry => Value(entry.Value), StringComparer.OrdinalIgnoreCase);
        }
        if (Read("{") != null)
        {
            var body = Statements('}');
            Func<object, List<object>> block = current => Run(body, current);
            return () => block;
        }
        string type = TypeName() ?? throw Fail($"unexpected '{C}'");
        return () => FindType(type);
    }

    // The runtime: values, conversions and binding as PowerShell does them.
    static Dictionary<string, object> Hash() => new(StringComparer.OrdinalIgnoreCase);

    static List<object> Output(Code code)
    {
        var output = new List<object>();
        code(output);
        return output;
    }

    // A pipeline's output of none, one or many is $null, that object, or an array.
    static object Value(Code code) => Collapse(Output(code));

    static object Collapse(List<object> list) => list.Count == 0 ? null : list.Count == 1 ? list[0] : list.ToArray();

    static bool IsList(object v) => v is IEnumerable && !(v is string) && !(v is IDictionary);

    static IEnumerable<object> Items(object v) => v == null ? new object[0] : IsList(v) ? ((IEnumerable)v).Cast<object>() : new[] { v };

    static string Str(object v) => IsList(v) ? string.Join(" ", Items(v).Select(Str)) : v?.ToString() ?? "";

    static bool Truth(object v) => IsList(v) ? Items(v).Skip(1).Any() || Items(v).Any(Truth) : v is bool b ? b : v is string text ? text.Length > 0 : v != null;

    // -eq converts its right side to the type of its left side.
    static bool Equal(object a, object b) => a == null || b == null ? a == b : TryConvert(b, a.GetType(), out var c) && (a is string text ? text.Equals((string)c, IgnoreCase) : a.Equals(c));

    static bool Like(object v, object pattern) => Regex.IsMatch(Str(v), "^" + Regex.Escape(Str(pattern)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    static object Binary(string op, object a, object b)
    {
        var r = Items(b).Select(Str).Concat(new[] { "" }).ToArray();
        Func<object, object> replace = x => Regex.Replace(Str(x), r[0], r[1], RegexOptions.IgnoreCase);
        return op switch
        {
            "eq" => Equal(a, b),
            "ne" => !Equal(a, b),
            "like" => Like(a, b),
            "split" => Items(a).SelectMany(x => Regex.Split(Str(x), Str(b), RegexOptions.IgnoreCase)).ToArray(),
            _ => IsList(a) ? Items(a).Select(replace).ToArray() : replace(a),
        };
    }

    // + joins strings, appends to arrays and adds numbers; on other values it fails, as PowerShell's does.
    static object Add(object a, object b) => a == null ? b : a is string text ? text + Str(b) : IsList(a) ? Items(a).Concat(Items(b)).ToArray()
        : Convert.ChangeType(Convert.ToDouble(a) + Convert.ToDouble(b), a.GetType());

    static object Cast(string type, object v) => type.Equals("void", IgnoreCase) ? null : type.Equals("PSCustomObject", IgnoreCase) ? v : ConvertTo(v, FindType(type));

    // Index 0 of a single object is that object.
    static object Index(object v, int index) => IsList(v) || index == 0 ? Items(v).ElementAtOrDefault(index) : null;

    static Type FindType(string name)
    {
        if (name.EndsWith("[]"))
            return FindType(name.Substring(0, name.Length - 2)).MakeArrayType();
        return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => new[] { a.GetType(name, false, true), a.GetType("System." + name, false, true) }).FirstOrDefault(t => t != null)
            ?? throw new TypeLoadException($"Unable to find type [{name}].");
    }

    static object ConvertTo(object v, Type type) => TryConvert(v, type, out var result) ? result : throw new InvalidCastException($"Cannot convert '{v}' to {type}.");

    static bool TryConvert(object v, Type type, out object result)
    {
        result = v ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        if (v == null || type.IsInstanceOfType(v))
            return true;
        try
        {
            if (type.IsArray)
            {
                var items = Items(v).Select(item => ConvertTo(item, type.GetElementType())).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                items.CopyTo(array, 0);
                result = array;
            }
            else if (v is Func<object, List<object>> block)
            {
                EventHandler handler = (sender, e) => block(null);
                result = Delegate.CreateDelegate(type, handler.Target, handler.Method);
            }
            else
                result = type == typeof(string) ? Str(v)
                    : type.IsEnum ? Enum.Parse(type, Str(v), true)
                    : type.IsPrimitive ? Convert.ChangeType(v, type)
                    : type.GetConstructor(new[] { v.GetType() }).Invoke(new[] { v });
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Of the overloads that the arguments convert to, the one that takes most of them as they are.
    static object Bind(IEnumerable<MethodBase> overloads, object target, object[] arguments)
    {
        var best = overloads.Select(overload =>
        {
            var parameters = overload.GetParameters();
            var converted = parameters.Select(x => x.DefaultValue).ToArray();
            bool fit = parameters.Length >= arguments.Length && parameters.Skip(arguments.Length).All(x => x.IsOptional)
                && arguments.Select((a, i) => TryConvert(a, parameters[i].ParameterType, out converted[i])).All(x => x);
            return (overload, converted, score: fit ? arguments.Where((a, i) => parameters[i].ParameterType.IsInstanceOfType(a)).Count() : -1);
        }).OrderByDescending(x => x.score).FirstOrDefault();
        if (best.score < 0 || best.overload == null)
            throw new MissingMethodException($"No overload takes these {arguments.Length} arguments.");
        return best.overload is ConstructorInfo constructor ? constructor.Invoke(best.converted) : best.overload.Invoke(target, best.converted);
    }

    static BindingFlags Flags(bool isStatic) => BindingFlags.Public | BindingFlags.IgnoreCase | (isStatic ? BindingFlags.Static : BindingFlags.Instance);

    static MemberInfo Field(Type type, string name, bool isStatic) => type.GetMember(name, MemberTypes.Property | MemberTypes.Field, Flags(isStatic)).FirstOrDefault();

    // Member access on a collection yields each element's member.
    static object Member(object target, string name, bool isStatic)
    {
        if (target is IDictionary hash)
            return hash.Contains(name) ? hash[name] : null;
        var member = target == null ? null : Field(isStatic ? (Type)target : target.GetType(), name, isStatic);
        object owner = isStatic ? null : target;
        return member is PropertyInfo property ? property.GetValue(owner) : member is FieldInfo field ? field.GetValue(owner)
            : IsList(target) ? Collapse(Items(target).Select(item => Member(item, name, false)).Where(x => x != null).ToList()) : null;
    }

    static void SetMember(object target, string name, object value)
    {
        if (target is IDictionary hash)
            hash[name] = value;
        else if (Field(target.GetType(), name, false) is PropertyInfo property)
            property.SetValue(target, ConvertTo(value, property.PropertyType));
        else
            throw new MissingMemberException($"No property '{name}'.");
    }

    static object Call(object target, string name, object[] arguments, bool isStatic)
    {
        var type = isStatic ? (Type)target : target?.GetType() ?? throw new NullReferenceException("You cannot call a method on a null-valued expression.");
        return Bind(type.GetMethods(Flags(isStatic)).Where(m => m.Name.Equals(name, IgnoreCase)), target, arguments);
    }

    // The commands. HKCU: paths are keys of the current user's registry, which Mono keeps under ~/.mono.
    static RegistryKey Key(string path) => Registry.CurrentUser.CreateSubKey(path.Substring(6).Replace('/', '\\'));

    static IEnumerable<object> Nothing(Action act)
    {
        act();
        return new object[0];
    }

    object Track(object made)
    {
        created.Add(made as Component);
        return made;
    }

    // Active Directory, which cannot be had here: the file named by AD_DIRECTORY holds one
    // distinguished name a line, and a search base takes its whole subtree.
    static IEnumerable<object> DirectoryEntries(string kind, string searchBase) =>
        from dn in File.ReadAllLines(Environment.GetEnvironmentVariable("AD_DIRECTORY"))
        where dn.StartsWith(kind, IgnoreCase) && dn.EndsWith(searchBase, IgnoreCase)
        select new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["Name"] = dn.Split(',')[0].Substring(3), ["DistinguishedName"] = dn };

    IEnumerable<object> RunCommand(string name, Dictionary<string, object> named, List<object> positional, List<object> input)
    {
        object Parameter(string key, int position) => named.TryGetValue(key, out var v) ? v : position < positional.Count ? positional[position] : null;
        // File paths take '\' as '/'.
        string path = Str(Parameter("Path", 0)), file = path.Replace('\\', '/'), parent = file.Substring(0, Math.Max(0, file.LastIndexOf('/')));
        bool registry = path.StartsWith("HKCU:", IgnoreCase);
        Func<object, string> sortKey = item => Str(Parameter("Property", 0) is object property ? Member(item, Str(property), false) : item);
        var sorted = input.OrderBy(sortKey, StringComparer.CurrentCultureIgnoreCase);
        var rows = input.Select(line => Str(line).Split(Str(Parameter("Delimiter", 1) ?? ",")[0]));
        return name switch
        {
            "add-type" => Nothing(() => Assembly.LoadWithPartialName(Str(Parameter("AssemblyName", 0)))),
            "new-object" => new[] { Track(Bind(FindType(Str(Parameter("TypeName", 0))).GetConstructors(), null, Items(Parameter("ArgumentList", 1)).ToArray())) },
            "test-path" => new object[] { registry ? Registry.CurrentUser.OpenSubKey(path.Substring(6)) != null : File.Exists(file) || Directory.Exists(file) },
            "mkdir" => new[] { Directory.CreateDirectory(file) },
            "get-content" => File.ReadAllLines(file),
            "out-file" => Nothing(() => (named.ContainsKey("Append") ? File.AppendAllLines : (Action<string, IEnumerable<string>>)File.WriteAllLines)(Str(Parameter("FilePath", 0)).Replace('\\', '/'), input.Select(Str))),
            "remove-item" when registry => Nothing(() => Key(parent).GetSubKeyNames().Where(x => Like(x, Path.GetFileName(file))).ToList().ForEach(Key(parent).DeleteSubKeyTree)),
            "remove-item" => Nothing(() => File.Delete(file)),
            "get-childitem" => new DirectoryInfo(file).GetFileSystemInfos(),
            "copy-item" => Nothing(() => input.OfType<FileInfo>().ToList().ForEach(source => source.CopyTo(Path.Combine(Str(Parameter("Destination", 1)).Replace('\\', '/'), source.Name), true))),
            "new-item" => Nothing(() => Key(path + "\\" + Str(Parameter("Name", 1))).Close()),
            "new-itemproperty" or "set-itemproperty" => Nothing(() => Key(path).SetValue(Str(Parameter("Name", 1)), Str(Parameter("Value", 2)))),
            "where-object" or "where" => input.Where(item => Truth(Collapse(((Func<object, List<object>>)Parameter("FilterScript", 0))(item)))),
            "sort-object" or "sort" => named.ContainsKey("Unique") ? sorted.GroupBy(sortKey, StringComparer.CurrentCultureIgnoreCase).Select(g => g.First()) : sorted,
            "convertfrom-csv" => rows.Skip(1).Select(cells => rows.First().Select((header, i) => (header, i)).ToDictionary(x => x.header, x => (object)cells.ElementAtOrDefault(x.i), StringComparer.OrdinalIgnoreCase)),
            "write-host" => Nothing(() => Console.WriteLine(Str(positional))),
            "get-adorganizationalunit" => DirectoryEntries("OU=", ""),
            "get-adcomputer" => DirectoryEntries("CN=", "," + Str(Parameter("SearchBase", 0))),
            _ => functions.TryGetValue(name, out var function) ? Run(function, null) : External(name, positional),
        };
    }

    // Any other name is a program on PATH. Mono splits the argument string as a shell does, so each
    // argument is quoted to reach the program unchanged.
    static IEnumerable<object> External(string name, List<object> arguments)
    {
        string program = Environment.GetEnvironmentVariable("PATH").Split(':').SelectMany(d => new[] { Path.Combine(d, name), Path.Combine(d, name + ".exe") }).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"The term '{name}' is not recognized as a command or program.");
        using var process = Process.Start(new ProcessStartInfo(program, string.Join(" ", arguments.Select(a => "\"" + Str(a).Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
        for (string line; (line = process.StandardOutput.ReadLine()) != null;)
            yield return line;
    }
}
