using System.Text;

namespace VideoGameDiaries.Setup;

/// <summary>
/// Strips VT escape sequences from the console's text, one character at a time, and follows
/// whether the foreground colour is red. A chunk may end inside a sequence, so the state is kept.
/// </summary>
public sealed class AnsiParser
{
    private enum State { Text, Escape, Csi, Osc, OscEscape }

    private State _state;
    private readonly StringBuilder _parameters = new();

    public bool IsRed { get; private set; }

    /// <summary>
    /// Returns the character when it is text, or null when it belongs to an escape sequence.
    /// </summary>
    public char? Feed(char c)
    {
        switch (_state)
        {
            case State.Text:
                if (c != '\u001b')
                {
                    return c;
                }
                _state = State.Escape;
                break;
            case State.Escape:
                _parameters.Clear();
                // Any other character ends a two-character ESC sequence.
                _state = c switch { '[' => State.Csi, ']' => State.Osc, _ => State.Text };
                break;
            case State.Csi:
                if (c is >= '@' and <= '~')
                {
                    if (c == 'm')
                    {
                        ApplyGraphicRendition(_parameters.ToString().Split(';'));
                    }
                    _state = State.Text;
                }
                else
                {
                    _parameters.Append(c);
                }
                break;
            case State.Osc:
                _state = c switch { '\a' => State.Text, '\u001b' => State.OscEscape, _ => State.Osc };
                break;
            case State.OscEscape:
                // ESC \ ends the string; an ESC before any other character starts a new sequence.
                _state = State.Escape;
                if (c != '\\')
                {
                    return Feed(c);
                }
                _state = State.Text;
                break;
        }
        return null;
    }

    private void ApplyGraphicRendition(string[] parameters)
    {
        for (var i = 0; i < parameters.Length; i++)
        {
            // An empty parameter counts as 0, a reset; "38:2:..." carries its colour after colons.
            int.TryParse(parameters[i].Split(':')[0], out var code);
            switch (code)
            {
                case 0 or 39 or (>= 30 and <= 37) or (>= 90 and <= 97):
                    IsRed = code is 31 or 91;
                    break;
                case 38 or 48:
                    // 38;5;n and 38;2;r;g;b hold their colour in the next parameters, which are not
                    // codes of their own; 48 is the background and leaves the foreground alone.
                    if (!parameters[i].Contains(':'))
                    {
                        i += parameters.ElementAtOrDefault(i + 1) == "2" ? 4 : 2;
                    }
                    if (code == 38)
                    {
                        IsRed = false;
                    }
                    break;
            }
        }
    }
}
