/*
 * Abstract user filter with one concrete form, a case-insensitive name match; XmlInclude lets
 * XmlSerializer write and read UserNameFilter where the base type is declared.
 */
using Belroto.Audit.Usage.Core.Catalog;
using System.Xml.Serialization;

namespace Belroto.Audit.Usage.Core.Filter
{
    [XmlInclude(typeof(UserNameFilter))]
    public abstract class UserFilterBase
    {
        public abstract string FormattedName { get; }

        public abstract bool IsMatch(User user);
    }

    public class UserNameFilter : UserFilterBase
    {
        public override string FormattedName => $"Activity by <Bold>{Name}</Bold>";

        public required string Name { get; set; }

        public override bool IsMatch(User user) => user.Name.Equals(Name, StringComparison.OrdinalIgnoreCase);
    }
}
