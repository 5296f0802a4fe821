/*
 * Stand-in for Unity's Localization package: a LocalizedString holds its pattern (stand-in only:
 * given to the constructor) and formats it with the arguments.
 */
namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        private readonly string pattern;

        public LocalizedString(string pattern) { this.pattern = pattern; }

        public string GetLocalizedString(params object[] arguments)
        {
            return arguments.Length == 0 ? pattern : string.Format(pattern, arguments);
        }
    }
}
