using System.Linq;
using System.Text.RegularExpressions;

namespace FTM.Data.DF.Utils.NextTree
{
    /// <summary>
    /// A name fact's text, "Given /Family/ Suffix" as GEDCOM writes names. Text without slashes is
    /// all given name; a missing part is empty.
    /// </summary>
    public class PersonName
    {
        private static readonly Regex Parts = new Regex("^([^/]*)(?:/([^/]*)/?(.*))?$", RegexOptions.Singleline);

        public PersonName(string nameFactText)
        {
            var match = Parts.Match(nameFactText ?? string.Empty);
            GivenName = match.Groups[1].Value.Trim();
            FamilyName = match.Groups[2].Value.Trim();
            NameSuffix = match.Groups[3].Value.Trim();
            FullName = Join(" ", GivenName, FamilyName, NameSuffix);
            FullNameReversed = Join(", ", FamilyName, Join(" ", GivenName, NameSuffix));
        }

        public string GivenName { get; }

        public string FamilyName { get; }

        public string NameSuffix { get; }

        /// <summary>
        /// "John Smith Jr".
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// "Smith, John Jr".
        /// </summary>
        public string FullNameReversed { get; }

        private static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(p => p.Length > 0));
        }
    }
}
