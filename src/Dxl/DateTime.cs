/*
 * Holds one date/time value as one of five kinds: a calendar date, a time of day, an instant, a
 * keyword or a wildcard. Only the property matching Kind is meaningful. Values come from the
 * Create factories, from FromDxlDateTime for DXL strings, or from DateTimeFormatter for display
 * text. Malformed or out-of-range input becomes a wildcard instead of an exception. NotesEquals
 * and NotesLessThan compare values of mixed kinds by projecting instants into the system default
 * zone. ToHex re-encodes a parsed date-time, with the offset and daylight flag it was read with,
 * as a 16-digit hex string.
 */
#pragma warning disable 1591

using NodaTime;
using System;
using System.Diagnostics;
using NodaTime.Text;
using System.Globalization;

namespace Belroto.Audit.Usage.Dxl {

    public class DateTime {

        /// <summary>
        /// Fixed DXL layouts: the time pattern is a literal T, six digits for hours, minutes and
        /// seconds, a comma and two hundredths digits. The date-time pattern puts eight date digits
        /// in front of that and an offset after it.
        /// </summary>
        private static readonly LocalTimePattern ltp = LocalTimePattern.CreateWithInvariantCulture(@"\THHmmss\,ff");
        private static readonly LocalDatePattern ldp = LocalDatePattern.CreateWithInvariantCulture("yyyyMMdd");
        private static readonly OffsetDateTimePattern odtp = OffsetDateTimePattern.CreateWithInvariantCulture(@"yyyyMMdd\THHmmss\,ffo<i>");

        /// <summary>
        /// Offset in seconds east of UTC and the daylight flag as read from a DXL string. Both stay
        /// null unless the four-argument constructor ran, and ToHex needs both.
        /// </summary>
        private readonly int? originalOffset;
        private readonly bool? originalDst;

        public DateTimeKind Kind { get; private set; }
        public LocalDate Date { get; private set; }
        public LocalTime Time { get; private set; }
        public Instant Instant { get; private set; }
        public string Keyword { get; private set; }

        internal DateTime(LocalDate ld) {
            Kind = DateTimeKind.DATE;
            Date = ld;
        }

        internal DateTime(LocalTime lt) {
            Kind = DateTimeKind.TIME;
            Time = lt;
        }

        internal DateTime(Instant instant) {
            Kind = DateTimeKind.DATETIME;
            Instant = instant;
        }

        /// <summary>
        /// Keeps the parsed offset and daylight flag so ToHex can write them back out next to the
        /// instant.
        /// </summary>
        internal DateTime(Instant instant, int originalOffset, bool originalDst) {
            Kind = DateTimeKind.DATETIME;
            Instant = instant;
            this.originalOffset = originalOffset;
            this.originalDst = originalDst;

        }

        internal DateTime() {
            Kind = DateTimeKind.WILDCARD;
        }

        private DateTime(string keyword) {
            Kind = DateTimeKind.KEYWORD;
            Keyword = keyword;
        }

        /// <summary>
        /// Only keywords show their text; every other kind, dated values included, prints as empty
        /// brackets.
        /// </summary>
        public override string ToString() {
            switch (Kind) {
                case DateTimeKind.KEYWORD:
                    return "[" + Keyword + "]";
                default:
                    return "[]";
            }
        }

