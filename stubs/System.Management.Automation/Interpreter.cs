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
/// A script block value: a filter for Where-Object, or an event handler where a delegate is wanted.
/// </summary>
internal class ScriptBlock
{
    internal Interpreter Owner;
    internal Code Body;

    public void Handle(object sender, EventArgs e) => Owner.Run(Body, null);
}

/// <summary>
/// Parses and runs one script with PowerShell's dynamic scopes: a called function or script block
/// gets a new scope on top of its caller's, so an event handler sees the locals of the code that
/// showed its dialog.
/// </summary>
internal class Interpreter
{
    const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    static readonly Regex Operator = new(@"\G-(eq|ne|like|split|replace)\b", RegexOptions.IgnoreCase);
    static readonly string[] Switches = { "force", "append", "recurse", "unique" };
    readonly List<Dictionary<string, object>> scopes = new();
    readonly Dictionary<string, Code> functions = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Component> created = new();
    string s;
    int p;
    // Where the expression just parsed can be assigned to, the code that assigns it.
    Action<object> setter;

    internal void Execute(string script)
    {
        s = script;
        var main = Statements('\0');
        scopes.Add(new(StringComparer.OrdinalIgnoreCase) { ["true"] = true, ["false"] = false });
        main(new List<object>());
        // Mono finalizes undisposed forms on its own thread at exit, and crashes there once a
        // dialog owned by the main window was shown.
        created.Reverse();
        created.ForEach(c => c.Dispose());
    }

    internal List<object> Run(Code body, object current)
    {
        scopes.Add(new(StringComparer.OrdinalIgnoreCase) { ["_"] = current });
        try
        {
            return Output(body);
        }
        finally
        {
            scopes.RemoveAt(scopes.Count - 1);
        }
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
    char C => At(0);

    char At(int offset) => p + offset < s.Length ? s[p + offset] : '\0';

    Exception Fail(string what) => new FormatException($"Parse error at line {s.Take(p).Count(c => c == '\n') + 1}: {what}");

    void Expect(char c) => p += C == c ? 1 : throw Fail($"'{c}' expected");

    void Skip(bool lines = false)
    {
        while (C == '#' || C == ' ' || C == '\t' || C == '\r' || lines && C == '\n')
            p = C != '#' ? p + 1 : s.IndexOf('\n', p) < 0 ? s.Length : s.IndexOf('\n', p);
    }

    static bool IsName(char c) => char.IsLetterOrDigit(c) || c == '_';

    static bool End(char c) => "\0\n;|)}".IndexOf(c) >= 0;

    bool Keyword(string word)
    {
        bool found = string.Compare(s, p, word, 0, word.Length, IgnoreCase) == 0 && !IsName(At(word.Length));
        p += found ? word.Length : 0;
        return found;
    }

    string Name(bool scoped = false)
    {
        int start = p;
        while (IsName(C) || scoped && C == ':' && p > start && IsName(At(1)))
            p++;
        return p > start ? s.Substring(start, p - start) : throw Fail("name expected");
    }

    string Bare()
    {
        int start = p;
        while (!End(C) && !char.IsWhiteSpace(C) && C != '(')
            p++;
        return s.Substring(start, p - start);
    }

    Code Statements(char end)
    {
        var list = new List<Code>();
        for (Skip(true); C != end; Skip(true))
        {
            if (C == ';' || C == '\0')
            {
                p += C == ';' ? 1 : throw Fail($"'{end}' expected");
                continue;
            }
            var statement = Statement();
            list.Add(o => Guard(statement, o));
            Skip();
            if (C != '\n' && C != ';' && C != end)
                throw Fail($"unexpected '{C}'");
        }
        p++;
        return o => list.ForEach(statement => statement(o));
    }

    // An error ends only its own statement, and is shown unless $ErrorActionPreference silences it.
    void Guard(Code statement, List<object> output)
    {
        try
        {
            statement(output);
        }
        catch (Exception e)
        {
            if (!"SilentlyContinue".Equals(Get("ErrorActionPreference") as string, IgnoreCase))
                Console.Error.WriteLine((e.InnerException ?? e).Message);
        }
    }

    Code Block()
    {
        Skip(true);
        Expect('{');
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
                Condition(false);
            var body = Block();
            return o => functions[name] = body;
        }
        if (Keyword("if"))
        {
            var condition = Condition(false);
            var then = Block();
            int save = p;
            Skip(true);
            var otherwise = Keyword("else") ? Block() : null;
            p = otherwise == null ? save : p;
            return o => (Truth(Value(condition)) ? then : otherwise)?.Invoke(o);
        }
        if (Keyword("foreach"))
        {
            Skip();
            Expect('(');
            Skip();
            Expect('$');
            string name = Name();
            Skip();
            var items = Keyword("in") ? Condition(true) : throw Fail("'in' expected");
            var body = Block();
            return o =>
            {
                foreach (var item in Items(Value(items)))
                {
                    Set(name, item);
                    body(o);
                }
            };
        }
        return Assignment(false);
    }

