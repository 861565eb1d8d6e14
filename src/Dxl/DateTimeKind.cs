namespace Belroto.Audit.Usage.Dxl {

    /// <summary>
    /// What a <see cref="DateTime"/> holds.
    /// </summary>
    public enum DateTimeKind {
        DATE,
        TIME,
        /// <summary>
        /// Only this kind converts to an Instant in AsInstant; the other kinds give null.
        /// </summary>
        DATETIME,
        WILDCARD,
        KEYWORD
    }
}