        /// <summary>
        /// Returns an empty string unless the value is a date-time built with offset and daylight
        /// flag. The hint is an optional existing 16-digit value in the same layout whose daylight
        /// bit may be carried over.
        /// </summary>
        public string ToHex(string? hint = null) {
            if (Kind != DateTimeKind.DATETIME || originalOffset == null || originalDst == null) {
                return "";
            }

            // Hundredths of a second since the Unix epoch. Integer division truncates toward zero,
            // so negative millisecond counts move toward the epoch.
            var t = Instant.ToUnixTimeMilliseconds() / 10;

            // There are 8,640,000 hundredths per day. The remainder is made non-negative so
            // pre-1970 instants still get a time within the day and a floored day count. For
            // example, t = -1 gives ht = 8,639,999 and hd = 2440587.
            var ht = t % (24L * 60 * 60 * 100);
            if (ht < 0) {
                ht += 24L * 60 * 60 * 100;
            }
            var hd = (t - ht) / (24L * 60 * 60 * 100) + 2440588;

            // Bit 31 of the day word flags daylight saving time.
            if (originalDst!.Value) {
                hd += 0x80000000L;
            }

            // Worked example for +05:30 without daylight: the zone code is -3005. The sign sets
            // bit 30, 3005 / 100 / 15 = 2 quarter hours go into bits 28-29, and 3005 % 100 = 5
            // hours go into bits 24-27. A whole-hour +01:00 gives -1, which sets bit 30 and puts 1
            // in bits 24-27.
            int tdtz = ConvertTimeZoneOffsetToNotesZone(originalOffset!.Value, originalDst.Value);

            if (tdtz < 0) {
                hd += 0x40000000L;
                tdtz = -tdtz;
            }

            if (100 <= tdtz) {
                int tzoneD = tdtz / 100 / 15;
                hd += tzoneD * 0x10000000;
                tdtz %= 100;
            }

            hd += 0x1000000 * tdtz;

            // When the value was not read as daylight time but the hint has its daylight bit set
            // and the same zone byte, the daylight bit is taken from the hint.
            if (!originalDst.Value && IsDateStrDst(hint) && IsDateStrSameZone(hint, hd)) {
                hd += 0x80000000L;
            }

            // Day word (day count, zone and flags) first, then hundredths within the day, each as
            // eight uppercase hex digits.
            return $"{hd:X8}{ht:X8}";
        }

        /// <summary>
        /// True when the first hex digit of a 16-character value has its top bit set, which is
        /// where ToHex writes the daylight flag. Null, other lengths or non-hex input give false.
        /// </summary>
        private static bool IsDateStrDst(string? dateStr) {
            if (dateStr == null || dateStr.Length != 16) {
                return false;
            }

            if (int.TryParse(dateStr.AsSpan(0, 1), System.Globalization.NumberStyles.HexNumber, null, out var z)) {
                return (z & 0x8) != 0;
            }

            return false;
        }

        /// <summary>
        /// Compares the hint's first byte, with its daylight bit masked off, against bits 24-31 of
        /// the day word being built.
        /// </summary>
        private static bool IsDateStrSameZone(string? dateStr, long date) {
            if (dateStr == null || dateStr.Length != 16) {
                return false;
            }

            if (int.TryParse(dateStr.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber , null, out var z)) {
                z = z & ~0x80;
                int dz = (int)((date & 0xFF000000) >> 24);
                return z == dz;
            }

            return false;
        }

        /// <summary>
        /// Takes seconds east of UTC and returns a zone code of opposite sign. Whole hours give
        /// minus the hour count; otherwise minutes times 100 plus hours, negated. Examples: 3600
        /// gives -1, -18000 gives 5, 19800 gives -3005, and 7200 with dst set is first reduced to
        /// 3600 and gives -1.
        /// </summary>
        private static int ConvertTimeZoneOffsetToNotesZone(int offset, bool dst) {
            if (dst) {
                //remove daylight, so we'll have the standard time offset, which is what Notes expects
                offset -= 3600;
            }

            // Scaling by 100 lets 360000 stand for one hour.
            offset *= 100;

            if (offset % 360000 == 0) {
                return -offset / 360000;
            }
            else {
                // Division truncates toward zero, so for 19800 the hours are -5. The remaining
                // 180000 becomes 30 minutes, giving -(30 * 100) + -5.
                int hours = -offset / 360000;
                return (-(int)((offset + (360000 * hours)) * 60 / 360000L) * 100) + hours;
            }
        }

        public static DateTime CreateDate(int year, int month, int day) {
            try {
                return new DateTime(new LocalDate(year, month, day));
            }
            catch (ArgumentOutOfRangeException) {
                // [-]99999-12-31 is beyond the max value of DateTime so values exceeding
                // it must be bogus, so the data is more likely malformed than using some
                // unexpected ('real') date
                return CreateWildcard();
            }
        }

        /// <summary>
        /// Hundredths become milliseconds, so values above 99 push milliseconds past 999 and fall
        /// back to a wildcard like any other out-of-range field.
        /// </summary>
        public static DateTime CreateTime(int hour, int minute, int second, int hundredth) {
            try {
                return new DateTime(new LocalTime(hour, minute, second, hundredth * 10));
            }
            catch (ArgumentOutOfRangeException) {
                return CreateWildcard();
            }
        }

