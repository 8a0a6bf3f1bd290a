// Stand-in for the BidiReshapeSharp package (not served by the NuGet feed): only the member that
// Valtetec.Kiosk.Print SkiaReceiptRenderer calls. It shapes Arabic/Persian letters into their contextual
// presentation forms and puts the line into visual (left-to-right drawing) order.
using System.Text;

namespace BidiReshapeSharp;

public static class BidiReshape
{
    private enum Joining { None, Right, Dual, Causing, Transparent }

    private enum Kind { Neutral, Left, Right, Number, Separator, Terminator, Mark }

    // Letter -> first presentation form (isolated); final, initial and medial follow it in order.
    private static readonly Dictionary<char, (char Isolated, Joining Joining)> Forms = new()
    {
        ['\u0621'] = ('\uFE80', Joining.None),
        ['\u0622'] = ('\uFE81', Joining.Right), ['\u0623'] = ('\uFE83', Joining.Right),
        ['\u0624'] = ('\uFE85', Joining.Right), ['\u0625'] = ('\uFE87', Joining.Right),
        ['\u0626'] = ('\uFE89', Joining.Dual), ['\u0627'] = ('\uFE8D', Joining.Right),
        ['\u0628'] = ('\uFE8F', Joining.Dual), ['\u0629'] = ('\uFE93', Joining.Right),
        ['\u062A'] = ('\uFE95', Joining.Dual), ['\u062B'] = ('\uFE99', Joining.Dual),
        ['\u062C'] = ('\uFE9D', Joining.Dual), ['\u062D'] = ('\uFEA1', Joining.Dual),
        ['\u062E'] = ('\uFEA5', Joining.Dual), ['\u062F'] = ('\uFEA9', Joining.Right),
        ['\u0630'] = ('\uFEAB', Joining.Right), ['\u0631'] = ('\uFEAD', Joining.Right),
        ['\u0632'] = ('\uFEAF', Joining.Right), ['\u0633'] = ('\uFEB1', Joining.Dual),
        ['\u0634'] = ('\uFEB5', Joining.Dual), ['\u0635'] = ('\uFEB9', Joining.Dual),
        ['\u0636'] = ('\uFEBD', Joining.Dual), ['\u0637'] = ('\uFEC1', Joining.Dual),
        ['\u0638'] = ('\uFEC5', Joining.Dual), ['\u0639'] = ('\uFEC9', Joining.Dual),
        ['\u063A'] = ('\uFECD', Joining.Dual), ['\u0641'] = ('\uFED1', Joining.Dual),
        ['\u0642'] = ('\uFED5', Joining.Dual), ['\u0643'] = ('\uFED9', Joining.Dual),
        ['\u0644'] = ('\uFEDD', Joining.Dual), ['\u0645'] = ('\uFEE1', Joining.Dual),
        ['\u0646'] = ('\uFEE5', Joining.Dual), ['\u0647'] = ('\uFEE9', Joining.Dual),
        ['\u0648'] = ('\uFEED', Joining.Right), ['\u0649'] = ('\uFEEF', Joining.Right),
        ['\u064A'] = ('\uFEF1', Joining.Dual),
        // Persian letters.
        ['\u067E'] = ('\uFB56', Joining.Dual), ['\u0686'] = ('\uFB7A', Joining.Dual),
        ['\u0698'] = ('\uFB8A', Joining.Right), ['\u06A9'] = ('\uFB8E', Joining.Dual),
        ['\u06AF'] = ('\uFB92', Joining.Dual), ['\u06CC'] = ('\uFBFC', Joining.Dual),
    };

    // Alef variant after lam -> isolated lam-alef ligature (the final form is the next code point).
    private static readonly Dictionary<char, char> LamAlef = new()
    {
        ['\u0622'] = '\uFEF5', ['\u0623'] = '\uFEF7', ['\u0625'] = '\uFEF9', ['\u0627'] = '\uFEFB',
    };

