// =============================================================================
// DisplayExpressionEvaluator — evaluates a display Source Name that is an
// EXPRESSION rather than a plain sim-var name.
//
// When the Source Name contains a "{" it is treated as an expression.
//
// Value blocks come in THREE prefixes. An expression mixes them freely:
//
//           {A:<sim var> [in <units>]}   a live MSFS SimConnect value (A:=Aircraft)
//           {L:<variable name>}          an L-Var, always a number
//           {DCS:<export key>}           a live value from DCS-BIOS, always a number
//
// {A:...} — the variable name may itself contain spaces, so the units clause is
// taken to be the text AFTER the LAST " in " in the block; without one the
// units are "number":
//
//           {A:PLANE ALTITUDE in feet}    {A:ENG N1:1 in percent}
//
// {L:...} — the name is everything up to the closing "}".
//
// {DCS:...} — the key is a DCS-BIOS export name; a further "DCS:" prefix inside
// the block is tolerated and ignored.
//
// ── Operators and functions ─────────────────────────────────────────────────
// Arithmetic   +  -  *  /  %  (division or remainder by zero gives 0)
// Ternary      cond ? a : b        and an if(cond,a,b) function
// Comparison   <  <=  >  >=  ==  !=  <>   (result 1 / 0, usable anywhere)
// Logical      and  or  not  &&  ||  !
// Functions    if(cond,a,b)  min(...)  max(...)  abs(x)  round(x[,n])
//              floor(x)  ceil(x)  clamp(value,min,max)
// =============================================================================

using System.Globalization;
using System.Text.RegularExpressions;

namespace HangarControl.Services.WingFlex;

