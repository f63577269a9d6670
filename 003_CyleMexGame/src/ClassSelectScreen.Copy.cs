using System.Text.RegularExpressions;

namespace CyleMex.Game
{
    public sealed partial class ClassSelectScreen
    {
        static readonly Regex BracketKey = new Regex(@"\[([^\]]+)\]", RegexOptions.CultureInvariant);

        // A HUD tooltip's text as the menu shows it: "{id}" names the bound input and a
        // bracketed key is spelt the way the keycaps spell it ("[lclick]" reads "[LMB]").
        private static string MenuCopy(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return BracketKey.Replace(KeyLabels.Expand(text), m => "[" + KeyCap.KeyName(m.Groups[1].Value) + "]");
        }
    }
}
