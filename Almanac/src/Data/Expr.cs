using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using Expressive;

namespace Almanac.Data;

// Reads and evaluates the game's formulas: their plain values, the parameters they read, and their results through the
// Expressive calculator, with each parameter read answered by a lookup the caller supplies. None of these throws.
static class Expr
{
    /// <summary>
    /// A null answer counts as 0.
    /// </summary>
    internal delegate float? Lookup(string function, string name);

    static Expressive.Context context;

    // The lookup in use while a formula is evaluated; set by TryEval and restored after.
    static Lookup current;

    /// <summary>
    /// Only reads whose name is a literal in double quotes are matched. The \b keeps out a longer
    /// name that ends in one of these, such as xPPar. WGOPar("x") gives ("WGOPar", "x").
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ReadPattern = new System.Text.RegularExpressions.Regex(
        "\\b(PPar|WorkerPar|WGOPar|WorldPar)\\(\\s*\"([^\"]*)\"\\s*\\)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// These must name the same functions as ReadPattern, and each one is registered in the
    /// calculator's context.
    /// </summary>
    static readonly string[] ReadFunctions = { "PPar", "WorkerPar", "WGOPar", "WorldPar" };

    /// <summary>
    /// A field the game lacks leaves its entry null, and TryPure then falls back to other means.
    /// </summary>
    static readonly FieldInfo PureType = AccessTools.Field(typeof(LazyExpressionBase), "pureValueType");
    static readonly FieldInfo PureFloat = AccessTools.Field(typeof(LazyExpressionBase), "pureValueFloat");
    static readonly FieldInfo PureBool = AccessTools.Field(typeof(LazyExpressionBase), "pureValueBool");

    static readonly Dictionary<string, Expressive.Expression> compiled = new Dictionary<string, Expressive.Expression>(StringComparer.Ordinal);

    internal static string Raw(LazyExpressionBase e) => e?.GetRawExpressionString() ?? "";

    // The parameter reads in a formula's text, as (function, name) pairs. A read that appears more than once comes
    // back each time.
    internal static IEnumerable<(string function, string name)> ReadsOf(LazyExpressionBase e)
    {
        string raw = Raw(e);
        if (raw.Length == 0)
        {
            yield break;
        }
        foreach (Match match in ReadPattern.Matches(raw))
        {
            yield return (match.Groups[1].Value, match.Groups[2].Value);
        }
    }

    // The plain value of a formula that has one: from its stored pure value, or else from its text as a number.
    internal static bool TryPure(LazyExpressionBase e, out float value)
    {
        value = 0f;
        if (e == null || !e.HasPureValue)
        {
            return false;
        }
        try
        {
            // Without the type field the value is taken as a number.
            int kind = PureType != null ? Convert.ToInt32(PureType.GetValue(e)) : 1;  // 1 number, 2 boolean
            if (kind == 1 && PureFloat != null)
            {
                value = (float)PureFloat.GetValue(e);
                return true;
            }
            if (kind == 2 && PureBool != null)
            {
                value = (bool)PureBool.GetValue(e) ? 1f : 0f;
                return true;
            }
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.expr.pure", "Reading a plain value of a game formula failed: " + ex.Message);
        }
        // Any other kind, a missing field or a failed read ends here. The text is parsed with the
        // invariant culture, so "1.5" reads as 1.5 in any locale.
        return float.TryParse(Raw(e), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // A formula's value: its plain value if it has one, otherwise the calculator's result, with each parameter read
    // answered by the lookup. A formula that assigns is not evaluated.
    internal static bool TryEval(LazyExpressionBase e, Lookup lookup, out float value)
    {
        value = 0f;
        if (e == null)
        {
            return false;
        }
        // A formula with a plain value never reaches the calculator.
        if (TryPure(e, out value))
        {
            return true;
        }
        string raw = Raw(e);
        if (raw.Length == 0 || HasAssignment(raw))
        {
            return false;
        }
        Expressive.Expression compiledExpression = Compile(raw);
        if (compiledExpression == null)
        {
            return false;
        }
        // The outer lookup is put back afterwards, so an evaluation started from inside a lookup
        // does not leave its own lookup in place.
        Lookup before = current;
        current = lookup;
        try
        {
            value = ToFloat(compiledExpression.Evaluate());
            // On false the value keeps the NaN or infinite result rather than 0.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        catch
        {
            value = 0f;
            return false;
        }
        finally
        {
            current = before;
        }
    }

    internal static bool TryEvalInt(LazyExpressionBase e, Lookup lookup, out int value)
    {
        bool ok = TryEval(e, lookup, out float number);
        // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
        value = ok ? (int)number : 0;
        return ok;
    }

    // Whether the text holds a lone '=' (not part of ==, <=, >= or !=), that is an assignment, which must not run here.
    static bool HasAssignment(string raw)
    {
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] != '=')
            {
                continue;
            }
            char before = i > 0 ? raw[i - 1] : ' ';
            char after = i + 1 < raw.Length ? raw[i + 1] : ' ';
            // "a = 1" counts as an assignment, while "a == 1", "a <= 1" and "a != 1" do not.
            if (after != '=' && before != '=' && before != '<' && before != '>' && before != '!')
            {
                return true;
            }
        }
        return false;
    }

    static Expressive.Expression Compile(string raw)
    {
        if (compiled.TryGetValue(raw, out Expressive.Expression e))
        {
            return e;
        }
        Expressive.Expression made = null;
        try
        {
            made = new Expressive.Expression(raw, Context());
            _ = made.ReferencedVariables;  // forces the parse, so a formula that does not parse is caught here
        }
        catch
        {
            made = null;
        }
        // A text that failed to parse is stored as null, so it is not parsed again.
        compiled[raw] = made;
        return made;
    }

    // The calculator's context: the four parameter reads, answered by the current lookup (0 when there is none), and
    // If2, True and False.
    static Expressive.Context Context()
    {
        if (context != null)
        {
            return context;
        }
        // The context is built once and shared by every compiled formula. The lookup is read
        // through current at evaluation rather than captured, so one compiled formula serves any
        // lookup. Function names match ignoring case.
        Expressive.Context made = new Expressive.Context(ExpressiveOptions.IgnoreCase);
        foreach (string function in ReadFunctions)
        {
            string name = function;
            made.RegisterFunction(name, (pars, values) =>
            {
                // A read with no argument asks for an empty name.
                string readName = pars.Length > 0 ? Convert.ToString(pars[0].Evaluate(values), CultureInfo.InvariantCulture) ?? "" : "";
                return (object)(current?.Invoke(name, readName) ?? 0f);
            }, true);
        }
        // If2 evaluates its second argument only when the first is nonzero. Otherwise, or with
        // fewer than two arguments, it gives false.
        made.RegisterFunction("If2", (pars, values) => pars.Length >= 2 && ToFloat(pars[0].Evaluate(values)) != 0f ? pars[1].Evaluate(values) : (object)false, true);
        made.RegisterFunction("True", (pars, values) => (object)true, true);
        made.RegisterFunction("False", (pars, values) => (object)false, true);
        context = made;
        return made;
    }

    /// <summary>
    /// A value that cannot be turned into a number gives NaN, which TryEval reports as a failure.
    /// </summary>
    static float ToFloat(object o) => o switch
    {
        null => 0f,
        bool b => b ? 1f : 0f,
        IConvertible c => TryConvertToFloat(c),
        _ => float.NaN,
    };

    static float TryConvertToFloat(IConvertible c)
    {
        try
        {
            return Convert.ToSingle(c, CultureInfo.InvariantCulture);
        }
        catch
        {
            return float.NaN;
        }
    }

    // A lookup that answers 0 for every read.
    internal static readonly Lookup Zero = (function, name) => 0f;
}
