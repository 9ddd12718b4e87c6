// Stand-in for OpenOCD's Tcl command parsing (OpenOCD with a J-Link PRO and TRAVEO II target is not
// on this machine): splits a -c script into commands and words, with quotes, braces and backslashes.
using System.Text;

namespace OpenOcdStandIn;

static class TclScript
{
    /// <summary>
    /// Commands end at ';' or a new line outside quotes and braces. Substitution is not simulated:
    /// an unescaped '$' or '[' outside braces is refused, as the real Tcl would try to substitute it.
    /// </summary>
    public static List<List<string>> Parse(string script)
    {
        var commands = new List<List<string>>();
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        void EndWord() { if (inWord) words.Add(word.ToString()); word.Clear(); inWord = false; }
        void EndCommand() { EndWord(); if (words.Count > 0) commands.Add(words); words = []; }
        for (int index = 0; index < script.Length; index++)
        {
            char c = script[index];
            if (c is ';' or '\n') EndCommand();
            else if (char.IsWhiteSpace(c)) EndWord();
            else if (c == '#' && !inWord && words.Count == 0)
                while (index + 1 < script.Length && script[index + 1] != '\n') index++;
            else if (c is '"' or '{' && !inWord)
            {
                inWord = true;
                index = c == '"' ? Quoted(script, index + 1, word) : Braced(script, index + 1, word);
                if (index + 1 < script.Length && !char.IsWhiteSpace(script[index + 1]) && script[index + 1] != ';')
                    throw new FailureException($"extra characters after close-{(c == '"' ? "quote" : "brace")}");
            }
            else
            {
                inWord = true;
                if (c == '\\') index = Escape(script, index, word);
                else if (c is '$' or '[') throw new FailureException($"substitution is not supported by this stand-in: {script[index..]}");
                else word.Append(c);
            }
        }
        EndCommand();
        return commands;
    }

    private static int Quoted(string script, int index, StringBuilder word)
    {
        for (; index < script.Length; index++)
        {
            char c = script[index];
            if (c == '"') return index;
            if (c == '\\') index = Escape(script, index, word);
            else if (c is '$' or '[') throw new FailureException($"substitution is not supported by this stand-in: {script[index..]}");
            else word.Append(c);
        }
        throw new FailureException("missing \"");
    }

    private static int Braced(string script, int index, StringBuilder word)
    {
        for (int depth = 1; index < script.Length; index++)
        {
            char c = script[index];
            if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return index;
            word.Append(c);
        }
        throw new FailureException("missing close-brace");
    }

    private static int Escape(string script, int index, StringBuilder word)
    {
        if (index + 1 >= script.Length) { word.Append('\\'); return index; }
        char next = script[index + 1];
        word.Append(next switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => next });
        return index + 1;
    }
}
