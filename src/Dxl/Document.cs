/*
 * Holds a loaded document as a dictionary of named items, each carrying one of a family of typed
 * values behind IValue. Callers look items up through the extension methods, which lowercase the
 * key to match how items are stored. They then read the value through type-checked helpers that
 * return null, 0 or false for the wrong type instead of throwing. Each value class overrides only
 * the accessors and AppendValue overloads for its own kind, and the rest throw
 * InvalidOperationException from BaseValue. Comparison first orders by value class; scalars then
 * expand into one-element lists so the list classes hold the element-by-element logic.
 */
using NodaTime;

namespace Belroto.Audit.Usage.Dxl
{
    /// <summary>
    /// Keys use the default case-sensitive string comparison, so entries are stored and looked up
    /// by lowercased name.
    /// </summary>
    public class Document : Dictionary<string, Item>
    {
        public Document()
        {
        }

        /// <summary>
        /// Copies the entries; the Item objects themselves are shared with the source.
        /// </summary>
        public Document(Document doc) : base(doc)
        {
        }
    }

    public class Item
    {
        public Item(string displayName, IValue value = null)
        {
            DisplayName = displayName;
            Value = value;
        }

        /// <summary>
        /// Keeps its original casing; only the dictionary key is lowercased.
        /// </summary>
        public string DisplayName { get; set; }

        public IValue Value { get; set; }

        public bool IsAuthors { get; set; }
    }

    public static class DocumentExtensions
    {
        public static string GetItemValueString(this Document doc, string key)
        {
            // Returns the first text entry. It returns null when the item is missing, has no
            // value, or is neither text nor a text list. Note-reference values such as $REF are
            // not text and also yield null.
            return doc.GetValueOrDefault(key.ToLower())?.Value?.AsTextNoConvert() ?? null;
        }

        public static double GetItemValueNumber(this Document doc, string key)
        {
            // Missing or non-number items yield 0, the same result as a stored zero.
            return doc.GetValueOrDefault(key.ToLower())?.Value?.AsNumber() ?? 0;
        }

        public static bool GetItemValueBool(this Document doc, string key)
        {
            return doc.GetValueOrDefault(key.ToLower())?.Value?.AsBool() ?? false;
        }

        public static string GetItemValueTextList(this Document doc, string key, string separator)
        {
            var value = doc.GetValueOrDefault(key.ToLower())?.Value;
            if (value == null)
                return null;
            // Joins every entry; for example, a and b with separator ; give a;b. Values that are
            // neither text nor a text list yield null.
            if (value.Type == DataType.TEXT || value.Type == DataType.TEXTLIST)
                return string.Join(separator, value.Text);
            return null;
        }

        public static Instant? GetItemValueInstant(this Document doc, string key)
        {
            // Null unless the value is a date or date list whose first entry has kind DATETIME.
            return doc.GetValueOrDefault(key.ToLower())?.Value?.AsInstant();
        }
    }

    /// <summary>
    /// Fills DateTime1, then DateTime2; a third value throws.
    /// </summary>
    public class DateTimePair
    {
        public DateTime DateTime1 { get; private set; }
        public DateTime DateTime2 { get; private set; }

        public void AppendValue(DateTime dt)
        {
            // A slot holding the default value counts as empty, so the next value fills it.
            if (DateTime1 == default)
            {
                DateTime1 = dt;
                return;
            }

            if (DateTime2 == default)
            {
                DateTime2 = dt;
                return;
            }

            throw new InvalidOperationException("Attempt to assign too many values to DateTimePair");
        }
    }

    public abstract class BaseValue : IValue
    {
        public abstract DataType Type { get; }

        /// <summary>
        /// Keeps the upper byte of the type code. For example, a type of 0x0501 would give class
        /// 0x0500, so types differing only in the low byte compare within one class.
        /// </summary>
        public DataClass Class => (DataClass)((int)Type & 0xFF00);

        /// <summary>
        /// Each accessor throws unless a subclass overrides it for its own kind.
        /// </summary>
        public virtual string[] Text => throw new InvalidOperationException();

        public virtual double[] Number => throw new InvalidOperationException();

        public virtual DateTime[] DateTime => throw new InvalidOperationException();

        public virtual DateTimePair[] DateTimePair => throw new InvalidOperationException();

        public virtual string[] NoteRef => throw new InvalidOperationException();

        public string IdRef { get; set; }

        public virtual void AppendValue(string value)
        {
            throw new InvalidOperationException();
        }

        public virtual void AppendValue(double value)
        {
            throw new InvalidOperationException();
        }

        public virtual void AppendValue(DateTime value)
        {
            throw new InvalidOperationException();
        }

