namespace Belroto.Audit.Usage.Core.Filter
{
    /// <summary>
    /// A standing filter as the Filters dialog lists it.
    /// </summary>
    public interface IFilterViewModel
    {
        string FormattedName { get; }

        /// <summary>
        /// Heading the Filters dialog groups this filter under.
        /// </summary>
        string Group { get; }

        Task DeleteAsync();
    }
}