    // The parenthesized pipeline of if and foreach, its '(' already read where opened.
    Code Condition(bool opened)
    {
        Skip(true);
        if (!opened)
            Expect('(');
        Skip(true);
        var pipe = C == ')' ? o => { } : Pipe();
        Skip(true);
        Expect(')');
        return pipe;
    }

    Code Assignment(bool emit)
    {
        int start = p;
        if (C == '$')
        {
            var target = Postfix();
            var set = setter;
            Skip();
            bool add = C == '+' && At(1) == '=';
            if (set != null && (add || C == '='))
            {
                p += add ? 2 : 1;
                Skip(true);
                var value = Assignment(true);
                return o =>
                {
                    var v = add ? Add(target(), Value(value)) : Value(value);
                    set(v);
                    if (emit)
                        o.Add(v);
                };
            }
            p = start;
        }
        return Pipe();
    }

    Code Pipe()
    {
        var stages = new List<Func<List<object>, List<object>>>();
        Func<object> lone = null;
        while (true)
        {
            Skip();
            if (C == '&' || char.IsLetter(C))
                stages.Add(Command());
            else
            {
                var e = lone = Expression();
                stages.Add(input => Items(e()).ToList());
            }
            Skip();
            if (C != '|')
                break;
            p++;
            Skip(true);
        }
        // A lone expression outputs its value as it is, so that an assignment keeps an array.
        if (stages.Count == 1 && lone != null)
            return o => o.Add(lone());
        return o =>
        {
            List<object> flow = null;
            stages.ForEach(stage => flow = stage(flow));
            o.AddRange(flow);
        };
    }