        public static DateTime CreateDateTime(int year, int month, int day, int hour, int minute, int second, int hundredth) {
            return CreateDateTime(year, month, day, hour, minute, second, hundredth, DateTimeZoneProviders.Bcl.GetSystemDefault());
        }

        /// <summary>
        /// InZoneLeniently moves a local time skipped by a transition forward and picks the earlier
        /// instant for an ambiguous one.
        /// </summary>
        public static DateTime CreateDateTime(int year, int month, int day, int hour, int minute, int second, int hundredth, DateTimeZone zone) {
            // -1 for one of the date fields? Well, what does a time then mean?
            // -1 for one of the time fields? Well, what does a date then mean?
            // So in either of these cases, we'll generate a different type from the one the caller wants.
            if (year == -1 || month == -1 || day == -1) {
                // A missing date takes priority. If the time fields are also -1, CreateTime gets
                // -1 values, LocalTime rejects them, and the result is a wildcard.
                return CreateTime(hour, minute, second, hundredth);
            }

            if (hour == -1 || minute == -1 || second == -1 || hundredth == -1) {
                return CreateDate(year, month, day);
            }

            try {
                var ldt = new LocalDateTime(year, month, day, hour, minute, second, hundredth * 10);
                var z = ldt.InZoneLeniently(zone);
                return new DateTime(z.ToInstant());
            }
            catch (ArgumentOutOfRangeException) {
                return CreateWildcard();
            }
        }

        public static DateTime CreateWildcard() {
            return new DateTime();
        }

        public static DateTime CreateKeyword(string keyword) {
            // Lowercased with the current culture, so keywords created here match in NotesEquals
            // regardless of the input's case.
            return new DateTime(keyword.ToLower());
        }

        /// <summary>
        /// Today's date in the system default zone, stored as a date-only value.
        /// </summary>
        public static DateTime CreateToday() {
            var ld = new ZonedDateTime(SystemClock.Instance.GetCurrentInstant(), DateTimeZoneProviders.Bcl.GetSystemDefault()).Date;
            return new DateTime(ld);
        }

        public static DateTime CreateNow() {
            // Has no offset or daylight flag, so ToHex returns an empty string for it.
            return new DateTime(SystemClock.Instance.GetCurrentInstant());
        }

        /// <summary>
        /// Generates a DateTime value from a DXL/LotusScript date representation.
        /// </summary>
        /// <remarks>
        /// In DXL strings are used with these 2 formats:
        /// The 'T' forms are used to specify a dxl 'time'
        /// '-001-1-1'      [null]
        /// 'T-1:-1:-1.-1'  [null]
        /// 'THHmmss.ff'    [time format is later than -1...]
        /// The rest are used to specify dates...
        /// 'yyyyMMdd'      [time is -1...which means wildcard]
        /// 'yyyyMMddTHHmmss.ff' [time is later than -1]
        /// </remarks>
        public static DateTime FromDxlDateTime(string dxlDateTime, bool isDst) {
            try {
                if (dxlDateTime.StartsWith("-001-1-1")) {
                    return new DateTime();
                }

                // The "T-1" test must come before the time parse because the pattern cannot read
                // negative fields. The Contains test only runs once a leading T is ruled out.
                if (dxlDateTime.StartsWith('T')) {
                    // NOTE: ParseResult.Value will throw if the parse failed, in this case we rethrow
                    // and our code is set up to deal with malformed date/time values by falling back to wildcard
                    if (dxlDateTime.StartsWith("T-1")) {
                        return new DateTime();
                    }

                    var r = ltp.Parse(dxlDateTime).Value;
                    return new DateTime(r);
                }

                if (!dxlDateTime.Contains('T')) {
                    var d = ldp.Parse(dxlDateTime).Value;
                    return new DateTime(d);

                }

                var odt = odtp.Parse(dxlDateTime);
                // Keeps the parsed offset in seconds and the caller's daylight flag for ToHex.
                return new DateTime(odt.Value.ToInstant(), odt.Value.Offset.Seconds, isDst);
            }
            catch (UnparsableValueException) {
                return new DateTime();
            }
        }