        public virtual void AppendValue(DateTimePair value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Scalars override this to return a one-element list; list values return themselves.
        /// </summary>
        public virtual IValue Expand()
        {
            return this;
        }

        /// <summary>
        /// Lists override this to split into one scalar per entry; other values return themselves
        /// alone.
        /// </summary>
        public virtual IList<IValue> Explode()
        {
            return [this];
        }

        /// <summary>
        /// Different classes are ordered by the difference of their class codes. Within a class the
        /// subclass compares contents, and partialMatch is only passed through to text comparison.
        /// </summary>
        public virtual int CompareTo(IValue other, bool partialMatch)
        {
            if (Class != other.Class)
            {
                return (int)Class - (int)other.Class;
            }

            return CompareHelper(other, partialMatch);
        }

        /// <summary>
        /// Types without an override compare equal to anything of their class.
        /// </summary>
        internal virtual int CompareHelper(IValue other, bool partialMatch)
        {
            return 0;
        }
    }

    public class TextValue : BaseValue
    {
        private readonly string value;
        public static readonly TextValue EMPTY = new TextValue("");

        public TextValue(string value)
        {
            this.value = value;
        }

        public override DataType Type => DataType.TEXT;

        public override string[] Text => [value];

        public override IValue Expand()
        {
            return new TextListValue(value);
        }

        /// <summary>
        /// Compares as a one-element list; for example, a against a and b gives -1 from the length
        /// difference.
        /// </summary>
        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            return ((TextListValue)this.Expand()).CompareHelper(other, partialMatch);
        }
    }

    public class TextListValue(params string[] values) : BaseValue
    {
        private readonly List<string> values = new List<string>(values);

        public override DataType Type => DataType.TEXTLIST;

        public override string[] Text => values.ToArray();

        public override void AppendValue(string value)
        {
            values.Add(value);
        }

        public override IList<IValue> Explode()
        {
            var outVal = new List<IValue>();

            foreach (string val in values)
            {
                outVal.Add(new TextValue(val));
            }

            return outVal;
        }

        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            // Entries are compared pairwise through StringCompareTo up to the shorter length, and
            // the first difference decides.
            for (int i = 0; i < Math.Min(Text.Length, other.Text.Length); ++i)
            {
                int compare = Util.NotesUtils.StringCompareTo(Text[i], other.Text[i], partialMatch);
                if (compare != 0)
                {
                    return compare;
                }
            }

