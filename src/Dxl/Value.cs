namespace Belroto.Audit.Usage.Dxl
{
    /// <summary>
    /// Data types of item values, as the Notes C API numbers them (TYPE_*).
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Each value is a DataClass in the high byte plus an index in the low byte, e.g. TEXTLIST
        /// = (5 &lt;&lt; 8) + 1 = 1281.
        /// </summary>
        INVALID_OR_UNKNOWN = DataClass.NOCOMPUTE + 0,
        RICHTEXT = DataClass.NOCOMPUTE + 1,
        NOTEREFLIST = DataClass.NOCOMPUTE + 4,
        ERROR = DataClass.ERROR + 0,
        UNAVAILABLE = DataClass.UNAVAILABLE + 0,
        NUMBER = DataClass.NUMBER + 0,
        NUMBERRANGE = DataClass.NUMBER + 1,
        TIME = DataClass.TIME + 0,
        TIMERANGE = DataClass.TIME + 1,
        TEXT = DataClass.TEXT + 0,
        TEXTLIST = DataClass.TEXT + 1,
    }

    /// <summary>
    /// Classes of data types, the high byte of a <see cref="DataType"/> (CLASS_*).
    /// </summary>
    public enum DataClass
    {
        /// <summary>
        /// Shifting by 8 leaves the low byte free for the type index, so masking a DataType with
        /// 0xFF00 yields its class.
        /// </summary>
        NOCOMPUTE = 0 << 8,
        ERROR = 1 << 8,
        UNAVAILABLE = 2 << 8,
        NUMBER = 3 << 8,
        TIME = 4 << 8,
        TEXT = 5 << 8,
    }

    public interface IValue
    {
        DataType Type { get; }

        DataClass Class { get; }

        string[] Text { get; }

        double[] Number { get; }

        DateTime[] DateTime { get; }

        DateTimePair[] DateTimePair { get; }

        string[] NoteRef { get; }

        string IdRef { get; set; }

        void AppendValue(string value);

        void AppendValue(double value);

        void AppendValue(DateTime value);

        void AppendValue(DateTimePair value);

        IValue Expand();

        IList<IValue> Explode();

        int CompareTo(IValue other, bool partialMatch);
    }
}