    private static readonly Dictionary<char, char> Mirrors = new()
    {
        ['('] = ')', [')'] = '(', ['['] = ']', [']'] = '[', ['{'] = '}', ['}'] = '{',
        ['<'] = '>', ['>'] = '<', ['\u00AB'] = '\u00BB', ['\u00BB'] = '\u00AB',
    };

    /// <summary>
    /// Takes one line in logical order and returns it shaped and in visual order, ready to be drawn
    /// left to right glyph by glyph.
    /// </summary>
    public static string ProcessString(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        return Reorder(Shape(text));
    }

    private static string Shape(string text)
    {
        var output = new StringBuilder(text.Length);

        for (var i = 0; i < text.Length; i++)
        {
            var current = text[i];
            var joining = JoiningOf(current);

            if (joining is not (Joining.Dual or Joining.Right) || !Forms.TryGetValue(current, out var forms))
            {
                output.Append(current);
                continue;
            }

            var previous = Neighbour(text, i, -1);
            var next = Neighbour(text, i, +1);
            var joinsPrevious = previous >= 0 && JoiningOf(text[previous]) is Joining.Dual or Joining.Causing;

            if (current == '\u0644' && next >= 0 && LamAlef.TryGetValue(text[next], out var ligature))
            {
                output.Append((char)(ligature + (joinsPrevious ? 1 : 0)));
                // Marks between lam and alef are kept after the ligature.
                output.Append(text, i + 1, next - i - 1);
                i = next;
                continue;
            }

            var joinsNext = joining == Joining.Dual &&
                            next >= 0 &&
                            JoiningOf(text[next]) is Joining.Dual or Joining.Right or Joining.Causing;

            // Offsets from the isolated form: 1 final, 2 initial, 3 medial.
            var offset = (joinsPrevious, joinsNext) switch
            {
                (true, true) => 3,
                (false, true) => 2,
                (true, false) => 1,
                _ => 0,
            };

            output.Append((char)(forms.Isolated + offset));
        }

        return output.ToString();
    }

    private static int Neighbour(string text, int index, int step)
    {
        for (var i = index + step; i >= 0 && i < text.Length; i += step)
        {
            if (JoiningOf(text[i]) != Joining.Transparent)
            {
                return i;
            }
        }

        return -1;
    }

    private static Joining JoiningOf(char c)
    {
        if (Forms.TryGetValue(c, out var forms))
        {
            return forms.Joining;
        }

        if (c is '\u0640' or '\u200D')
        {
            return Joining.Causing;
        }

        return KindOf(c) == Kind.Mark ? Joining.Transparent : Joining.None;
    }

