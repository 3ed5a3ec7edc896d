using System.Text.RegularExpressions;

namespace wow.archive.filter
{
    /// <summary>
    /// Keeps the names in which the pattern, a regular expression, finds a match; case is ignored.
    /// </summary>
    public class RegexListFilter : ListFilter
    {
        public override bool Match(string name, string pattern)
        {
            return Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase);
        }
    }
}