public static class DisplayExpressionEvaluator
{
    // {A:sim var [in units]} — a live MSFS SimConnect value.
    // {L:var name}           — an L-Var, always a number.
    // {DCS:export key}       — a live DCS-BIOS value, always a number.
    static readonly Regex VarPattern = new(@"\{(DCS|A|L):([^}]+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Source-type literal for DCS-BIOS values.
    public const string DcsSourceType = "DCS";

    public static bool IsExpression(string sourceName)
        => !string.IsNullOrWhiteSpace(sourceName) && sourceName.Contains('{');

    // "PLANE ALTITUDE in feet" -> ("PLANE ALTITUDE", "feet"); default "number".
    // The LAST " in " is the units separator, because a SimVar name can contain
    // the word "in" in the middle of it.
    static (string name, string units) SplitSimVar(string body)
    {
        // i + 4 skips the four characters of " in ". A body with no " in " keeps the units
        // "number", so "ENG N1:1" gives ("ENG N1:1", "number").
        int i = body.LastIndexOf(" in ", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? (body[..i].Trim(), body[(i + 4)..].Trim()) : (body, "number");
    }

    // A DCS-BIOS export key is ALWAYS a number. The documented key is the bare
    // name ("Altimeter_Pressure"); an optional "DCS:" prefix is tolerated.
    static string CleanDcsKey(string body)
    {
        string s = body.Trim();
        if (s.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) s = s[4..].Trim();
        return s;
    }

    /// <summary>
    /// The live-value terms read by an expression, as (source type, name, units).
    /// DCS-BIOS entries keep Units = "number" because DCS exports are raw numbers
    /// with no units clause; L-Var entries likewise.
    /// </summary>
    public sealed class VarRef
    {
        public string SourceType { get; set; } = "SimVar";
        public string Name { get; set; } = "";
        public string Units { get; set; } = "number";
    }

    public static List<VarRef> ExtractVarRefs(string expression)
    {
        var refs = new List<VarRef>();
        foreach (Match m in VarPattern.Matches(expression))
        {
            // The prefix matches case-insensitively, so "a:" and "dcs:" are upper-cased here
            // before comparing.
            string type = m.Groups[1].Value.ToUpperInvariant();
            string body = m.Groups[2].Value.Trim();
            if (type == "A")
            {
                var (name, units) = SplitSimVar(body);
                refs.Add(new VarRef { SourceType = "SimVar", Name = name, Units = units });
            }
            else if (type == "L")
            {
                refs.Add(new VarRef { SourceType = "LVar", Name = body, Units = "number" });
            }
            else if (type == DcsSourceType)
            {
                string name = CleanDcsKey(body);
                if (name.Length > 0) refs.Add(new VarRef { SourceType = DcsSourceType, Name = name, Units = "number" });
            }
        }
        return refs;
    }

    /// <summary>
    /// Replace every {...} block with its numeric value, then evaluate the
    /// arithmetic. getSimValue(sourceType, varName, units) supplies one term at a
    /// time. Any failure during evaluation yields 0 instead of throwing.
    /// </summary>
    public static double Evaluate(string expression,
                                  Func<string, string, string?, double> getSimValue)
    {
        // Any exception, including one thrown by getSimValue, ends in 0.
        try
        {
            string substituted = VarPattern.Replace(expression, m =>
            {
                string type = m.Groups[1].Value.ToUpperInvariant();
                string body = m.Groups[2].Value.Trim();
                if (type == "A")
                {
                    var (name, units) = SplitSimVar(body);
                    // NumToText writes invariant-culture text with at most ten decimals and no
                    // exponent notation, so the tokenizer always sees "." as the decimal point.
                    // For example, 1e-12 is written as "0".
                    return NumToText(getSimValue("SimVar", name, units));
                }
                if (type == "L")
                {
                    // L-Var terms pass null units here, while ExtractVarRefs records "number" for
                    // them.
                    return NumToText(getSimValue("LVar", body, null));
                }
                if (type == DcsSourceType)
                {
                    string key = CleanDcsKey(body);
                    // An empty DCS key is substituted as 0 without calling getSimValue, and
                    // ExtractVarRefs leaves it out.
                    return key.Length == 0 ? "0" : NumToText(getSimValue(DcsSourceType, key, null));
                }
                return "0";
            });
            return EvalArithmetic(substituted);
        }
        catch { return 0; }
    }

    // A value that is not a finite number is substituted as zero.
    static string NumToText(double v)
        => double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.##########", CultureInfo.InvariantCulture);

    // ── Tokenizer + recursive-descent evaluator ────────────────────────────
    // Operands are numbers and true/false ("true" = 1, "false" = 0).

    static readonly HashSet<string> Words = new(StringComparer.Ordinal)
        { "if", "min", "max", "abs", "round", "floor", "ceil", "clamp",
          "and", "or", "not", "true", "false" };

    readonly struct Tok
    {
        public readonly Kind Kind; public readonly string Text; public readonly double Value;
        public Tok(Kind kind, string text, double value = 0) { Kind = kind; Text = text; Value = value; }
        public bool Is(Kind k, string text) => Kind == k && Text == text;
    }
    enum Kind { Num, Op, Ident, LParen, RParen, Comma }

    static bool IsWordValue(string w) => w == "true" || w == "false";

    static double EvalArithmetic(string expr)
    {
        var tokens = Tokenize(expr);
        int pos = 0;
        // Tokens left after the top-level expression are ignored, so "1 2" gives 1.
        return ParseTernary(tokens, ref pos);
    }

    static bool PrevEndsValue(List<Tok> tokens)
    {
        // Decides whether a following "+" or "-" is a sign or a binary operator.
        if (tokens.Count == 0) return false;
        var t = tokens[^1];
        return t.Kind == Kind.Num || t.Kind == Kind.RParen
               || (t.Kind == Kind.Ident && IsWordValue(t.Text));
    }

    static List<Tok> Tokenize(string expr)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < expr.Length)
        {
            char c = expr[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            char c2 = i + 1 < expr.Length ? expr[i + 1] : '\0';

            if (c == '(') { list.Add(new Tok(Kind.LParen, "(")); i++; continue; }
            if (c == ')') { list.Add(new Tok(Kind.RParen, ")")); i++; continue; }
            if (c == ',') { list.Add(new Tok(Kind.Comma, ",")); i++; continue; }

            if (c == '*' || c == '/' || c == '%' || c == '?' || c == ':')
            {
                list.Add(new Tok(Kind.Op, c.ToString()));
                i++;
                continue;
            }

            if (c == '+' || c == '-')
            {
                // A sign is unary when the previous token cannot end a value, as at the start or
                // after an operator, "(" or ",". Substituted values are plain text, so {A:X}-{A:Y}
                // with X = 5 and Y = -2 becomes "5--2". The first "-" is binary and the second is
                // folded into the literal -2, giving 7.
                bool unary = !PrevEndsValue(list);
                if (c == '-' && unary)
                {
                    int start = i;
                    i++;
                    while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
                    // Only digits and dots right after the "-" are folded into the literal. "-(",
                    // "-true" or "- 5" leave just "-" (length 1) and produce the "neg" operator
                    // instead.
                    string numText = expr[start..i];
                    if (numText.Length > 1
                        && double.TryParse(numText, NumberStyles.Any, CultureInfo.InvariantCulture, out double nv))
                        list.Add(new Tok(Kind.Num, numText, nv));
                    else
                        list.Add(new Tok(Kind.Op, "neg"));
                }
                else { list.Add(new Tok(Kind.Op, c.ToString())); i++; }
                continue;
            }

            // "<>" is read as "!=". A single "=" below is taken as "==", and a single "&" or "|"
            // as and / or.
            if (c == '<') { list.Add(c2 == '=' ? new Tok(Kind.Op, "<=") : c2 == '>' ? new Tok(Kind.Op, "!=") : new Tok(Kind.Op, "<")); i += (c2 == '=' || c2 == '>') ? 2 : 1; continue; }
            if (c == '>') { list.Add(c2 == '=' ? new Tok(Kind.Op, ">=") : new Tok(Kind.Op, ">")); i += c2 == '=' ? 2 : 1; continue; }
            if (c == '=') { list.Add(new Tok(Kind.Op, "==")); i += c2 == '=' ? 2 : 1; continue; }
            if (c == '!') { if (c2 == '=') { list.Add(new Tok(Kind.Op, "!=")); i += 2; } else { list.Add(new Tok(Kind.Op, "not")); i++; } continue; }
            if (c == '&') { list.Add(new Tok(Kind.Op, "and")); i += c2 == '&' ? 2 : 1; continue; }
            if (c == '|') { list.Add(new Tok(Kind.Op, "or")); i += c2 == '|' ? 2 : 1; continue; }

            if (char.IsDigit(c) || c == '.')
            {
                int start = i;
                while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
                string numText = expr[start..i];
                // A run such as "1.2.3" fails to parse and counts as 0.
                double.TryParse(numText, NumberStyles.Any, CultureInfo.InvariantCulture, out double v);
                list.Add(new Tok(Kind.Num, numText, v));
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < expr.Length && (char.IsLetter(expr[i]) || expr[i] == '_')) i++;
                string word = expr[start..i].ToLowerInvariant();
                // A word not in the set is dropped with nothing in its place, so sqrt(4) reads as
                // the group (4) and yields 4. Letters stop at a digit, so "x1" drops "x" and keeps
                // 1.
                if (Words.Contains(word))
                {
                    bool logic = word == "and" || word == "or" || word == "not";
                    list.Add(logic ? new Tok(Kind.Op, word) : new Tok(Kind.Ident, word));
                }
                continue;
            }

            // Any other character is ignored.
            i++;
        }
        return list;
    }

