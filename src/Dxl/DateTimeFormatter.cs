/*
 * Turns a set of display attributes into three NodaTime text patterns, for date, time and combined
 * date-time, and uses them to format and parse DateTime values. The attributes come from a
 * datetimeformat XML element, an XmlReader on one, a compact format code, a copied dictionary or
 * defaults. Each constructor fills the dictionary before assigning CultureInfo, whose setter
 * builds the patterns. Format picks a pattern by the value's Kind; Parse tries the combined, date
 * and time patterns in turn, then falls back to a wildcard. Patterns are rebuilt only when
 * CultureInfo is set, so edits made through Attributes apply only after a later CultureInfo
 * assignment.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NodaTime;
using NodaTime.Text;

namespace Belroto.Audit.Usage.Dxl {
    public class DateTimeFormatter {

        public static DateTimeFormatter Default {
            get {
                // Returns a fresh instance on every read, so changes to one never carry over to
                // the next.
                return new DateTimeFormatter();
            }
        }

        public string Format(DateTime value) {
            return Format(value, DateTimeZoneProviders.Bcl.GetSystemDefault());
        }

        public string Format(DateTime value, DateTimeZone tz) {
            switch (value.Kind) {
                case DateTimeKind.DATE:
                    return ldp.Format(value.Date);

                case DateTimeKind.TIME:
                    return ltp.Format(value.Time);

                // The instant is shown as local wall time in tz; the offset itself is not written.
                case DateTimeKind.DATETIME:
                    var instant = value.Instant;
                    var zoned = new ZonedDateTime(instant, tz);

                    return ldtp.Format(zoned.LocalDateTime);

                // Keywords and wildcards format as an empty string.
                default:
                    return "";
            }
        }

        /// <summary>
        /// The combined pattern is tried first, so text it accepts comes back as a date-time even
        /// if the date or time pattern would also match. Local values resolve in the system default
        /// zone, leniently across gaps and overlaps.
        /// </summary>
        public DateTime Parse(string value) {
            var dt = ldtp.Parse(value);
            if (dt.Success) {
                var zoned = dt.Value.InZoneLeniently(DateTimeZoneProviders.Bcl.GetSystemDefault());
                return new DateTime(zoned.ToInstant());
            }

            var d = ldp.Parse(value);
            if (d.Success) {
                return new DateTime(d.Value);
            }

            var t = ltp.Parse(value);
            if (t.Success) {
                return new DateTime(t.Value);
            }

            return new DateTime();
        }

        /// <summary>
        /// The pattern fields are null only until the CultureInfo setter runs BuildPatterns, which
        /// every constructor does last.
        /// </summary>
        private NodaTime.Text.LocalDatePattern? ldp;

        private NodaTime.Text.LocalTimePattern? ltp;

        private NodaTime.Text.LocalDateTimePattern? ldtp;

        private CultureInfo? cultureInfo;

        /// <summary>
        /// Keys are case-sensitive and read through the private properties below, each with its own
        /// fallback for an absent key.
        /// </summary>
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        /// <summary>
        /// Defaults for the element, reader and parameterless constructors; the string and
        /// dictionary constructors do not use them.
        /// </summary>
        private void SetDefaultAttributes() {
            attributes["show"] = "datetime";
            attributes["preference"] = "usersetting";
            attributes["date"] = "yearmonthday";
        }

        /// <summary>
        /// Element attributes overwrite defaults by local name, so any namespace prefix is dropped
        /// and a later attribute with the same local name wins.
        /// </summary>
        public DateTimeFormatter(XElement element) {
            if (element.Name.LocalName != "datetimeformat") {
                throw new System.ArgumentException("Expected datetimeformat element", element.Name.LocalName);
            }

            SetDefaultAttributes();

            foreach (var a in element.Attributes()) {
                attributes[a.Name.LocalName] = a.Value;
            }

            CultureInfo = CultureInfo.CurrentCulture;
        }

        public DateTimeFormatter(XmlReader rdr) {
            // rdr.Name includes any prefix, so a prefixed element is rejected. After the loop the
            // reader is left on the last attribute, not on the element.
            if (rdr.Name != "datetimeformat") {
                throw new System.ArgumentException("Expected datetimeformat element", rdr.Name);
            }

            SetDefaultAttributes();
            for (var notEmpty = rdr.MoveToFirstAttribute(); notEmpty; notEmpty = rdr.MoveToNextAttribute()) {
                attributes[rdr.Name] = rdr.Value;
            }

            CultureInfo = CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Codes are matched after uppercasing: S0 means date only, S1 time only, otherwise both;
        /// D2 means month-day, D3 year-month, otherwise full date. S0 wins over S1 and D2 over D3.
        /// Preference "user" keeps culture-derived formats, since only "custom" selects the custom
        /// builders.
        /// </summary>
        public DateTimeFormatter(string format) {
            format = format.ToUpper();

            if (format.Contains("S0")) {
                attributes["show"] = "date";
            }
            else if (format.Contains("S1")) {
                attributes["show"] = "time";
            }
            else {
                attributes["show"] = "datetime";
            }

            if (format.Contains("D2")) {
                attributes["date"] = "monthday";
            }
            else if (format.Contains("D3")) {
                attributes["date"] = "yearmonth";
            }
            else {
                attributes["date"] = "yearmonthday";
            }

            attributes["preference"] = "user";

            CultureInfo = CultureInfo.CurrentCulture;
        }

        public DateTimeFormatter() {
            SetDefaultAttributes();
            CultureInfo = CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Copies the dictionary, so later changes to the caller's dictionary do not affect this
        /// formatter; no defaults are merged in.
        /// </summary>
        internal DateTimeFormatter(IDictionary<string, string> attributes) {
            this.attributes = new Dictionary<string, string>(attributes);
            CultureInfo = System.Globalization.CultureInfo.CurrentCulture;
        }

        public CultureInfo CultureInfo {
            get {
                return this.cultureInfo!;
            }

            [MemberNotNull(nameof(cultureInfo), nameof(ldp), nameof(ltp), nameof(ldtp))]
            set {
                this.cultureInfo = value;
                BuildPatterns();
            }
        }

        internal IDictionary<string, string> Attributes { get { return attributes; } }

        [MemberNotNull(nameof(ldp), nameof(ltp), nameof(ldtp))]
        private void BuildPatterns() {
            // Both parts are built even when only one is shown, because Format and Parse use ldp
            // and ltp whatever show says.
            var dateFormat = BuildDateFormat();
            var timeFormat = BuildTimeFormat();

            var df = "";
            // The date is included when show mentions date or mentions neither. With show
            // "datetime", a date format "yyyy/MM/dd" and a time format "HH:mm", the combined
            // pattern is "yyyy/MM/dd HH:mm"; show "time" gives only the time format.
            if (IsShowDate || !IsShowTime) {
                df = dateFormat;
            }

            if (IsShowTime) {
                if (!string.IsNullOrEmpty(df)) {
                    df += " ";
                }
                df += timeFormat;
            }

            // Create throws for a format NodaTime cannot accept, and that exception surfaces from
            // the constructor or the CultureInfo setter.
            ldp = NodaTime.Text.LocalDatePattern.Create(dateFormat, CultureInfo);
            ltp = NodaTime.Text.LocalTimePattern.Create(timeFormat, CultureInfo);
            ldtp = NodaTime.Text.LocalDateTimePattern.Create(df, CultureInfo);
        }

        private string BuildDateFormat() {
            if (IsCustomPreference) {
                return BuildCustomDateFormat();
            }
            else {
                return GetUserDateFormat();
            }
        }

        private string BuildTimeFormat() {
            if (IsCustomPreference) {
                return BuildCustomTimeFormat();
            }
            else {
                return GetUserTimeFormat();
            }
        }

        /// <summary>
        /// Substring tests, so "datetime" counts as showing both date and time.
        /// </summary>
        bool IsShowDate { get { return attributes.GetValueOrDefault("show")?.Contains("date") ?? false; } }

        bool IsShowTime { get { return attributes.GetValueOrDefault("show")?.Contains("time") ?? false; } }

        /// <summary>
        /// Only the exact value "custom" selects the attribute-driven date format. Anything else,
        /// including "user" and "usersetting", uses the culture.
        /// </summary>
        bool IsCustomPreference { get { return attributes.GetValueOrDefault("preference")?.Equals("custom") ?? false; } }

        /// <summary>
        /// The "date" attribute picks which parts appear (for example yearmonth), while
        /// "dateformat" below picks their order.
        /// </summary>
        string DateType { get { return attributes.GetValueOrDefault("date") ?? ""; } }

        string TimeType { get { return attributes.GetValueOrDefault("time") ?? ""; } }

        string DateFormat { get { return attributes.GetValueOrDefault("dateformat") ?? ""; } }

        string DayFormat { get { return attributes.GetValueOrDefault("dayformat") ?? ""; } }

        string MonthFormat { get { return attributes.GetValueOrDefault("monthformat") ?? ""; } }

        string YearFormat { get { return attributes.GetValueOrDefault("yearformat") ?? ""; } }

        string WeekdayFormat { get { return attributes.GetValueOrDefault("weekdayformat") ?? ""; } }

        /// <summary>
        /// Separators go after the first part, between the second and third, and before the fourth.
        /// The defaults apply only when the attribute is absent.
        /// </summary>
        string DateSeparator1 { get { return attributes.GetValueOrDefault("dateseparator1") ?? " "; } }

        string DateSeparator2 { get { return attributes.GetValueOrDefault("dateseparator2") ?? "/"; } }

        string DateSeparator3 { get { return attributes.GetValueOrDefault("dateseparator3") ?? "/"; } }

        private string ResolveDayFormat() {
            // %d marks a one-letter pattern as a custom day specifier rather than a standard
            // pattern.
            return DayFormat switch {
                "onedigitday" => "%d",
                "twodigitday" => "dd",
                // This finction cannot return nullable strings but should never be called in this state.
                // Skipping this confirms with observed behavior
                _ =>
                    throw new System.InvalidOperationException("Invalid custom day format '" + DayFormat + "'")
            };
        }

        private string ResolveMonthFormat() {
            return MonthFormat switch {
                "onedigitmonth" => "%M",
                "twodigitmonth" => "MM",
                "shortname" => "MMM",
                "fullname" => "MMMM",
                // This finction cannot return nullable strings but should never be called in this state.
                // Skipping this confirms with observed behavior
                _ =>
                    throw new System.InvalidOperationException("Invalid custom month format '" + MonthFormat + "'")
            };
        }

        private string ResolveYearFormat() {
            // All epoch-name variants fall back to a four-digit year.
            return YearFormat switch {
                "twodigityear" => "yy",
                "fourdigityear" => "yyyy",
                "oneletterepochnameonedigityear" or
                "oneletterepochnametwodigityear" or
                "shortepochnameonedigityear" or
                "shortepochnametwodigityear" or
                "fullepochnameonedigityear" or
                "fullepochnametwodigityear" => "yyyy",
                // This finction cannot return nullable strings but should never be called in this state.
                // Skipping this confirms with observed behavior
                _ =>
                    throw new System.InvalidOperationException("Invalid custom year format '" + YearFormat + "'")
            };
        }

        private string ResolveWeekdayFormat() {
            return WeekdayFormat switch {
                "shortname" => "ddd",
                "fullname" => "dddd",
                "shortnameparens" => "(ddd)",
                "fullnameparens" => "(dddd)",
                // This finction cannot return nullable strings but should never be called in this state.
                // Skipping this confirms with observed behavior
                _ =>
                    throw new System.InvalidOperationException("Invalid custom weekday format '" + WeekdayFormat + "'")
            };
        }

        /// <summary>
        /// Joins up to four parts and skips nulls. f1 is always followed by separator 1; separator
        /// 2 goes between f2 and f3 only when f2 exists; separator 3 goes before f4 only when f2 or
        /// f3 exists. With default separators, "yyyy", "MM", "dd" and "ddd" give "yyyy MM/dd/ddd".
        /// </summary>
        private string AssembleDateFormats(string? f1, string? f2, string? f3, string? f4) {
            var sb = new StringBuilder();
            var separator3 = false;

            if (f1 != null) {
                sb.Append(f1);
                sb.Append(DateSeparator1);
            }

            if (f2 != null) {
                sb.Append(f2);
                separator3 = true;
            }

            if (f3 != null) {
                if (separator3) {
                    sb.Append(DateSeparator2);
                }

                sb.Append(f3);

                // In yearmonthdayweekday order the separator is appended here and the flag
                // cleared, so the f4 block does not add a second one.
                if (DateFormat == "yearmonthdayweekday" && f4 != null) {
                    sb.Append(DateSeparator3);
                    separator3 = false;
                }
                else {
                    separator3 = true;
                }
            }

            if (f4 != null) {
                if (separator3) {
                    sb.Append(DateSeparator3);
                }
                sb.Append(f4);
            }

            return sb.ToString();
        }

        private string BuildCustomDateFormat() {
            // All four parts are resolved up front. So dayformat, monthformat, yearformat and
            // weekdayformat must each hold a known value, even for date types that omit some of
            // them, or an InvalidOperationException is thrown.
            var df = new string?[4] {
                ResolveDayFormat(), ResolveMonthFormat(), ResolveYearFormat(), ResolveWeekdayFormat()
            };

            // Multi-part types null out unused parts and jump to the shared ordering case.
            // Example: yearmonthday with dateformat weekdaymonthdayyear, two-digit day and month
            // and a four-digit year uses order 3,1,0,2, which gives null, MM, dd, yyyy and then
            // "MM/dd/yyyy".
            switch (DateType) {
                case "yearmonthday":
                    df[3] = null;
                    goto case "weekdaymonthdayyear";
                case "weekdaymonthday":
                    df[2] = null;
                    goto case "weekdaymonthdayyear";
                case "yearmonth":
                    df[0] = null;
                    df[3] = null;
                    goto case "weekdaymonthdayyear";
                case "monthday":
                    df[2] = null;
                    df[3] = null;
                    goto case "weekdaymonthdayyear";
                case "year":
                    return df[2]!;
                case "month":
                    return df[1]!;
                case "weekday":
                    return df[3]!;
                case "day":
                    return df[0]!;
                case "weekdaymonthdayyear": {
                        // Each array lists the df indexes, day 0, month 1, year 2 and weekday 3,
                        // in output order.
                        int[] order = DateFormat switch {
                            "weekdaydaymonthyear" => new int[] { 3, 0, 1, 2 },
                            "weekdaymonthdayyear" => new int[] { 3, 1, 0, 2 },
                            "yearmonthdayweekday" => new int[] { 2, 1, 0, 3 },
                            // This finction cannot return nullable strings but should never be called in this state.
                            // Skipping this confirms with observed behavior
                            _ =>
                            throw new System.InvalidOperationException($"Invalid custom date format '{DateFormat}'")
                        };
                        return AssembleDateFormats(df[order[0]], df[order[1]], df[order[2]], df[order[3]]);
                    }

                default:
                    throw new System.InvalidOperationException("Invalid custom date show format '" + DateType + "'");
            }
        }

        /// <summary>
        /// Takes field order from the culture's short date pattern and weekday placement from its
        /// long date pattern, but always emits fixed widths. IndexOf returns -1 for a missing
        /// letter, which makes that letter count as first. A short pattern "M/d/yyyy" with
        /// separator "/" turns yearmonthday into "MM/dd/yyyy".
        /// </summary>
        private string GetUserDateFormat() {
            var shortDatePattern = CultureInfo.DateTimeFormat.ShortDatePattern;
            var longDatePattern = CultureInfo.DateTimeFormat.LongDatePattern;

            var isYearFirst = shortDatePattern.IndexOf('y') < shortDatePattern.IndexOf('d');
            var isMonthBeforeDay = shortDatePattern.IndexOf('M') < shortDatePattern.IndexOf('d');
            var isWeekdayLast = longDatePattern.IndexOf('y') < longDatePattern.IndexOf("ddd");
            var dateSeparator = CultureInfo.DateTimeFormat.DateSeparator;
            var yearFormat = "yyyy";
            var monthFormat = "MM";
            var dayFormat = "dd";
            var weekdayFormat = "ddd";

            // Culture names starting with "ja-" always put the weekday last, in parentheses.
            if (CultureInfo.Name.StartsWith("ja-")) {
                isWeekdayLast = true;
                weekdayFormat = "(ddd)";
            }

            string userFormat;
            if (DateType == "weekdaymonthdayyear") {
                userFormat = isYearFirst ?
                    $"{yearFormat}{dateSeparator}{monthFormat}{dateSeparator}{dayFormat}" :
                    isMonthBeforeDay ?
                    $"{monthFormat}{dateSeparator}{dayFormat}{dateSeparator}{yearFormat}" :
                    $"{dayFormat}{dateSeparator}{monthFormat}{dateSeparator}{yearFormat}";

                userFormat = isWeekdayLast ? userFormat + " " + weekdayFormat : weekdayFormat + " " + userFormat;
            }
            else if (DateType == "yearmonthday") {
                userFormat = isYearFirst ?
                    $"{yearFormat}{dateSeparator}{monthFormat}{dateSeparator}{dayFormat}" :
                    isMonthBeforeDay ?
                    $"{monthFormat}{dateSeparator}{dayFormat}{dateSeparator}{yearFormat}" :
                    $"{dayFormat}{dateSeparator}{monthFormat}{dateSeparator}{yearFormat}";
            }
            else if (DateType == "weekdaymonthday") {
                userFormat = isMonthBeforeDay ?
                    monthFormat + dateSeparator + dayFormat :
                    dayFormat + dateSeparator + monthFormat;

                userFormat = isWeekdayLast ? userFormat + " " + weekdayFormat : weekdayFormat + " " + userFormat;
            }
            else if (DateType == "yearmonth") {
                userFormat = isYearFirst ?
                    yearFormat + dateSeparator + monthFormat : monthFormat + dateSeparator + yearFormat;
            }
            else if (DateType == "monthday") {
                userFormat = isMonthBeforeDay ?
                    monthFormat + dateSeparator + dayFormat : dayFormat + dateSeparator + monthFormat;
            }
            else if (DateType == "year") {
                userFormat = yearFormat ?? "";
            }
            else if (DateType == "month") {
                userFormat = monthFormat ?? "";
            }
            else if (DateType == "day") {
                userFormat = dayFormat ?? "";
            }
            else if (DateType == "weekday") {
                userFormat = weekdayFormat ?? "";
            }
            else {
                // An unknown date type is passed through unchanged and used as the pattern itself.
                userFormat = DateType;
            }

            return userFormat;
        }

        private string BuildCustomTimeFormat() {
            // Custom preference has no time attributes of its own here and reuses the
            // culture-derived time format.
            return GetUserTimeFormat();
        }

        private string GetUserTimeFormat() {
            // Only "hourminute" builds a format here. If the culture's long time pattern has an
            // AM/PM designator, it gives "hh", the separator, "mm tt"; otherwise "HH", the
            // separator, "mm". Any other time value uses the long time pattern unchanged.
            var isLocale12 = CultureInfo.DateTimeFormat.LongTimePattern.Contains('t');
            var timeSeparator = CultureInfo.DateTimeFormat.TimeSeparator;

            if (TimeType == "hourminute") {
                return isLocale12 ? "hh" + timeSeparator + "mm" + " tt" : "HH" + timeSeparator + "mm";
            }
            return CultureInfo.DateTimeFormat.LongTimePattern;
        }
    }

}
