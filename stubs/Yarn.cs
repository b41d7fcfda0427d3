// Stand-in for Yarn Spinner: a dialogue line with its substitutions, a dialogue runner that gives
// the game a line's text from the English lines it holds, and the expansion of the [select] and
// [plural] format functions, with English plural rules.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Yarn
{
    public static class Dialogue
    {
        // [select value="v" v="text" other="text"] and [plural value="n" one="text" other="text"];
        // % in the chosen text stands for the value.
        public static string ExpandFormatFunctions(string input, string localeCode) =>
            Regex.Replace(input, @"\[(select|plural)((?:\s+\w+=""[^""]*"")+)\s*\]", m =>
            {
                var a = Regex.Matches(m.Groups[2].Value, @"(\w+)=""([^""]*)""")
                    .ToDictionary(x => x.Groups[1].Value, x => x.Groups[2].Value);
                var value = a["value"];
                var key = m.Groups[1].Value == "select" ? value
                    : double.Parse(value, CultureInfo.InvariantCulture) == 1 ? "one" : "other";
                return (a.TryGetValue(key, out var text) || a.TryGetValue("other", out text) ? text : "").Replace("%", value);
            });
    }
}

namespace Yarn.Unity
{
    public class Line
    {
        public string ID;
        public string[] Substitutions = new string[0];
    }

    public class DialogueRunner : MonoBehaviour
    {
        public string textLanguage;
        // The game's English lines by line id.
        public Dictionary<string, string> lines = new Dictionary<string, string>();

        // What the dialogue view calls for a line's text.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedText(Line line)
        {
            var text = lines.TryGetValue(line.ID, out var t) ? t : line.ID;
            for (int i = 0; i < line.Substitutions.Length; i++) text = text.Replace("{" + i + "}", line.Substitutions[i]);
            return Dialogue.ExpandFormatFunctions(text, textLanguage);
        }
    }
}