            // When the shared prefix is equal, the shorter list sorts first.
            return Text.Length - other.Text.Length;
        }
    }

    class NumberValue(double value) : BaseValue
    {
        public override DataType Type => DataType.NUMBER;

        public override double[] Number => [value];

        public override IValue Expand()
        {
            return new NumberListValue(value);
        }

        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            return ((NumberListValue)this.Expand()).CompareHelper(other, partialMatch);
        }
    }

    public class NumberListValue(params double[] values) : BaseValue
    {
        private readonly List<double> values = new List<double>(values);

        public override DataType Type => DataType.NUMBERRANGE;

        public override double[] Number => values.ToArray();

        public override void AppendValue(double value)
        {
            values.Add(value);
        }

        public override IList<IValue> Explode()
        {
            var outVal = new List<IValue>();

            foreach (var val in values)
            {
                outVal.Add(new NumberValue(val));
            }

            return outVal;
        }

        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            // NaN sorts after any number and equals another NaN; otherwise the sign of the
            // difference decides. Example: [1, NaN] against [1, 2] ties on the first entries, then
            // NaN against 2 gives 1.
            for (int i = 0; i < Math.Min(Number.Length, other.Number.Length); ++i)
            {
                int compare;
                if (Double.IsNaN(Number[i]))
                {
                    compare = Double.IsNaN(other.Number[i]) ? 0 : 1;
                }
                else if (Double.IsNaN(other.Number[i]))
                {
                    compare = -1;
                }
                else
                {
                    compare = Math.Sign(Number[i] - other.Number[i]);
                }

                if (compare != 0)
                {
                    return compare;
                }
            }

            return Number.Length - other.Number.Length;
        }
    }

    public class DateTimeValue(DateTime value) : BaseValue
    {
        public override DataType Type => DataType.TIME;

        public override DateTime[] DateTime => [value];

        public override IValue Expand()
        {
            return new DateTimeListValue(value);
        }

        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            return ((DateTimeListValue)this.Expand()).CompareHelper(other, partialMatch);
        }
    }

    public class DateTimeListValue(params DateTime[] values) : BaseValue
    {
        private readonly List<DateTime> values = new List<DateTime>(values);
        /// <summary>
        /// Pairs are kept apart from single dates; DateTime and Explode report only the single
        /// dates.
        /// </summary>
        private readonly List<DateTimePair> pairValues = new List<DateTimePair>();

        public override DataType Type => DataType.TIMERANGE;

        public override DateTime[] DateTime => values.ToArray();

        public override DateTimePair[] DateTimePair => pairValues.ToArray();

        public override void AppendValue(DateTime value)
        {
            values.Add(value);
        }

        public override void AppendValue(DateTimePair value)
        {
            pairValues.Add(value);
        }

        public override IList<IValue> Explode()
        {
            var outVal = new List<IValue>();

            foreach (var val in values)
            {
                outVal.Add(new DateTimeValue(val));
            }

            return outVal;
        }

        internal override int CompareHelper(IValue other, bool partialMatch)
        {
            for (int i = 0; i < Math.Min(this.DateTime.Length, other.DateTime.Length); ++i)
            {
                // Starts at 1, so a date that is neither less nor equal by the Notes rules counts
                // as greater.
                int compare = 1;
                if (Belroto.Audit.Usage.Dxl.DateTime.NotesLessThan(this.DateTime[i], other.DateTime[i]))
                {
                    compare = -1;
                }
                else if (Belroto.Audit.Usage.Dxl.DateTime.NotesEquals(this.DateTime[i], other.DateTime[i]))
                {
                    compare = 0;
                }

                if (compare != 0)
                {
                    return compare;
                }
            }

            // Pairs are compared only when the single dates tie entirely and their counts match.
            if (this.DateTime.Length != other.DateTime.Length)
            {
                return this.DateTime.Length - other.DateTime.Length;
            }

            // Expand is used because a scalar date value has no pair accessor. Its expansion is a
            // list with no pairs, while a list expands to itself.
            var otherPairs = other.Expand().DateTimePair;
            for (int i = 0; i < Math.Min(pairValues.Count, otherPairs.Length); ++i)
            {
                // Each pair is compared as a two-entry date list, start first, then end.
                int compare = new DateTimeListValue(pairValues[i].DateTime1, pairValues[i].DateTime2)
                    .CompareHelper(new DateTimeListValue(otherPairs[i].DateTime1, otherPairs[i].DateTime2), partialMatch);
                if (compare != 0)
                {
                    return compare;
                }
            }

            // When the leading pairs are equal, fewer pairs sort first.
            return pairValues.Count - otherPairs.Length;
        }
    }

    class UnavailableValue : BaseValue
    {
        public override DataType Type => DataType.UNAVAILABLE;

        /// <summary>
        /// Reports an empty string as text. The text extension methods still return null for it,
        /// because its type is not text.
        /// </summary>
        public override string[] Text => [""];
    }

    class InvalidOrUnknownValue : BaseValue
    {
        public override DataType Type => DataType.INVALID_OR_UNKNOWN;

        public override string[] Text => [""];
    }

    public class RichTextValue(string value) : BaseValue
    {
        public override DataType Type => DataType.RICHTEXT;

        /// <summary>
        /// Holds the serialized markup copied by the loader.
        /// </summary>
        public override string[] Text => [value];
    }

    class ErrorValue(string value) : BaseValue
    {
        public override DataType Type => DataType.ERROR;

        public override string[] Text => [value];
    }

    public class NoteRefListValue(params string[] values) : BaseValue
    {
        private readonly List<string> values = new List<string>(values);

        public override DataType Type => DataType.NOTEREFLIST;

        /// <summary>
        /// Entries are exposed only through NoteRef, not through Text.
        /// </summary>
        public override string[] NoteRef => values.ToArray();

        public override void AppendValue(string value)
        {
            values.Add(value);
        }
    }

    public class HtmlValue(string value) : BaseValue
    {
        /// <summary>
        /// Reports the text type, so type-checked readers treat it as text, but it takes no
        /// appended values.
        /// </summary>
        public override DataType Type => DataType.TEXT;

        public override string[] Text => [value];
    }

    public static class ValueExtensions
    {
        public static string AsTextNoConvert(this IValue value)
        {
            if (value.Type == DataType.TEXT || value.Type == DataType.TEXTLIST)
            {
                // Only the first entry is read.
                return value.Text[0];
            }

            return null;
        }

        public static double AsNumber(this IValue value)
        {
            if (value.Type == DataType.NUMBER || value.Type == DataType.NUMBERRANGE)
            {
                return value.Number[0];
            }

            return 0;
        }

        public static bool AsBool(this IValue value)
        {
            if (value.Type == DataType.NUMBER || value.Type == DataType.NUMBERRANGE)
            {
                return 0 != value.Number[0];
            } 
            else if (value.Type == DataType.TEXT || value.Type == DataType.TEXTLIST)
            {
                // Only the exact string 1 is true; for example, true or yes give false. Numbers
                // are true when non-zero.
                return "1" == value.Text[0];
            }
            return false;
        }

        public static Instant? AsInstant(this IValue value)
        {
            if (value.Type == DataType.TIME || value.Type == DataType.TIMERANGE)
            {
                // Only the first entry counts, and only when its kind is DATETIME; other kinds
                // give null.
                if (value.DateTime[0].Kind == DateTimeKind.DATETIME)
                {
                    return value.DateTime[0].Instant;
                }
            }

            return null;
        }
    }
}
