/*
 * Helpers for Notes-style hierarchical names such as "CN=a/OU=b/O=c", Notes time values, time-zone
 * strings, string ordering and UNID text. SplitName cuts a name at unescaped '/' into Entry
 * label/value pairs, treating '$' as an escape. DnCanonicalize and DnParse build DN_Components
 * from those pairs, and DN_Components.ToString renders the labelled form. The time helpers convert
 * between DateTime ticks and hundredths of a second.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Belroto.Audit.Usage.Util;

public class DN_Components
{
    public string CN { get; set; } = "";
    public string? O { get; set; }
    public IList<string>? OU { get; set; }
    public string? C { get; set; }

    /// <summary>
    /// Renders CN, then each OU in list order, then O and C, and leaves out parts that are null: CN
    /// "x", OU ["y"], O "z" gives "CN=x/OU=y/O=z".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("CN=");
        sb.Append(CN);
        if (OU != null)
        {
            foreach (var ou in OU)
            {
                sb.Append("/OU=");
                sb.Append(ou);
            }
        }
        if (O != null)
        {
            sb.Append("/O=");
            sb.Append(O);
        }
        if (C != null)
        {
            sb.Append("/C=");
            sb.Append(C);
        }

        return sb.ToString();
    }

}

public static class NotesUtils
{
    /// <summary>
    /// Drops each part's label up to its first '='. A part with no '=' is kept whole, because
    /// IndexOf returns -1 and the slice then starts at 0. For example, "CN=a/OU=b/O=c" becomes
    /// "a/b/c". '$' escapes are not honoured here.
    /// </summary>
    public static string DnAbbreviate(this string name)
    {
        name = name.Trim();

        var sb = new StringBuilder();
        var parts =name.Split('/');
        var first = true;
        foreach(var part in parts)
        {
            if(first)
            {
                first = false;
            }
            else
            {
                sb.Append('/');
            }
            var index = part.IndexOf('=');
            sb.Append(part[(index + 1)..]);
        }

        return sb.ToString();
    }

    class Entry {
        public Entry()
        {
            this.Value = "";
        }
        /// <summary>
        /// Scans for the first unescaped '=' and upper-cases the label before it; '$' skips the
        /// next character. A token with no '=' keeps Name null and its whole text as Value, which
        /// DnParse handles as the "case null".
        /// </summary>
        public Entry(string source, int tokenStart, int tokenEnd)
        {
            for (var ichEquals = tokenStart; ichEquals < tokenEnd; ichEquals++)
            {
                if ('=' == source[ichEquals])
                {
                    this.Name = source[tokenStart..ichEquals].ToUpper();
                    this.Value = source.Substring(ichEquals + 1, tokenEnd - ichEquals - 1);
                    return;
                }
                else if ('$' == source[ichEquals])
                {
                    ichEquals++; /* skip the escape character */
                }
            }

            this.Value = source[tokenStart..tokenEnd];
        }
        public string Name { get; set; } = null!;
        public string Value { get; set; } = null!;
    }

    /// <summary>
    /// Trailing whitespace is trimmed first. A trailing '/' adds no entry. Consecutive '/' give an
    /// entry with an empty value. A '$' as the last character is kept as plain text.
    /// </summary>
    private static List<Entry> SplitName(string name)
    {
        name = name.Trim();
        var entries = new List<Entry>();

        var tokenStart = 0;
        int ichToken;
        for (ichToken = 0; ichToken < name.Length; ichToken++)
        {
            if ('/' == name[ichToken])
            {
                entries.Add(new Entry(name, tokenStart, ichToken));
                tokenStart = ichToken + 1;
            }
            else if ('$' == name[ichToken] && ichToken < name.Length - 1)
            {
                ichToken++; /* skip the escape character */
            }
        }
        // ichToken equals name.Length here, so the last token runs to the end of the string.
        if (tokenStart < name.Length)
        {
            entries.Add(new Entry(name, tokenStart, ichToken));
        }

        if (entries.Count == 0)
        {
            // Empty or blank input still yields one empty entry, so callers can rely on at least
            // one entry.
            entries.Add(new Entry());
        }

        return entries;
    }

    /// <summary>
    /// Only position counts, not labels (except the O check). For "a/b/c/xy", the entries are a, b,
    /// c and xy. The two-character, unlabelled xy becomes C, c becomes O, and b becomes OU, giving
    /// "CN=a/OU=b/O=c/C=xy". A single-part name is returned trimmed and unchanged.
    /// </summary>
    public static string DnCanonicalize(string name)
    {
        var entries = SplitName(name);
        System.Diagnostics.Debug.Assert(0 < entries.Count);

        if (1 == entries.Count)
        {
            return name.Trim();
        }

        var components = new DN_Components()
        {
            CN = entries[0].Value
        };

        var ichLast = entries.Count - 1;
        if (entries[ichLast].Value.Length == 2 && "O" != entries[ichLast].Name)
        {
            components.C = entries[ichLast].Value;
            ichLast--;
        }

        // When only CN and a country remain, no O is set.
        if (ichLast != 0)
        {
            components.O = entries[ichLast].Value;
        }

        if (1 < ichLast)
        {
            components.OU = new List<string>();
            // At most four OUs are kept, the ones nearest to O; any earlier entries are dropped.
            for (var ich = Math.Max(1, ichLast - 4); ich < ichLast; ich++)
            {
                components.OU.Add(entries[ich].Value);
            }
        }

        return components.ToString();
    }

    /// <summary>
    /// Fills components by label. Unlabelled or CN entries set CN only while it is still empty. A
    /// repeated O or C overwrites the earlier value. OUs keep their order, and unknown labels are
    /// ignored.
    /// </summary>
    public static DN_Components DnParse(this string name)
    {
        var components = new DN_Components();
        foreach (var entry in SplitName(name))
        {
            switch (entry.Name)
            {
                case "C":
                    components.C = entry.Value;
                    break;
                case "O":
                    components.O = entry.Value;
                    break;
                case "CN":
                case null:
                    if(string.IsNullOrEmpty(components.CN))
                    {
                        components.CN = entry.Value;
                    }
                    break;
                case "OU":
                    if (components.OU == null)
                    {
                        components.OU = new List<string>();
                    }
                    components.OU.Add(entry.Value);
                    break;
            }
        }
        return components;
    }

    /// <summary>
    /// DateTime ticks are 100 ns, so dividing by 100000 gives hundredths of a second, and any finer
    /// part is truncated: one second of 10,000,000 ticks becomes 100.
    /// </summary>
    public static long? DateTimeToInt64(DateTime? dt)
    {
        if (dt is null)
        {
            return null;
        }

        // Notes time (64-bit), in hundredths of a second referenced to a starting date of January 1, 0001.
        return ((DateTime)dt).Ticks / 100000L;
    }

    /// <summary>
    /// Parses hundredths of a second from text. Unparsable text returns null, and so does any value
    /// at or below DateTime.MinValue.Ticks (zero), since such values are not valid times. The
    /// result has Utc kind.
    /// </summary>
    public static DateTime? StringToDateTime(string str)
    {
        if (!long.TryParse(str, out var ul64))
        {
            return null;
        }

        if (ul64 <= DateTime.MinValue.Ticks)  // some even smaller than min.
        {
            return null;
        }

        return new DateTime(100000L * ul64, DateTimeKind.Utc);
    }

    /// <summary>
    /// The reverse of DateTimeToInt64, with no range check; the result has Utc kind.
    /// </summary>
    public static DateTime? Int64ToDateTime(long? notesTicks)
    {
            if(notesTicks is null)
            {
                return null;
            }

            return new DateTime(100000L * notesTicks.Value, DateTimeKind.Utc);
        }

    /// <summary>
    /// Returns the text after "$ZN=", or the input unchanged when there is no prefix. Names
    /// starting with UTC or containing "Standard Time" or "Time Zone" pass as they are; any other
    /// name gets " Standard Time" appended, so "$ZN=Eastern" becomes "Eastern Standard Time".
    /// </summary>
    public static string ConvertNotesTimeZoneToId(string zone)
    {
        const string ZonePrefix = "$ZN=";
        int ich = zone.IndexOf(ZonePrefix);
        if (-1 == ich)
        {
            return zone;
        }

        string zonename = zone[(ich + ZonePrefix.Length)..];

        // known Notes Time Zone ids:
        if (zonename.StartsWith("UTC"))
        {
            return zonename;
        }

        const string STD = " Standard Time";  // Windows System Time Zone ids terminate with this
        if (zonename.Contains("Standard Time") || zonename.Contains("Time Zone"))
        {
            return zonename;
        }

        return zonename + STD;
    }

    /// <summary>
    /// With partialMatch, lhs counts as equal when rhs starts with it. An empty rhs puts a
    /// non-empty lhs first, and an empty lhs in normal mode goes last. All other cases use
    /// culture-aware CompareTo.
    /// </summary>
    public static int StringCompareTo(string lhs, string rhs, bool partialMatch = false)
    {
        if (lhs == rhs)
        {
            return 0;
        }

        // compare will treat partial matches as equivalent.
        if (partialMatch && rhs.StartsWith(lhs))
        {
            return 0;
        }

        // empty strings sort last.
        if (lhs == "")
        {
            return partialMatch ? -1 : 1;
        }

        if (rhs == "")
        {
            return -1;
        }

        // normal ordinaty cases.
        return lhs.CompareTo(rhs);
    }

    /// <summary>
    /// Needs 16 bytes from offset, read as four UInt32 words. The output is 32 hex digits in word
    /// order 2, 1, 4, 3: words 1, 2, 3, 4 give "00000002000000010000000400000003".
    /// </summary>
    public static string ConvertUnidToText(byte[] data, int offset)
    {
        // unids are stored little endian, in each quadword.  The sort order for rows puts the
        // time part first so we use the quadword with the time in it, and then the rest of the
        // unid in high to low byte order.
        var w1 = BitConverter.ToUInt32(data, offset + 0);
        var w2 = BitConverter.ToUInt32(data, offset + 4);
        var w3 = BitConverter.ToUInt32(data, offset + 8);
        var w4 = BitConverter.ToUInt32(data, offset + 12);
        return $"{w2:X8}{w1:X8}{w4:X8}{w3:X8}";
    }

  /// <summary>
  /// Turns backslashes into forward slashes so both separator styles compare alike.
  /// </summary>
  public static string NormalizeDbPath(string path)
    {
        return path.Replace('\\', '/');
    }
}