    // ── Grammar (lowest to highest precedence) ──

    static bool IsOp(List<Tok> t, int pos, string op) => pos < t.Count && t[pos].Is(Kind.Op, op);

    /// <summary>
    /// NaN counts as false, as does 0.
    /// </summary>
    static bool Truthy(double v) => v != 0 && !double.IsNaN(v);

    static double ParseTernary(List<Tok> t, ref int pos)
    {
        double cond = ParseOr(t, ref pos);
        if (IsOp(t, pos, "?"))
        {
            pos++;
            double a = ParseTernary(t, ref pos);
            double b = 0;
            // Without ":" the false branch is 0. The recursion makes ?: right-associative, so a ?
            // b : c ? d : e groups as a ? b : (c ? d : e).
            if (IsOp(t, pos, ":")) { pos++; b = ParseTernary(t, ref pos); }
            return Truthy(cond) ? a : b;
        }
        return cond;
    }

    static double ParseOr(List<Tok> t, ref int pos)
    {
        double left = ParseAnd(t, ref pos);
        while (IsOp(t, pos, "or"))
        {
            pos++;
            double right = ParseAnd(t, ref pos);
            left = (Truthy(left) || Truthy(right)) ? 1 : 0;
        }
        return left;
    }

    static double ParseAnd(List<Tok> t, ref int pos)
    {
        double left = ParseCompare(t, ref pos);
        while (IsOp(t, pos, "and"))
        {
            pos++;
            double right = ParseCompare(t, ref pos);
            left = (Truthy(left) && Truthy(right)) ? 1 : 0;
        }
        return left;
    }

    static double ParseCompare(List<Tok> t, ref int pos)
    {
        double left = ParseAddSub(t, ref pos);
        // Any operator that is not a comparison ends the loop, which hands ?, :, and, or back to
        // the callers. Comparisons chain left to right: 1 < 2 < 3 is (1) < 3, which is 1.
        while (pos < t.Count && t[pos].Kind == Kind.Op)
        {
            string op = t[pos].Text;
            switch (op)
            {
                case "<": pos++; left = left < ParseAddSub(t, ref pos) ? 1 : 0; break;
                case "<=": pos++; left = left <= ParseAddSub(t, ref pos) ? 1 : 0; break;
                case ">": pos++; left = left > ParseAddSub(t, ref pos) ? 1 : 0; break;
                case ">=": pos++; left = left >= ParseAddSub(t, ref pos) ? 1 : 0; break;
                case "==": pos++; left = left == ParseAddSub(t, ref pos) ? 1 : 0; break;
                case "!=": pos++; left = left != ParseAddSub(t, ref pos) ? 1 : 0; break;
                default: return left;
            }
        }
        return left;
    }

    static double ParseAddSub(List<Tok> t, ref int pos)
    {
        double left = ParseMulDiv(t, ref pos);
        while (IsOp(t, pos, "+") || IsOp(t, pos, "-"))
        {
            string op = t[pos++].Text;
            double right = ParseMulDiv(t, ref pos);
            left = op == "+" ? left + right : left - right;
        }
        return left;
    }

