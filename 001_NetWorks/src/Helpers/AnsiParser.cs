/*
 * Renders console output containing ANSI escape sequences into a WPF Paragraph, or strips those
 * sequences to leave plain text. Parse scans the text once and flushes each stretch of plain text
 * in the current colour and weight. It acts on SGR colour codes, line and screen clears,
 * backspace, newline and carriage return as it meets them. Colour and weight restart from the
 * theme's base on every call. The private helpers edit the paragraph's inline list in place and
 * cap its size.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NetWorks.Helpers;

public static class AnsiParser
{
    /// <summary>
    /// Matches CSI sequences, including private '?' ones, with any final byte from '@' to '~'.
    /// OscRegex matches operating-system commands ended by BEL or by ESC backslash.
    /// </summary>
    private static readonly Regex AnsiRegex = new(@"\x1b\[(\??[\d;]*)([\x40-\x7E])", RegexOptions.Compiled);
    private static readonly Regex OscRegex = new(@"\x1b\].*?(\x07|\x1b\\)", RegexOptions.Compiled);

    public static string StripAnsi(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var stripped = AnsiRegex.Replace(text, "");
        return OscRegex.Replace(stripped, "");
    }

    public static void Parse(string text, Paragraph targetParagraph, Brush baseBrush)
        => Parse(text, targetParagraph, new TerminalTheme { BaseBrush = baseBrush });

    public static void Parse(string text, Paragraph targetParagraph, TerminalTheme theme)
    {
        if (string.IsNullOrEmpty(text)) return;

        // OSC sequences are removed up front because the scan below only recognises ESC followed
        // by '['.
        text = OscRegex.Replace(text, "");

        var escapeRegex = new Regex(@"\x1b\[([\d;?]*)([a-zA-Z])");

        int lastIndex = 0;

        Brush currentForeground = theme.BaseBrush;
        FontWeight currentWeight = FontWeights.Normal;

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '[')
            {
                // Match searches forward from i, so the Index check makes sure the sequence begins
                // here. Otherwise the ESC stays in the pending text and is rendered as a
                // character.
                var match = escapeRegex.Match(text, i);
                if (match.Success && match.Index == i)
                {
                    if (i > lastIndex)
                    {
                        AppendText(text.Substring(lastIndex, i - lastIndex), targetParagraph, currentForeground, currentWeight);
                    }

                    var parameterString = match.Groups[1].Value;
                    var command = match.Groups[2].Value;

                    // Private-mode sequences such as ESC[?25l are consumed with no effect. So are
                    // CSI commands other than m, K, J and H.
                    if (!parameterString.StartsWith('?'))
                    {
                        if (command == "m")
                        {
                            // An empty parameter list, as in ESC[m, is treated as reset code 0.
                            // Fields that are not integers are skipped.
                            var codes = string.IsNullOrEmpty(parameterString) ? new[] { "0" } : parameterString.Split(';');
                            for (int j = 0; j < codes.Length; j++)
                            {
                                if (int.TryParse(codes[j], out int code))
                                {
                                    if (code == 38 || code == 48)
                                    {
                                        // HandleExtendedColors returns the index of the last field
                                        // it consumed, so the loop's j++ moves on past the colour
                                        // arguments.
                                        if (code == 38)
                                        {
                                            j = HandleExtendedColors(codes, j, ref currentForeground);
                                        }
                                        else
                                        {
                                            // Background colours are not rendered; their arguments
                                            // are consumed without changing the foreground.
                                            Brush unusedBackground = currentForeground;
                                            j = HandleExtendedColors(codes, j, ref unusedBackground);
                                        }
                                    }
                                    else
                                    {
                                        ApplySgrCode(code, ref currentForeground, ref currentWeight, theme);
                                    }
                                }
                            }
                        }
                        else if (command == "K")
                        {
                            // K removes everything back to the last line break, not just the text
                            // from a cursor position.
                            ClearCurrentLine(targetParagraph);
                        }
                        else if (command == "J")
                        {
                            targetParagraph.Inlines.Clear();
                        }
                        else if (command == "H")
                        {
                            targetParagraph.Inlines.Add(new LineBreak());
                        }
                    }

                    i += match.Length - 1;
                    lastIndex = i + 1;
                    continue;
                }
            }

            // Backspace flushes pending text first, so the character it erases can be one just
            // written in this call.
            if (text[i] == '\x08')
            {
                if (i > lastIndex)
                {
                    AppendText(text.Substring(lastIndex, i - lastIndex), targetParagraph, currentForeground, currentWeight);
                }
                RemoveLastChar(targetParagraph);
                lastIndex = i + 1;
            }
            else if (text[i] == '\n')
            {
                if (i > lastIndex)
                {
                    AppendText(text.Substring(lastIndex, i - lastIndex), targetParagraph, currentForeground, currentWeight);
                }
                targetParagraph.Inlines.Add(new LineBreak());
                lastIndex = i + 1;
            }
            else if (text[i] == '\r')
            {
                if (i > lastIndex)
                {
                    AppendText(text.Substring(lastIndex, i - lastIndex), targetParagraph, currentForeground, currentWeight);
                }

                // A carriage return followed by a visible character rewrites the line, so
                // '50%\r60%' leaves only 60%. '\r\n' keeps the line because '\n' is whitespace. A
                // '\r' at the very start or end of the text never clears.
                if (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && i > 0)
                {
                    ClearCurrentLine(targetParagraph);
                }
                lastIndex = i + 1;
            }
        }

        if (lastIndex < text.Length)
        {
            AppendText(text.Substring(lastIndex), targetParagraph, currentForeground, currentWeight);
        }
    }

    /// <summary>
    /// Leaves the preceding LineBreak in place so earlier lines survive; the 5000-inline cap is
    /// applied afterwards.
    /// </summary>
    private static void ClearCurrentLine(Paragraph p)
    {
        var inline = p.Inlines.LastInline;
        while (inline != null && inline is not LineBreak)
        {
            var prev = inline;
            inline = inline.PreviousInline;
            p.Inlines.Remove(prev);
        }
        LimitInlines(p, 5000);
    }

    private static void AppendText(string text, Paragraph p, Brush color, FontWeight weight)
    {
        if (string.IsNullOrEmpty(text)) return;

        // Text merges into the last Run when colour and weight match, which keeps the inline count
        // low. Brushes are compared by their invariant string form, so separate brush objects of
        // the same colour still match.
        var lastInline = p.Inlines.LastInline as Run;
        if (lastInline != null &&
            lastInline.Foreground.ToString(CultureInfo.InvariantCulture) == color.ToString(CultureInfo.InvariantCulture) &&
            lastInline.FontWeight == weight)
        {
            lastInline.Text += text;
        }
        else
        {
            p.Inlines.Add(new Run(text) { Foreground = color, FontWeight = weight });
            // Past 5000 inlines, the oldest are removed down to 4000, so trimming runs once per
            // thousand additions rather than on every one.
            if (p.Inlines.Count > 5000)
            {
                LimitInlines(p, 4000);
            }
        }
    }

    private static void LimitInlines(Paragraph p, int limit)
    {
        while (p.Inlines.Count > limit)
        {
            p.Inlines.Remove(p.Inlines.FirstInline);
        }
    }

    /// <summary>
    /// Walks backward from the end, skipping empty runs and other inline types, and stops at a
    /// LineBreak, so a backspace never joins two lines. A run emptied by the removal is deleted.
    /// </summary>
    private static void RemoveLastChar(Paragraph p)
    {
        if (p.Inlines.Count == 0) return;

        var lastInline = p.Inlines.LastInline;
        while (lastInline != null)
        {
            if (lastInline is Run run)
            {
                if (!string.IsNullOrEmpty(run.Text))
                {
                    run.Text = run.Text.Substring(0, run.Text.Length - 1);
                    if (run.Text.Length == 0)
                    {
                        p.Inlines.Remove(run);
                        break;
                    }
                    break;
                }
            }
            else if (lastInline is LineBreak)
            {
                break;
            }
            lastInline = lastInline.PreviousInline;
        }
    }

    private static void ApplySgrCode(int code, ref Brush foreground, ref FontWeight weight, TerminalTheme theme)
    {
        // Codes not listed here, such as underline, leave the style unchanged. Bright codes 91–97
        // reuse the normal theme brushes, and 90 is dark gray.
        switch (code)
        {
            case 0: 
                foreground = theme.BaseBrush;
                weight = FontWeights.Normal;
                break;
            case 1: 
                weight = FontWeights.Bold;
                break;
            case 22: 
                weight = FontWeights.Normal;
                break;

            // Black is chosen only when the base brush opacity is below 0.5; otherwise mid gray is
            // used.
            case 30: foreground = theme.BaseBrush.Opacity < 0.5 ? Brushes.Black : new BrushConverter().ConvertFromString("#808080") as Brush; break;
            case 31: foreground = theme.CriticalBrush; break;
            case 32: foreground = theme.SuccessBrush; break;
            case 33: foreground = Brushes.Yellow; break;
            case 34: foreground = theme.AccentBrush; break;
            case 35: foreground = theme.SpecialBrush; break;
            case 36: foreground = theme.CyanBrush; break;
            case 37: foreground = Brushes.White; break;
            case 39: foreground = theme.BaseBrush; break;

            case 90: foreground = Brushes.DarkGray; break;
            case 91: foreground = theme.CriticalBrush; break;
            case 92: foreground = theme.SuccessBrush; break;
            case 93: foreground = Brushes.Yellow; break;
            case 94: foreground = theme.AccentBrush; break;
            case 95: foreground = theme.SpecialBrush; break;
            case 96: foreground = theme.CyanBrush; break;
            case 97: foreground = Brushes.White; break;
        }
    }

    private static int HandleExtendedColors(string[] parts, int startIndex, ref Brush brush)
    {
        // Too few fields or an unknown mode returns startIndex unchanged, so the following fields
        // are read as ordinary codes.
        if (startIndex + 1 >= parts.Length) return startIndex;

        var mode = parts[startIndex + 1];

        if (mode == "5" && startIndex + 2 < parts.Length)
        {
            if (int.TryParse(parts[startIndex + 2], out int colorIndex))
            {
                brush = Get256Color(colorIndex);
            }
            return startIndex + 2;
        }

        // Mode 2 takes three byte fields for red, green and blue. All four fields are consumed
        // even if one fails to parse, and the brush then stays unchanged.
        if (mode == "2" && startIndex + 4 < parts.Length)
        {
            if (byte.TryParse(parts[startIndex + 2], out byte r) &&
                byte.TryParse(parts[startIndex + 3], out byte g) &&
                byte.TryParse(parts[startIndex + 4], out byte b))
            {
                brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            }
            return startIndex + 4;
        }

        return startIndex;
    }

    /// <summary>
    /// Maps a 256-colour index: 0–15 go to named brushes, 16–231 to a 6x6x6 colour cube, and
    /// 232–255 to a gray ramp. Anything else, including negatives, gives white.
    /// </summary>
    private static SolidColorBrush Get256Color(int index)
    {
        if (index < 16)
        {
            return index switch
            {
                0 => Brushes.Black, 1 => Brushes.Red, 2 => Brushes.Green, 3 => Brushes.Yellow,
                4 => Brushes.Blue, 5 => Brushes.Magenta, 6 => Brushes.Cyan, 7 => Brushes.White,
                8 => Brushes.Gray, 9 => Brushes.OrangeRed, 10 => Brushes.LimeGreen, 11 => Brushes.LightYellow,
                12 => Brushes.DodgerBlue, 13 => Brushes.HotPink, 14 => Brushes.Aquamarine, 15 => Brushes.White,
                _ => Brushes.White
            };
        }
        if (index >= 16 && index <= 231)
        {
            // Each channel step maps to 0, 95, 135, 175, 215 or 255. For example, '38;5;196' gives
            // offset 180, so r=5, g=0 and b=0, which is 255,0,0.
            int offset = index - 16;
            int b = offset % 6;
            int g = (offset / 6) % 6;
            int r = (offset / 36) % 6;

            byte R = (byte)(r == 0 ? 0 : r * 40 + 55);
            byte G = (byte)(g == 0 ? 0 : g * 40 + 55);
            byte B = (byte)(b == 0 ? 0 : b * 40 + 55);

            return new SolidColorBrush(Color.FromRgb(R, G, B));
        }
        if (index >= 232 && index <= 255)
        {
            // Gray levels run from 8 in steps of 10, so 232 gives 8, 244 gives 128 and 255 gives
            // 238.
            byte gray = (byte)((index - 232) * 10 + 8);
            return new SolidColorBrush(Color.FromRgb(gray, gray, gray));
        }
        return Brushes.White;
    }
}
