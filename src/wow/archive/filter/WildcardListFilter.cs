using System.Text.RegularExpressions;

namespace wow.archive.filter
{
    /// <summary>
    /// Keeps the names that the whole pattern matches, '*' standing for any run of characters and
    /// '?' for one; case is ignored and an empty pattern keeps every name.
    /// </summary>
    public class WildcardListFilter : ListFilter
    {
        public override bool Match(string name, string pattern)
        {
            if (pattern.Length == 0)
                return true;
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
