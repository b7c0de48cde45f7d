using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TrueDesktopMod;

/// <summary>
/// Reflection helpers. Game types are reached through Il2Cpp interop, so objects are inspected by
/// member name at runtime instead of being referenced statically.
/// </summary>
internal static class ReflectionHelper
{
    /// <summary>
    /// DeclaredOnly together with the manual BaseType walk reaches private members of base classes.
    /// </summary>
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>Property or field value, or null.</summary>
    public static object? Get(object? o, string name)
    {
        if (o is null) return null;
        for (var t = o.GetType(); t is not null; t = t.BaseType)
        {
            var p = t.GetProperty(name, All);
            // On each type a readable, non-indexed property beats a same-named field, and a
            // throwing getter returns null without trying base types.
            if (p is not null && p.CanRead && p.GetIndexParameters().Length == 0) { try { return p.GetValue(o); } catch { return null; } }
            var f = t.GetField(name, All);
            if (f is not null) { try { return f.GetValue(o); } catch { return null; } }
        }
        return null;
    }

    /// <summary>
    /// Calls the first method named <paramref name="name"/> whose parameter count matches <paramref name="args"/>
    /// and that does not throw. Returns false if no such call succeeded.
    /// </summary>
    public static bool TryCall(object? o, string name, out object? result, params object?[] args)
    {
        result = null;
        if (o is null) return false;
        for (var t = o.GetType(); t is not null; t = t.BaseType)
        {
            foreach (var mi in t.GetMethods(All))
            {
                if (mi.Name != name || mi.GetParameters().Length != args.Length) continue;
                // Any exception, from an argument mismatch or from the method itself, moves on to
                // the next overload with the same count, so an earlier one may already have run.
                try { result = mi.Invoke(mi.IsStatic ? null : o, args); return true; } catch { }
            }
        }
        return false;
    }

    /// <summary>Full member list of an object, for logging what it actually has.</summary>
    public static List<string> MemberNames(object o)
    {
        var results = new List<string>();
        for (var t = o.GetType(); t is not null; t = t.BaseType)
        {
            // Stop at the Il2Cpp/System/Unity root types.
            var ns = t.Namespace ?? "";
            // An object whose own type is in one of these namespaces lists nothing.
            if (ns.StartsWith("Il2CppSystem") || ns == "System" || ns == "UnityEngine") break;
            foreach (var p in t.GetProperties(All)) results.Add("P:" + p.Name);
            foreach (var f in t.GetFields(All)) results.Add("F:" + f.Name);
            foreach (var m in t.GetMethods(All)) if (!m.IsSpecialName && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_")) results.Add("M:" + m.Name + "(" + m.GetParameters().Length + ")");
        }
        // Overloads with equal parameter counts and members redeclared at several levels would
        // otherwise repeat.
        return results.Distinct().ToList();
    }
}
