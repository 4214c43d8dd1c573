// Stand-in for the JinianNet.JNTemplate library (not served here): renders ${Name}, ${item.Prop} and $foreach(item in List) ... $end.
using System.Collections;
using System.Reflection;
using System.Text;

namespace JinianNet.JNTemplate;

public class Template : ITemplate
{
    private readonly string _text;
    private readonly Dictionary<string, object> _vars = new(StringComparer.OrdinalIgnoreCase);

    public Template(string text) => _text = text ?? "";

    public void Set(string key, object value) => _vars[key] = value;

    public string Render() => Render(_text, _vars, new StringBuilder()).ToString();

    /// <summary>
    /// Only ${...} and $foreach(... in ...) ... $end are parsed in this stub; other JNTemplate tags
    /// such as $if or $set stay as literal text, whereas the library evaluates them.
    /// </summary>
    private static StringBuilder Render(string text, Dictionary<string, object> vars, StringBuilder sb)
    {
        for (int pos = 0; ;)
        {
            int v = text.IndexOf("${", pos, StringComparison.Ordinal), l = text.IndexOf("$foreach(", pos, StringComparison.Ordinal);
            int at = l < 0 || (v >= 0 && v < l) ? v : l;
            int close = at < 0 ? -1 : text.IndexOf(at == v ? '}' : ')', at);
            if (close < 0)
                return sb.Append(text, pos, text.Length - pos);
            sb.Append(text, pos, at - pos);
            pos = close + 1;
            if (at == v)
            {
                sb.Append(Resolve(text[(v + 2)..close], vars));
                continue;
            }
            // $foreach(item in List) body $end: find the matching $end, loops may nest.
            int end = close;
            for (int depth = 1; depth > 0;)
            {
                int e = text.IndexOf("$end", end + 1, StringComparison.Ordinal), n = text.IndexOf("$foreach(", end + 1, StringComparison.Ordinal);
                if (e < 0)
                    throw new FormatException("$foreach without $end");
                depth += n >= 0 && n < e ? 1 : -1;
                end = n >= 0 && n < e ? n : e;
            }
            var head = text[(l + 9)..close].Split(" in ", 2, StringSplitOptions.TrimEntries);
            if (head.Length == 2 && Resolve(head[1], vars) is IEnumerable items)
                foreach (var item in items)
                    Render(text[pos..end], new(vars, StringComparer.OrdinalIgnoreCase) { [head[0]] = item }, sb);
            pos = end + 4;
        }
    }

    // Name or name.Prop.Prop (public properties via reflection); anything missing gives null.
    private static object Resolve(string expr, Dictionary<string, object> vars)
    {
        var parts = expr.Trim().Split('.');
        vars.TryGetValue(parts[0], out var value);
        for (int i = 1; i < parts.Length && value != null; i++)
            value = value.GetType().GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(value);
        return value;
    }
}
