// Stand-in for the PowerShell engine: it parses the language and commands that the host's script
// uses into closures, then runs them.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management.Automation;

/// <summary>
/// A compiled statement: it writes what it outputs into the list it is given.
/// </summary>
internal delegate void Code(List<object> output);

/// <summary>
/// Parses and runs one script. Scopes are dynamic: a called function or script block (a Func of $_
/// to its output) gets one on top of its caller's, so an event handler sees its dialog's locals.
/// </summary>
internal class Interpreter
{
    const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
    static readonly string[] Switches = { "Force", "Append", "Recurse", "Unique" };
    readonly List<Dictionary<string, object>> scopes = new() { new(NoCase) { ["true"] = true, ["false"] = false } };
    readonly Dictionary<string, Code> functions = new(NoCase);
    readonly List<Component> created = new();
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
        // Mono crashes at exit finalizing undisposed forms once the main window owned a dialog.
        created.Reverse();
        created.ForEach(c => c?.Dispose());
    }

    List<object> Run(Code body, object current)
    {
        scopes.Add(new(NoCase) { ["_"] = current });
        var output = Output(body);
        scopes.RemoveAt(scopes.Count - 1);
        return output;
    }

    // $env: names an environment variable, and $Global: the outermost scope alone.
    object Get(string name) => name.StartsWith("env:", IgnoreCase) ? Environment.GetEnvironmentVariable(name.Substring(4))
        : Scopes(name).LastOrDefault(scope => scope.ContainsKey(Local(name)))?[Local(name)];

    void Set(string name, object value) => Scopes(name).Last()[Local(name)] = value;

    IEnumerable<Dictionary<string, object>> Scopes(string name) => name.StartsWith("global:", IgnoreCase) ? scopes.Take(1) : scopes;

    static string Local(string name) => name.Substring(name.IndexOf(':') + 1);

    // The parser: each method returns the closure that does what it read.
    char C => p < s.Length ? s[p] : '\0';

    Exception Fail(string what) => new FormatException($"Parse error at {p}: {what}");

    // What the pattern matches at p, without case, and read; null where it does not match.
    string Read(string pattern)
    {
        var match = new Regex(@"\G(?:" + pattern + ")", RegexOptions.IgnoreCase).Match(s, p);
        p += match.Length;
        return match.Success ? match.Value : null;
    }

    void Expect(string text) => _ = Read(@"(\s|#.*)*" + Regex.Escape(text)) ?? throw Fail($"'{text}' expected");

    void Skip(bool lines = false) => Read(lines ? @"(\s|#.*)*" : @"([ \t\r]|#.*)*");

    string Name(bool scoped = false) => Read(scoped ? @"\w+(:\w+)?" : @"\w+") ?? throw Fail("name expected");

    string Bare() => Read(@"[^\s;|)}(]*");

    string TypeName() => Read(@"\[[\w.]+(\[])?]") is string type ? type.Substring(1, type.Length - 2) : null;

    static bool End(char c) => "\0\n;|)}".IndexOf(c) >= 0;

    // An error ends only its own statement; the script silences errors ($ErrorActionPreference).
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
            catch
            {
            }
        });
    }

    Code Block()
    {
        Expect("{");
        return Statements('}');
    }

    Code Statement()
    {
        if (Read(@"function\s+[\w-]+(\s*\(\s*\))?") is string header)
        {
            var body = Block();
            return o => functions[Regex.Split(header, @"[\s(]+")[1]] = body;
        }
        if (Read(@"if\s*\(") != null)
        {
            var condition = Pipe();
            Expect(")");
            var then = Block();
            // PowerShell's elseif is not read here: the else pattern needs a word boundary after
            // else, so an elseif is left for the next statement.
            var otherwise = Read(@"(\s|#.*)*else\b") != null ? Block() : null;
            return o => (Truth(Value(condition)) ? then : otherwise)?.Invoke(o);
        }
        // Only function, if and foreach are keywords in this stub; while, for, switch and return,
        // which PowerShell has, fall through to assignments and commands.
        if (Read(@"foreach\s*\(\s*\$\w+\s+in\b") is not string loop)
            return Assignment();
        string variable = loop.Split('$')[1].Split()[0];
        var items = Pipe();
        Expect(")");
        var each = Block();
        return o => Items(Value(items)).ToList().ForEach(item =>
        {
            Set(variable, item);
            each(o);
        });
    }

    Code Assignment()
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
        var value = Pipe();
        return o => set(op == "+=" ? Add(target(), Value(value)) : Value(value));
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
        Read(@"&\s*");
        string name = Bare();
        var parts = new List<(string Name, Func<object> Value)>();
        for (Skip(); !End(C); Skip())
        {
            string parameter = Read(@"-[a-z]\w*")?.Substring(1);
            Skip();
            // Only these four parameter names take no value here, whatever the command; in
            // PowerShell each cmdlet declares its own switch parameters.
            parts.Add((parameter, Switches.Contains(parameter, NoCase) ? () => true : Argument()));
        }
        // Named parameters must be spelled out in full, ignoring case; PowerShell also accepts an
        // unambiguous prefix such as -Recur.
        return input => RunCommand(name.ToLowerInvariant(), parts.Where(part => part.Name != null).ToDictionary(part => part.Name, part => part.Value(), NoCase),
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

    // Odd pieces are variables, such as $env:HOMEDRIVE; the rest is text with backtick escapes.
    Func<object> Expand(string text)
    {
        // Only $name and $scope:name expand here; PowerShell also expands ${...} and $(...), and
        // reads `t, `r and `0 as control characters, where this stub keeps the bare letter.
        var pieces = Regex.Split(text, @"\$(\w+(?::\w+)?)").Select((piece, i) => i % 2 == 1 ? piece : Regex.Replace(piece, "`(.)", m => m.Value == "`n" ? "\n" : m.Groups[1].Value)).ToArray();
        return () => string.Concat(pieces.Select((piece, i) => i % 2 == 1 ? Str(Get(piece)) : piece));
    }

    // Comparisons bind loosest, then +, then the comma of arrays, left out in method arguments.
    Func<object> Expression(bool comma = true, bool sum = false)
    {
        var left = sum ? List(comma) : Expression(comma, true);
        for (string op; (op = Read(sum ? @"\+(?!=)" : @"-(eq|ne|like|split|replace)\b")) != null;)
        {
            Skip(true);
            var (l, right, name) = (left, sum ? List(comma) : Expression(comma, true), op.TrimStart('-').ToLowerInvariant());
            left = () => Binary(name, l(), right());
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
        if (TypeName() is string type && C != ':')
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
                // A negative index yields null here, where PowerShell counts it from the end of
                // the array.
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
            for (Skip(true); Read(@"\)") == null; Read(","), Skip(true))
                arguments.Add(Expression(false));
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
        // Inside single quotes a doubled quote, which PowerShell reads as one quote, ends the
        // string here.
        if (Read(@"'[^']*'|""(`.|[^""`])*""") is string quoted)
        {
            string text = quoted.Substring(1, quoted.Length - 2);
            return quoted[0] == '"' ? Expand(text) : () => text;
        }
        // Only plain decimal digits read as a number, always an int; PowerShell also reads
        // decimals, hexadecimal, exponents and size suffixes such as 1kb.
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
                entries.Add((Name(), Read(@"\s*=") != null ? Pipe() : throw Fail("'=' expected")));
            return () => entries.ToDictionary(entry => entry.Key, entry => Value(entry.Value), NoCase);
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

    /// <summary>
    /// PowerShell takes a numeric 0 as false; here any number that is not null is true.
    /// </summary>
    static bool Truth(object v) => IsList(v) ? Items(v).Skip(1).Any() || Items(v).Any(Truth) : v is bool b ? b : v is string text ? text.Length > 0 : v != null;

    // -eq converts its right side to the type of its left side.
    static bool Equal(object a, object b) => a == null || b == null ? a == b : TryConvert(b, a.GetType(), out var c) && (a is string text ? text.Equals((string)c, IgnoreCase) : a.Equals(c));

    static bool Like(object v, object pattern) => Regex.IsMatch(Str(v), "^" + Regex.Escape(Str(pattern)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// With an array on the left, -eq, -ne and -like give one bool here; PowerShell returns the
    /// elements that match instead.
    /// </summary>
    static object Binary(string op, object a, object b)
    {
        var r = Items(b).Select(Str).Concat(new[] { "" }).ToArray();
        Func<object, object> replace = x => Regex.Replace(Str(x), r[0], r[1], RegexOptions.IgnoreCase);
        return op switch
        {
            "+" => Add(a, b),
            "eq" => Equal(a, b),
            "ne" => !Equal(a, b),
            "like" => Like(a, b),
            "split" => Items(a).SelectMany(x => Regex.Split(Str(x), Str(b), RegexOptions.IgnoreCase)).ToArray(),
            _ => IsList(a) ? Items(a).Select(replace).ToArray() : replace(a),
        };
    }

    // + joins strings, appends to arrays and adds numbers; it fails on other values, as PowerShell's.
    static object Add(object a, object b) => a == null ? b : a is string text ? text + Str(b) : IsList(a) ? Items(a).Concat(Items(b)).ToArray()
        : Convert.ChangeType(Convert.ToDouble(a) + Convert.ToDouble(b), a.GetType());

    /// <summary>
    /// [PSCustomObject] leaves a hashtable as it is here, where PowerShell builds a custom object
    /// with a property for each key.
    /// </summary>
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
        // A script block bound to a delegate runs with $_ null and ignores the sender and event
        // arguments; PowerShell gives the block $this and $_ from them.
        EventHandler handler = (sender, e) => ((Func<object, List<object>>)v)(null);
        try
        {
            result = type.IsArray ? new ArrayList(Items(v).Select(item => ConvertTo(item, type.GetElementType())).ToList()).ToArray(type.GetElementType())
                : v is Func<object, List<object>> ? Delegate.CreateDelegate(type, handler.Target, handler.Method)
                : type == typeof(string) ? Str(v)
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

    // Of the overloads that fit, the one that takes most arguments as they are.
    static object Bind(IEnumerable<MethodBase> overloads, object target, object[] arguments)
    {
        var best = overloads.Select(overload =>
        {
            var parameters = overload.GetParameters();
            var converted = parameters.Select(x => x.DefaultValue).ToArray();
            bool fit = parameters.Length >= arguments.Length && parameters.Skip(arguments.Length).All(x => x.IsOptional)
                && arguments.Select((a, i) => TryConvert(a, parameters[i].ParameterType, out converted[i])).All(x => x);
            return (overload, converted, score: fit ? arguments.Where((a, i) => parameters[i].ParameterType.IsInstanceOfType(a)).Count() : -1);
        }).Where(x => x.score >= 0).OrderByDescending(x => x.score).FirstOrDefault();
        var method = best.overload ?? throw new MissingMethodException($"No overload takes these {arguments.Length} arguments.");
        return method is ConstructorInfo constructor ? constructor.Invoke(best.converted) : method.Invoke(target, best.converted);
    }

    static BindingFlags Flags(bool isStatic) => BindingFlags.Public | BindingFlags.IgnoreCase | (isStatic ? BindingFlags.Static : BindingFlags.Instance);

    static MemberInfo FindMember(Type type, string name, bool isStatic) => type.GetMember(name, MemberTypes.Property | MemberTypes.Field, Flags(isStatic)).FirstOrDefault();

    // Member access on a collection yields each element's member.
    static object Member(object target, string name, bool isStatic)
    {
        if (target is IDictionary hash)
            return hash.Contains(name) ? hash[name] : null;
        var member = target == null ? null : FindMember(isStatic ? (Type)target : target.GetType(), name, isStatic);
        object owner = isStatic ? null : target;
        return member is PropertyInfo property ? property.GetValue(owner) : member is FieldInfo field ? field.GetValue(owner)
            : IsList(target) ? Collapse(Items(target).Select(item => Member(item, name, false)).ToList()) : null;
    }

    static void SetMember(object target, string name, object value)
    {
        if (target is IDictionary hash)
            hash[name] = value;
        else if (FindMember(target.GetType(), name, false) is PropertyInfo property)
            property.SetValue(target, ConvertTo(value, property.PropertyType));
        else
            throw new MissingMemberException($"No property '{name}'.");
    }

    static object Call(object target, string name, object[] arguments, bool isStatic)
    {
        var type = isStatic ? (Type)target : target.GetType();
        return Bind(type.GetMethods(Flags(isStatic)).Where(m => m.Name.Equals(name, IgnoreCase)), target, arguments);
    }

    // HKCU: paths are the current user's registry, which Mono keeps under ~/.mono.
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

    // Active Directory, which cannot be had here, is the file AD_DIRECTORY names: one DN a line.
    static IEnumerable<object> DirectoryEntries(string kind, string searchBase) =>
        from dn in File.ReadAllLines(Environment.GetEnvironmentVariable("AD_DIRECTORY"))
        where dn.StartsWith(kind, IgnoreCase) && dn.EndsWith(searchBase, IgnoreCase)
        select new Dictionary<string, object>(NoCase) { ["Name"] = dn.Split(',')[0].Substring(3), ["DistinguishedName"] = dn };

    IEnumerable<object> RunCommand(string name, Dictionary<string, object> named, List<object> positional, List<object> input)
    {
        object Parameter(string key, int position) => named.TryGetValue(key, out var v) ? v : position < positional.Count ? positional[position] : null;
        // File paths take '\' as '/'.
        string path = Str(Parameter("Path", 0)), file = path.Replace('\\', '/'), parent = file.Substring(0, Math.Max(0, file.LastIndexOf('/')));
        bool registry = path.StartsWith("HKCU:", IgnoreCase);
        Func<object, string> sortKey = item => Str(Member(item, Str(Parameter("Property", 0)), false));
        var sorted = input.OrderBy(sortKey, StringComparer.CurrentCultureIgnoreCase);
        var rows = input.Select(line => Str(line).Split(Str(Parameter("Delimiter", 1))[0]));
        // Out-File always appends here, where PowerShell overwrites unless -Append is given;
        // New-Item always makes a registry key; ConvertFrom-Csv splits on one character with no
        // quoting.
        return name switch
        {
            "add-type" => Nothing(() => Assembly.LoadWithPartialName(Str(Parameter("AssemblyName", 0)))),
            "new-object" => new[] { Track(Bind(FindType(Str(Parameter("TypeName", 0))).GetConstructors(), null, Items(Parameter("ArgumentList", 1)).ToArray())) },
            "test-path" => new object[] { registry ? Registry.CurrentUser.OpenSubKey(path.Substring(6)) != null : File.Exists(file) || Directory.Exists(file) },
            "mkdir" => new[] { Directory.CreateDirectory(file) },
            "get-content" => File.ReadAllLines(file),
            "out-file" => Nothing(() => File.AppendAllLines(file, input.Select(Str))),
            "remove-item" when registry => Nothing(() => Key(parent).GetSubKeyNames().Where(x => Like(x, Path.GetFileName(file))).ToList().ForEach(Key(parent).DeleteSubKeyTree)),
            "remove-item" => Nothing(() => File.Delete(file)),
            "get-childitem" => new DirectoryInfo(file).GetFileSystemInfos(),
            "copy-item" => Nothing(() => input.OfType<FileInfo>().ToList().ForEach(source => source.CopyTo(Path.Combine(Str(Parameter("Destination", 1)).Replace('\\', '/'), source.Name), true))),
            "new-item" => Nothing(() => Key(path + "\\" + Str(Parameter("Name", 1))).Close()),
            "new-itemproperty" or "set-itemproperty" => Nothing(() => Key(path).SetValue(Str(Parameter("Name", 1)), Str(Parameter("Value", 2)))),
            "where-object" or "where" => input.Where(item => Truth(Collapse(((Func<object, List<object>>)Parameter("FilterScript", 0))(item)))),
            "sort-object" or "sort" => named.ContainsKey("Unique") ? sorted.GroupBy(sortKey, NoCase).Select(g => g.First()) : sorted,
            "convertfrom-csv" => rows.Skip(1).Select(cells => rows.First().Select((header, i) => (header, i)).ToDictionary(x => x.header, x => (object)cells.ElementAtOrDefault(x.i), NoCase)),
            "write-host" => Nothing(() => Console.WriteLine(Str(positional))),
            "get-adorganizationalunit" => DirectoryEntries("OU=", ""),
            "get-adcomputer" => DirectoryEntries("CN=", "," + Str(Parameter("SearchBase", 0))),
            _ => functions.TryGetValue(name, out var function) ? Run(function, null) : External(name, positional),
        };
    }

    // Any other name is a program on PATH; Mono splits its argument string as a shell does.
    static IEnumerable<object> External(string name, List<object> arguments)
    {
        string program = Environment.GetEnvironmentVariable("PATH").Split(':').SelectMany(d => new[] { Path.Combine(d, name), Path.Combine(d, name + ".exe") }).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"'{name}' is not a command or program.");
        using var process = Process.Start(new ProcessStartInfo(program, string.Join(" ", arguments.Select(a => "\"" + Str(a).Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
        for (string line; (line = process.StandardOutput.ReadLine()) != null;)
            yield return line;
    }
}