        public static DateTime FromText(string text) {
            // Uses a formatter with default attributes (show datetime, yearmonthday, user
            // preference) and the current culture.
            return new DateTimeFormatter().Parse(text);
        }

        // Don't compare Instants -- Notes compares local mod values like this
        public static bool NotesEquals(DateTime lhs, DateTime rhs) {
            // A wildcard equals anything, keywords included.
            if (lhs.Kind == DateTimeKind.WILDCARD || rhs.Kind == DateTimeKind.WILDCARD) {
                return true;
            }

            if (lhs.Kind == DateTimeKind.KEYWORD || rhs.Kind == DateTimeKind.KEYWORD) {
                // Keywords equal only keywords with the same text. If lhs is not a keyword its
                // Keyword is null and the result is false; a non-keyword rhs gives Equals(null),
                // also false.
                return lhs.Keyword?.Equals(rhs.Keyword) ?? false;
            }

            // both values are of type date, date-time, of time. Note that null/wildcard checked above
            // so don't have to deal with those types.

            switch (lhs.Kind) {
                // A date and a time always compare equal since they share no field. A date-time is
                // reduced to its date or time of day in the system default zone, and two
                // date-times compare instants.
                case DateTimeKind.DATE:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return lhs.Date == rhs.Date;
                        case DateTimeKind.DATETIME:
                            return lhs.Date == new ZonedDateTime(rhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).Date;
                        case DateTimeKind.TIME:
                            return true;
                    }
                    break;
                case DateTimeKind.DATETIME:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return new ZonedDateTime(lhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).Date == rhs.Date;
                        case DateTimeKind.DATETIME:
                            return lhs.Instant == rhs.Instant;
                        case DateTimeKind.TIME:
                            return new ZonedDateTime(lhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).TimeOfDay == rhs.Time;
                    }
                    break;
                case DateTimeKind.TIME:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return true;
                        case DateTimeKind.DATETIME:
                            return lhs.Time == new ZonedDateTime(rhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).TimeOfDay;
                        case DateTimeKind.TIME:
                            return lhs.Time == rhs.Time;
                    }
                    break;
            }

            Debug.Assert(false);
            return false;
        }

        public static bool NotesLessThan(DateTime lhs, DateTime rhs) {
            // Ordering puts wildcards first, then keywords sorted by culture-sensitive string
            // comparison, then dated values. A wildcard is not less than another wildcard.
            if (lhs.Kind == DateTimeKind.WILDCARD) {
                return rhs.Kind != DateTimeKind.WILDCARD;
            }

            if (rhs.Kind == DateTimeKind.WILDCARD) {
                return false;
            }

            if (lhs.Kind == DateTimeKind.KEYWORD) {
                return rhs.Kind != DateTimeKind.KEYWORD || lhs.Keyword!.CompareTo(rhs.Keyword) < 0;
            }

            if (rhs.Kind == DateTimeKind.KEYWORD) {
                return false;
            }

            // both values are of type date, date-time, of time. Note that null/wildcard checked above
            // so don't have to deal with those types.

            switch (lhs.Kind) {
                case DateTimeKind.DATE:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return lhs.Date < rhs.Date;
                        case DateTimeKind.DATETIME:
                            return lhs.Date < new ZonedDateTime(rhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).Date;
                        case DateTimeKind.TIME:
                            // Date and time are never less than each other in either direction,
                            // matching NotesEquals treating them as equal.
                            return false;
                    }
                    break;
                case DateTimeKind.DATETIME:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return new ZonedDateTime(lhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).Date < rhs.Date;
                        case DateTimeKind.DATETIME:
                            return lhs.Instant < rhs.Instant;
                        case DateTimeKind.TIME:
                            return new ZonedDateTime(lhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).TimeOfDay < rhs.Time;
                    }
                    break;
                case DateTimeKind.TIME:
                    switch (rhs.Kind) {
                        case DateTimeKind.DATE:
                            return false;
                        case DateTimeKind.DATETIME:
                            return lhs.Time < new ZonedDateTime(rhs.Instant, DateTimeZoneProviders.Bcl.GetSystemDefault()).TimeOfDay;
                        case DateTimeKind.TIME:
                            return lhs.Time < rhs.Time;
                    }
                    break;
            }

            // Reached only for a Kind outside the listed ones.
            Debug.Assert(false);
            return false;
        }
    }
}