    Func<List<object>, List<object>> Command()
    {
        p += C == '&' ? 1 : 0;
        Skip();
        string name = Bare();
        var parts = new List<KeyValuePair<string, Func<object>>>();
        for (Skip(); !End(C); Skip())
        {
            string parameter = null;
            if (C == '-' && char.IsLetter(At(1)))
            {
                p++;
                parameter = Name();
                Skip();
            }
            bool isSwitch = parameter != null && Switches.Contains(parameter.ToLowerInvariant());
            parts.Add(new(parameter, isSwitch ? () => true : Argument()));
        }
        return input =>
        {
            var named = Hash();
            var positional = new List<object>();
            foreach (var part in parts)
                if (part.Key == null)
                    positional.Add(part.Value());
                else
                    named[part.Key] = part.Value();
            return RunCommand(name, named, positional, input ?? new List<object>()).ToList();
        };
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

    Func<object> Expand(string text)
    {
        var parts = new List<Func<object>>();
        var literal = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && IsName(text[i + 1]))
            {
                int j = i + 1;
                while (j < text.Length && (IsName(text[j]) || text[j] == ':' && j + 1 < text.Length && IsName(text[j + 1])))
                    j++;
                string before = literal.ToString(), name = text.Substring(i + 1, j - i - 1);
                parts.Add(() => before + Str(Get(name)));
                literal.Clear();
                i = j - 1;
            }
            else if (c == '`' && ++i < text.Length)
                literal.Append(text[i] == 'n' ? '\n' : text[i] == 't' ? '\t' : text[i]);
            else
                literal.Append(c);
        }
        string rest = literal.ToString();
        return () => string.Concat(parts.Select(part => part())) + rest;
    }

    // Comparisons bind loosest; method arguments leave out the comma lists, as commas split them.
    Func<object> Expression(bool comma = true)
    {
        var left = Sum(comma);
        for (Match match; (match = Operator.Match(s, p)).Success;)
        {
            p += match.Length;
            Skip(true);
            var (l, right, op) = (left, Sum(comma), match.Groups[1].Value.ToLowerInvariant());
            left = () => Binary(op, l(), right());
        }
        return left;
    }

    Func<object> Sum(bool comma)
    {
        var left = List(comma);
        while (C == '+' && At(1) != '=')
        {
            p++;
            Skip(true);
            var (l, right) = (left, List(comma));
            left = () => Add(l(), right());
        }
        return left;
    }

    Func<object> List(bool comma)
    {
        var items = new List<Func<object>> { Unary() };
        for (Skip(); comma && C == ','; Skip())
        {
            p++;
            Skip(true);
            items.Add(Unary());
        }
        return items.Count == 1 ? items[0] : () => items.Select(item => item()).ToArray();
    }

    Func<object> Unary()
    {
        Skip();
        int start = p;
        if (C == '!')
        {
            p++;
            var operand = Unary();
            return () => !Truth(operand());
        }
        if (C == '[' && TypeName() is var type && C != ':')
        {
            var operand = Unary();
            return () => Cast(type, operand());
        }
        p = start;
        return Postfix();
    }

    string TypeName()
    {
        int depth = 1, start = ++p;
        for (; depth > 0; p++)
            depth += C == '[' ? 1 : C == ']' ? -1 : C == '\0' ? throw Fail("']' expected") : 0;
        return s.Substring(start, p - start - 1);
    }

    Func<object> Postfix()
    {
        var e = Primary();
        while (C == '.' || C == '[' || C == ':' && At(1) == ':')
        {
            var target = e;
            bool isStatic = C == ':';
            if (C == '[')
            {
                p++;
                Skip(true);
                var index = Expression();
                Skip(true);
                Expect(']');
                e = () => Index(target(), index());
                setter = null;
                continue;
            }
            p += isStatic ? 2 : 1;
            string name = Name();
            setter = v => SetMember(target(), name, v);
            e = () => Member(target(), name, isStatic);
            if (C != '(')
                continue;
            var arguments = new List<Func<object>>();
            for (p++, Skip(true); C != ')'; Skip(true))
            {
                arguments.Add(Expression(false));
                Skip(true);
                if (C != ')')
                    Expect(',');
            }
            p++;
            setter = null;
            e = () => Call(target(), name, arguments.Select(a => a()).ToArray(), isStatic);
        }
        return e;
    }

    Func<object> Primary()
    {
        char c = C;
        int start = ++p;
        setter = null;
        if (c == '$')
        {
            string name = Name(true);
            setter = v => Set(name, v);
            return () => Get(name);
        }
        if (c == '\'' || c == '"')
        {
            while (C != c)
                p += C == '\0' ? throw Fail($"{c} expected") : C == '`' && c == '"' ? 2 : 1;
            string text = s.Substring(start, p++ - start);
            return c == '"' ? Expand(text) : () => text;
        }
        if (char.IsDigit(c))
        {
            while (char.IsDigit(C))
                p++;
            object number = int.Parse(s.Substring(start - 1, p - start + 1));
            return () => number;
        }
        if (c == '(' || c == '@' && C == '(')
        {
            p += c == '@' ? 1 : 0;
            var body = Statements(')');
            return c == '@' ? () => Output(body).SelectMany(Items).ToArray() : () => Value(body);
        }
        if (c == '@' && C == '{')
        {
            var entries = new List<(string Key, Code Value)>();
            for (p++, Skip(true); C != '}'; Skip(true))
            {
                string key = Name();
                Skip();
                Expect('=');
                Skip(true);
                entries.Add((key, Pipe()));
            }
            p++;
            return () =>
            {
                var hash = Hash();
                entries.ForEach(entry => hash[entry.Key] = Value(entry.Value));
                return hash;
            };
        }
        if (c == '{')
        {
            var block = new ScriptBlock { Owner = this, Body = Statements('}') };
            return () => block;
        }
        if (c == '[')
        {
            p--;
            string type = TypeName();
            return () => FindType(type);
        }
        p--;
        throw Fail($"unexpected '{c}'");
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

    static bool Truth(object v)
    {
        var items = Items(v).Take(2).ToList();
        if (IsList(v))
            return items.Count > 1 || items.Count == 1 && Truth(items[0]);
        return v is bool b ? b : v is string text ? text.Length > 0 : v != null;
    }

    // -eq converts its right side to the type of its left side.
    static bool Equal(object a, object b)
    {
        if (a == null || b == null)
            return a == b;
        return TryConvert(b, a.GetType(), out var c) && (a is string text ? text.Equals((string)c, IgnoreCase) : a.Equals(c));
    }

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
    static object Add(object a, object b)
    {
        if (a == null || a is string)
            return a == null ? b : a + Str(b);
        if (IsList(a))
            return Items(a).Concat(Items(b)).ToArray();
        return Convert.ChangeType(Convert.ToDouble(a) + Convert.ToDouble(b), a.GetType());
    }

    // Index 0 of a single object is that object.
    static object Index(object v, object index) => IsList(v) || Convert.ToInt32(index) == 0 ? Items(v).ElementAtOrDefault(Convert.ToInt32(index)) : null;

    static object Cast(string type, object v)
    {
        if (type.Equals("void", IgnoreCase))
            return null;
        return type.Equals("PSCustomObject", IgnoreCase) ? v : ConvertTo(v, FindType(type));
    }

    static Type FindType(string name)
    {
        if (name.EndsWith("[]"))
            return FindType(name.Substring(0, name.Length - 2)).MakeArrayType();
        for (int attempt = 0; ; attempt++)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => new[] { a.GetType(name, false, true), a.GetType("System." + name, false, true) }).FirstOrDefault(t => t != null);
            if (type != null || attempt > 0)
                return type ?? throw new TypeLoadException($"Unable to find type [{name}].");
            // The type's assembly is not loaded yet: its namespace names it, as System.Drawing's does.
            for (var prefix = name; prefix.Contains('.'); prefix = prefix.Substring(0, prefix.LastIndexOf('.')))
                Assembly.LoadWithPartialName(prefix);
        }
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
            else if (v is ScriptBlock)
                result = Delegate.CreateDelegate(type, v, nameof(ScriptBlock.Handle));
            else
                result = type == typeof(string) ? Str(v)
                    : type.IsEnum ? Enum.Parse(type, Str(v), true)
                    : type.IsPrimitive ? Convert.ChangeType(v, type)
                    : type.GetConstructor(new[] { v.GetType() }).Invoke(new[] { v });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Of the overloads that the arguments convert to, the one that takes most of them as they are.
    static object Bind(IEnumerable<MethodBase> overloads, object target, object[] arguments, string name)
    {
        var fits = overloads.Select(overload =>
        {
            var parameters = overload.GetParameters();
            var converted = parameters.Select(x => x.DefaultValue).ToArray();
            bool fit = parameters.Length >= arguments.Length && parameters.Skip(arguments.Length).All(x => x.IsOptional)
                && arguments.Select((a, i) => TryConvert(a, parameters[i].ParameterType, out converted[i])).All(x => x);
            int score = arguments.Where((a, i) => fit && parameters[i].ParameterType.IsInstanceOfType(a)).Count();
            return (overload, converted, score: fit ? score : -1);
        });
        var best = fits.OrderByDescending(x => x.score).FirstOrDefault();
        if (best.score < 0 || best.overload == null)
            throw new MissingMethodException($"Cannot find an overload for \"{name}\" and the argument count: \"{arguments.Length}\".");
        return best.overload is ConstructorInfo constructor ? constructor.Invoke(best.converted) : best.overload.Invoke(target, best.converted);
    }

    static BindingFlags Flags(bool isStatic) => BindingFlags.Public | BindingFlags.IgnoreCase | (isStatic ? BindingFlags.Static : BindingFlags.Instance);

    static PropertyInfo Property(Type type, string name, bool isStatic) => type.GetProperties(Flags(isStatic)).FirstOrDefault(x => x.Name.Equals(name, IgnoreCase) && x.GetIndexParameters().Length == 0);

    // Member access on a collection yields each element's member.
    static object Member(object target, string name, bool isStatic)
    {
        var type = isStatic ? (Type)target : target?.GetType();
        if (target is IDictionary hash)
            return hash.Contains(name) ? hash[name] : null;
        if (type == null)
            return null;
        if (Property(type, name, isStatic) is PropertyInfo property)
            return property.GetValue(isStatic ? null : target);
        if (type.GetField(name, Flags(isStatic)) is FieldInfo field)
            return field.GetValue(isStatic ? null : target);
        return IsList(target) ? Collapse(Items(target).Select(item => Member(item, name, false)).Where(x => x != null).ToList()) : null;
    }

    static void SetMember(object target, string name, object value)
    {
        if (target is IDictionary hash)
            hash[name] = value;
        else if (Property(target.GetType(), name, false) is PropertyInfo property)
            property.SetValue(target, ConvertTo(value, property.PropertyType));
        else
            throw new MissingMemberException($"The property '{name}' cannot be found on this object.");
    }

    static object Call(object target, string name, object[] arguments, bool isStatic)
    {
        var type = isStatic ? (Type)target : target?.GetType() ?? throw new NullReferenceException("You cannot call a method on a null-valued expression.");
        return Bind(type.GetMethods(Flags(isStatic)).Where(m => m.Name.Equals(name, IgnoreCase)), target, arguments, name);
    }

    // The commands. File paths take '\' as '/'; HKCU: paths are the current user's registry.
    static string FilePath(object path) => Str(path).Replace('\\', '/');

    static RegistryKey Key(string path, bool write)
    {
        string name = path.Substring(5).Trim('\\');
        return write ? Registry.CurrentUser.CreateSubKey(name) : Registry.CurrentUser.OpenSubKey(name);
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
        string path = Str(Parameter("Path", 0));
        bool registry = path.StartsWith("HKCU:", IgnoreCase);
        switch (name.ToLowerInvariant())
        {
            case "add-type":
                Assembly.LoadWithPartialName(Str(Parameter("AssemblyName", 0)));
                break;
            case "new-object":
                var made = Bind(FindType(Str(Parameter("TypeName", 0))).GetConstructors(), null, Items(Parameter("ArgumentList", 1)).ToArray(), "new");
                if (made is Component component)
                    created.Add(component);
                return new[] { made };
            case "test-path":
                using (var key = registry ? Key(path, false) : null)
                    return new object[] { registry ? key != null : File.Exists(FilePath(path)) || Directory.Exists(FilePath(path)) };
            case "mkdir":
                return new[] { Directory.CreateDirectory(FilePath(path)) };
            case "get-content":
                return File.ReadAllLines(FilePath(path));
            case "out-file":
                path = FilePath(Parameter("FilePath", 0));
                if (!named.ContainsKey("Append"))
                    File.WriteAllText(path, "");
                File.AppendAllLines(path, input.Select(Str));
                break;
            case "remove-item" when registry:
                int cut = path.LastIndexOf('\\');
                using (var key = Key(path.Substring(0, cut), true))
                    foreach (var subKey in key.GetSubKeyNames().Where(x => Like(x, path.Substring(cut + 1))))
                        key.DeleteSubKeyTree(subKey);
                break;
            case "remove-item":
                File.Delete(FilePath(path));
                break;
            case "get-childitem":
                return new DirectoryInfo(FilePath(path)).GetFileSystemInfos();
            case "copy-item":
                foreach (var file in input.OfType<FileInfo>())
                    file.CopyTo(Path.Combine(FilePath(Parameter("Destination", 1)), file.Name), true);
                break;
            case "new-item":
                Key(path + "\\" + Str(Parameter("Name", 1)), true).Close();
                break;
            case "new-itemproperty":
            case "set-itemproperty":
                using (var key = Key(path, true))
                    key.SetValue(Str(Parameter("Name", 1)), Str(Parameter("Value", 2)));
                break;
            case "where-object":
            case "where":
                var filter = (ScriptBlock)Parameter("FilterScript", 0);
                return input.Where(item => Truth(Collapse(Run(filter.Body, item))));
            case "sort-object":
            case "sort":
                var property = Parameter("Property", 0);
                Func<object, string> sortKey = item => Str(property == null ? item : Member(item, Str(property), false));
                var sorted = input.OrderBy(sortKey, StringComparer.CurrentCultureIgnoreCase);
                return named.ContainsKey("Unique") ? sorted.GroupBy(sortKey, StringComparer.CurrentCultureIgnoreCase).Select(g => g.First()) : sorted;
            case "convertfrom-csv":
                var rows = input.Select(line => Str(line).Split(Str(Parameter("Delimiter", 1) ?? ",")[0])).ToList();
                return rows.Skip(1).Select(cells =>
                {
                    var row = Hash();
                    for (int i = 0; i < rows[0].Length; i++)
                        row[rows[0][i]] = cells.ElementAtOrDefault(i);
                    return row;
                });
            case "write-host":
                Console.WriteLine(string.Join(" ", positional.Select(Str)));
                break;
            case "get-adorganizationalunit":
                return DirectoryEntries("OU=", "");
            case "get-adcomputer":
                return DirectoryEntries("CN=", "," + Str(Parameter("SearchBase", 0)));
            default:
                if (functions.TryGetValue(name, out var function))
                    return Run(function, null);
                // Any other name is a program on PATH. Mono splits the argument string as a shell
                // does, so each argument is quoted to reach the program unchanged.
                string program = Environment.GetEnvironmentVariable("PATH").Split(':').SelectMany(d => new[] { Path.Combine(d, name), Path.Combine(d, name + ".exe") }).FirstOrDefault(File.Exists)
                    ?? throw new FileNotFoundException($"The term '{name}' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                string arguments = string.Join(" ", positional.Select(a => "\"" + Str(a).Replace("\"", "\\\"") + "\""));
                var lines = new List<object>();
                using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
                    for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                        lines.Add(line);
                return lines;
        }
        return new object[0];
    }
}
