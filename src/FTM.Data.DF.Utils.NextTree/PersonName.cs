using System;

namespace FTM.Data.DF.Utils.NextTree
{
    /// <summary>
    /// A name fact's text, "Given /Family/ Suffix" as GEDCOM writes names.
    /// </summary>
    public class PersonName
    {
        public PersonName(string nameFactText)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }

        public string GivenName { get; }

        public string FamilyName { get; }

        public string NameSuffix { get; }

        public string FullName { get; }

        public string FullNameReversed { get; }
    }
}