    static double ParseMulDiv(List<Tok> t, ref int pos)
    {
        double left = ParseUnary(t, ref pos);
        while (IsOp(t, pos, "*") || IsOp(t, pos, "/") || IsOp(t, pos, "%"))
        {
            string op = t[pos++].Text;
            double right = ParseUnary(t, ref pos);
            left = op switch
            {
                "*" => left * right,
                "/" => right == 0 ? 0 : left / right,
                _ => right == 0 ? 0 : left % right,
            };
        }
        return left;
    }

    static double ParseUnary(List<Tok> t, ref int pos)
    {
        if (IsOp(t, pos, "neg")) { pos++; return -ParseUnary(t, ref pos); }
        // A "+" with no value before it is a sign and changes nothing.
        if (IsOp(t, pos, "+") && (pos == 0 || !EndsValue(t[pos - 1]))) { pos++; return ParseUnary(t, ref pos); }
        // "not" binds tighter than a comparison: not 1 == 0 is (not 1) == 0, which is 1.
        if (IsOp(t, pos, "not")) { pos++; return Truthy(ParseUnary(t, ref pos)) ? 0 : 1; }
        return ParseAtom(t, ref pos);
    }

    static bool EndsValue(Tok t) => t.Kind == Kind.Num || t.Kind == Kind.RParen
                                    || (t.Kind == Kind.Ident && IsWordValue(t.Text));

    static double ParseAtom(List<Tok> t, ref int pos)
    {
        // Running out of tokens yields 0, so an empty expression, or one whose characters are all
        // ignored, evaluates to 0.
        if (pos >= t.Count) return 0;
        var tok = t[pos];
        if (tok.Kind == Kind.LParen)
        {
            pos++;
            double v = ParseTernary(t, ref pos);
            if (pos < t.Count && t[pos].Kind == Kind.RParen) pos++;
            return v;
        }
        if (tok.Kind == Kind.Num)
        {
            pos++;
            return tok.Value;
        }
        if (tok.Kind == Kind.Ident)
        {
            pos++;
            if (tok.Text == "true") return 1;
            if (tok.Text == "false") return 0;

            // function call name(arg, arg, ...)
            var args = ReadArgs(t, ref pos);
            return CallFunction(tok.Text, args);
        }
        // A token that cannot start an operand, such as a stray ")" or ",", is consumed and counts
        // as 0, so parsing always moves forward.
        pos++;
        return 0;
    }

    static List<double> ReadArgs(List<Tok> t, ref int pos)
    {
        var args = new List<double>();
        // A function name with no "(" after it gets no arguments, so "abs" alone is 0. An unclosed
        // argument list ends at the last token.
        if (pos >= t.Count || t[pos].Kind != Kind.LParen) return args;
        pos++;
        if (pos < t.Count && t[pos].Kind == Kind.RParen) { pos++; return args; }
        while (pos < t.Count)
        {
            args.Add(ParseTernary(t, ref pos));
            if (pos < t.Count && t[pos].Kind == Kind.Comma) { pos++; continue; }
            if (pos < t.Count && t[pos].Kind == Kind.RParen) { pos++; break; }
            break;
        }
        return args;
    }

    static double Arg(List<double> a, int i) => i < a.Count ? a[i] : 0;

    /// <summary>
    /// Unknown names give 0, and a missing argument reads as 0 through Arg. Math.Round accepts only
    /// 0 to 15 digits, so round's digits are rounded and clamped into that range. Halves go away
    /// from zero: round(2.5) = 3 and round(-2.5) = -3. Clamp orders its bounds first, so
    /// clamp(15,10,0) = 10.
    /// </summary>
    static double CallFunction(string name, List<double> a) => name switch
    {
        "if" => Truthy(Arg(a, 0)) ? Arg(a, 1) : Arg(a, 2),
        "min" => a.Count == 0 ? 0 : a.Min(),
        "max" => a.Count == 0 ? 0 : a.Max(),
        "abs" => Math.Abs(Arg(a, 0)),
        "floor" => Math.Floor(Arg(a, 0)),
        "ceil" => Math.Ceiling(Arg(a, 0)),
        "round" => Math.Round(Arg(a, 0), a.Count > 1 ? (int)Math.Max(0, Math.Min(15, Math.Round(a[1]))) : 0, MidpointRounding.AwayFromZero),
        "clamp" => Arg(a, 0) < Math.Min(Arg(a, 1), Arg(a, 2)) ? Math.Min(Arg(a, 1), Arg(a, 2))
                 : Arg(a, 0) > Math.Max(Arg(a, 1), Arg(a, 2)) ? Math.Max(Arg(a, 1), Arg(a, 2))
                 : Arg(a, 0),
        _ => 0,
    };
}