    /// <summary>
    /// A reduced form of the Unicode bidirectional algorithm for one paragraph with no explicit
    /// embeddings: resolve weak and neutral types, assign levels, then reverse runs (rule L2).
    /// </summary>
    private static string Reorder(string text)
    {
        // Zero-width joiners and non-joiners have done their work in shaping and are not drawn.
        var chars = text.Where(c => c is not ('\u200C' or '\u200D')).ToArray();
        var kinds = chars.Select(KindOf).ToArray();
        var count = chars.Length;

        // The first strong letter sets the paragraph direction.
        var baseRtl = kinds.FirstOrDefault(k => k is Kind.Left or Kind.Right) != Kind.Left;
        var baseKind = baseRtl ? Kind.Right : Kind.Left;

        for (var i = 0; i < count; i++)
        {
            // A mark takes the type of the character it sits on.
            if (kinds[i] == Kind.Mark)
            {
                kinds[i] = i > 0 ? kinds[i - 1] : baseKind;
            }
        }

        for (var i = 1; i < count - 1; i++)
        {
            // A single separator between two digits belongs to the number, as in 1,000 or 1403/02/05.
            if (kinds[i] == Kind.Separator && kinds[i - 1] == Kind.Number && kinds[i + 1] == Kind.Number)
            {
                kinds[i] = Kind.Number;
            }
        }

        for (var i = 0; i < count; i++)
        {
            // Currency and percent signs next to a number go with it.
            if (kinds[i] != Kind.Terminator)
            {
                continue;
            }

            var end = i;
            while (end < count && kinds[end] == Kind.Terminator)
            {
                end++;
            }

            var touchesNumber = (i > 0 && kinds[i - 1] == Kind.Number) || (end < count && kinds[end] == Kind.Number);
            for (var j = i; j < end; j++)
            {
                kinds[j] = touchesNumber ? Kind.Number : Kind.Neutral;
            }

            i = end - 1;
        }

        var lastStrong = baseKind;
        for (var i = 0; i < count; i++)
        {
            // Western and Persian digits after Latin text (or at the start of a left-to-right line)
            // belong to it; Arabic-Indic digits stay numbers.
            if (kinds[i] is Kind.Left or Kind.Right)
            {
                lastStrong = kinds[i];
            }
            else if (kinds[i] == Kind.Number && lastStrong == Kind.Left && chars[i] is not (>= '\u0660' and <= '\u0669'))
            {
                kinds[i] = Kind.Left;
            }
        }

        for (var i = 0; i < count; i++)
        {
            if (kinds[i] is not (Kind.Neutral or Kind.Separator))
            {
                continue;
            }

            var end = i;
            while (end < count && kinds[end] is Kind.Neutral or Kind.Separator)
            {
                end++;
            }

            // Neutrals between two characters of the same direction take it (numbers count as
            // right to left here); otherwise they take the paragraph direction.
            var before = i > 0 ? Direction(kinds[i - 1]) : baseKind;
            var after = end < count ? Direction(kinds[end]) : baseKind;
            var resolved = before == after ? before : baseKind;
            for (var j = i; j < end; j++)
            {
                kinds[j] = resolved;
            }

            i = end - 1;
        }

        var baseLevel = baseRtl ? 1 : 0;
        var levels = new int[count];
        for (var i = 0; i < count; i++)
        {
            levels[i] = (baseRtl, kinds[i]) switch
            {
                (false, Kind.Right) => 1,
                (false, Kind.Number) => 2,
                (true, Kind.Left or Kind.Number) => 2,
                _ => baseLevel,
            };
        }

        for (var i = 0; i < count; i++)
        {
            if (levels[i] % 2 == 1 && Mirrors.TryGetValue(chars[i], out var mirrored))
            {
                chars[i] = mirrored;
            }
        }

        var highest = count == 0 ? 0 : levels.Max();
        for (var level = highest; level >= 1; level--)
        {
            for (var i = 0; i < count; i++)
            {
                if (levels[i] < level)
                {
                    continue;
                }

                var end = i;
                while (end < count && levels[end] >= level)
                {
                    end++;
                }

                Array.Reverse(chars, i, end - i);
                i = end - 1;
            }
        }

        return new string(chars);
    }

    private static Kind Direction(Kind kind)
        => kind == Kind.Left ? Kind.Left : Kind.Right;

    private static Kind KindOf(char c)
    {
        if (c is >= '0' and <= '9' or >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9')
        {
            return Kind.Number;
        }

        if (c is >= '\u064B' and <= '\u065F' or '\u0670' or >= '\u06D6' and <= '\u06ED' or >= '\u0300' and <= '\u036F')
        {
            return Kind.Mark;
        }

        if (c is '+' or '-' or ',' or '.' or '/' or ':' or '\u060C' or '\u066B' or '\u066C')
        {
            return Kind.Separator;
        }

        if (c is '#' or '$' or '%' or '\u00B0' or '\u00A2' or '\u00A3' or '\u00A5' or '\u2030' or '\u066A')
        {
            return Kind.Terminator;
        }

        if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
        {
            return Kind.Right;
        }

        return char.IsLetter(c) ? Kind.Left : Kind.Neutral;
    }
}
