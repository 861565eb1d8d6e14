// Stand-in for the EntityFrameworkCore.Sqlite.NodaTime package, written for this project.
// Covers only what Usage needs: Instant and LocalDate (and their nullable forms) stored as TEXT
// through value converters (LocalDate as yyyy-MM-dd, Instant as a fixed-width, sortable UTC
// timestamp with nine fraction digits), and the translation of LocalDate.Year / LocalDate.Month.

using System.Reflection;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NodaTime;
using NodaTime.Text;

namespace Microsoft.EntityFrameworkCore.Sqlite.NodaTime
{
    /// <summary>Text forms used for the NodaTime values stored in SQLite.</summary>
    public static class NodaTimeSqliteText
    {
        /// <summary>The SQLite store type of every NodaTime column.</summary>
        public const string StoreType = "TEXT";

        /// <summary><c>yyyy-MM-dd</c>.</summary>
        public static readonly LocalDatePattern LocalDatePattern = LocalDatePattern.Iso;

        /// <summary>Fixed width, so text order equals time order: always nine fraction digits.</summary>
        public static readonly InstantPattern InstantPattern
            = InstantPattern.CreateWithInvariantCulture("uuuu'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffff'Z'");

        /// <summary>Formats a date as <c>yyyy-MM-dd</c>.</summary>
        public static string Format(LocalDate value) => LocalDatePattern.Format(value);

        /// <summary>Formats an instant with <see cref="InstantPattern"/>.</summary>
        public static string Format(Instant value) => InstantPattern.Format(value);

        /// <summary>Parses a date stored as <c>yyyy-MM-dd</c>.</summary>
        public static LocalDate ParseLocalDate(string text) => LocalDatePattern.Parse(text).Value;

        /// <summary>Parses an instant stored with <see cref="InstantPattern"/> (or general ISO form).</summary>
        public static Instant ParseInstant(string text)
        {
            var result = InstantPattern.Parse(text);
            return result.Success ? result.Value : InstantPattern.ExtendedIso.Parse(text).Value;
        }
    }

    /// <summary>A TEXT mapping for a NodaTime type, with a value converter to string.</summary>
    public sealed class NodaTimeTextTypeMapping : RelationalTypeMapping
    {
        /// <summary>The mapping for <see cref="LocalDate"/>.</summary>
        public static readonly NodaTimeTextTypeMapping ForLocalDate = new(
            new ValueConverter<LocalDate, string>(
                v => NodaTimeSqliteText.Format(v),
                s => NodaTimeSqliteText.ParseLocalDate(s)));

        /// <summary>The mapping for <see cref="Instant"/>.</summary>
        public static readonly NodaTimeTextTypeMapping ForInstant = new(
            new ValueConverter<Instant, string>(
                v => NodaTimeSqliteText.Format(v),
                s => NodaTimeSqliteText.ParseInstant(s)));

        private NodaTimeTextTypeMapping(ValueConverter converter)
            : base(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(converter.ModelClrType, converter),
                NodaTimeSqliteText.StoreType,
                StoreTypePostfix.None,
                System.Data.DbType.String))
        {
        }

        private NodaTimeTextTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters)
        {
        }

        /// <inheritdoc />
        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new NodaTimeTextTypeMapping(parameters);

        /// <inheritdoc />
        /// <remarks>The value arrives here already converted to its provider form (a string).</remarks>
        protected override string GenerateNonNullSqlLiteral(object value)
        {
            var text = value as string ?? Converter!.ConvertToProvider(value) as string ?? string.Empty;
            return "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
        }
    }

    /// <summary>Supplies <see cref="NodaTimeTextTypeMapping"/> for Instant and LocalDate properties.</summary>
    public sealed class NodaTimeTypeMappingSourcePlugin : IRelationalTypeMappingSourcePlugin
    {
        /// <inheritdoc />
        public RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var clrType = mappingInfo.ClrType;
            if (clrType is null)
            {
                return null;
            }

            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            var storeTypeName = mappingInfo.StoreTypeName;
            if (storeTypeName is not null
                && !string.Equals(storeTypeName, NodaTimeSqliteText.StoreType, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (clrType == typeof(LocalDate))
            {
                return NodaTimeTextTypeMapping.ForLocalDate;
            }

            if (clrType == typeof(Instant))
            {
                return NodaTimeTextTypeMapping.ForInstant;
            }

            return null;
        }
    }

    /// <summary>Registers <see cref="NodaTimeMemberTranslator"/>.</summary>
    public sealed class NodaTimeMemberTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory) : IMemberTranslatorPlugin
    {
        /// <inheritdoc />
        public IEnumerable<IMemberTranslator> Translators { get; } = [new NodaTimeMemberTranslator(sqlExpressionFactory)];
    }

    /// <summary>Translates <c>LocalDate.Year</c> and <c>LocalDate.Month</c> to <c>CAST(strftime(...) AS INTEGER)</c>.</summary>
    public sealed class NodaTimeMemberTranslator(ISqlExpressionFactory sqlExpressionFactory) : IMemberTranslator
    {
        /// <inheritdoc />
        public SqlExpression? Translate(
            SqlExpression? instance,
            MemberInfo member,
            Type returnType,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (instance is null || member.DeclaringType != typeof(LocalDate))
            {
                return null;
            }

            var format = member.Name switch
            {
                nameof(LocalDate.Year) => "%Y",
                nameof(LocalDate.Month) => "%m",
                _ => null,
            };
            if (format is null)
            {
                return null;
            }

            var text = sqlExpressionFactory.Function(
                "strftime",
                [sqlExpressionFactory.Constant(format), instance],
                nullable: true,
                argumentsPropagateNullability: [false, true],
                typeof(string));

            return sqlExpressionFactory.Convert(text, returnType);
        }
    }
}
