/*
 * Streams one document element from an XmlReader into a Document, keyed by lowercased item name.
 * LoadAsync runs a single forward loop. Start tags create the current Item, set up a list value or
 * begin collecting character data. End tags turn the collected text into a string, number or date
 * value and file the finished item. Shared locals carry state between the two halves: chars and
 * inChars hold text, dtp holds an open date pair, and noteProperty marks created or revised dates.
 * Attachments are skipped whole, and a document with no note id gets an error entry.
 */
using System.Xml;
using System.Globalization;
using Belroto.Audit.Usage.Dxl;

namespace Belroto.Audit.Usage.Dxl
{
    public class DocLoader
    {
        /// <summary>
        /// Advances the reader until it sits on the closing item tag, so the caller's next read
        /// moves past the whole item. The main loop then never sees that end tag, so nothing is
        /// filed for the skipped item. If input runs out first, the loop just stops.
        /// </summary>
        private static async Task SkipAttachmentAsync(XmlReader rdr)
        {
            while (await rdr.ReadAsync())
            {
                if (rdr is { NodeType: XmlNodeType.EndElement, Name: "item" })
                    break;
            }
        }

        /// <summary>
        /// Reads until the closing document tag or the end of input and returns the items
        /// collected. The reader may sit on or before the document element, because each pass
        /// inspects the current node first and reads the next one only at the bottom.
        /// </summary>
        public static async Task<Document> LoadAsync(XmlReader rdr)
        {
            var items = new Document();
            // Character data for the open text, number, datetime or name element. It is reset at
            // each such start tag and converted at the matching end tag.
            string chars = "";
            bool inChars = false;
            // Taken from the dst attribute of the open datetime element and passed on when that
            // element closes.
            bool isDst = false;
            // Set to @Created or @Modified inside created or revised. A datetime there with no
            // current item then becomes a note property.
            string noteProperty = null;
            Item currItem = null;
            // The open datetimepair. While it is non-null, closed datetimes go into it instead of
            // into the item.
            DateTimePair dtp = null;
            bool breakOut = false;

            while (!rdr.EOF && !breakOut)
            {
                if (rdr.NodeType == XmlNodeType.Element)
                {
                    switch (rdr.Name)
                    {
                        case "document":
                            // Document attributes become items directly: the form name as text and
                            // the parent as a note reference.
                            if (rdr.MoveToAttribute("form"))
                                AppendItem(items, new Item("Form", new TextValue(rdr.Value)));
                            if (rdr.MoveToAttribute("parent"))
                                AppendItem(items, new Item("$REF", new NoteRefListValue(rdr.Value)));
                            break;
                        case "noteinfo":
                            while (rdr.MoveToNextAttribute())
                            {
                                switch (rdr.Name)
                                {
                                    case "noteid":
                                        // Example: noteid 8fa becomes NT000008FA. The value is
                                        // uppercased, left-padded with zeros to eight characters,
                                        // then prefixed.
                                        AppendItem(items, new Item("@NoteID", new TextValue("NT" + rdr.Value.ToUpper().PadLeft(8, '0'))));
                                        break;
                                    case "unid":
                                        AppendItem(items, new Item("@DocumentUniqueID", new NoteRefListValue(rdr.Value)));
                                        break;
                                }
                            }
                            // Moves the reader back from the attributes to the element, so the
                            // read at the bottom of the loop moves into its content.
                            rdr.MoveToElement();
                            break;
                        case "item":
                            rdr.MoveToAttribute("name");
                            // Attachment items are matched case-insensitively and skipped with all
                            // their content, leaving currItem unchanged.
                            if (rdr.Value.ToLower().Equals("$file"))
                            {
                                await SkipAttachmentAsync(rdr);
                            }
                            else
                            {
                                // The item starts with no value, so its first child value element
                                // decides the value type. IsAuthors is true only for the exact
                                // attribute text true.
                                currItem = new Item(rdr.Value)
                                {
                                    IsAuthors = rdr.GetAttribute("authors")?.Equals("true") ?? false,
                                };
                                rdr.MoveToElement();
                            }
                            break;
                        case "body":
                            currItem = new Item("$body");
                            break;
                        case "text":
                            // An empty text element adds an empty string at once, since no end tag
                            // will follow to convert collected text.
                            if (rdr.IsEmptyElement)
                                AppendValue(currItem, "");
                            else
                            {
                                chars = "";
                                inChars = true;
                            }
                            break;
                        case "textlist":
                            // The list is created before its children, so each following text
                            // appends to it. A scalar TextValue would reject a second value with
                            // InvalidOperationException, and the number and datetime lists work
                            // the same way.
                            currItem.Value = new TextListValue();
                            break;
                        case "number":
                            if (rdr.IsEmptyElement)
                                AppendValue(currItem, 0d);
                            else
                            {
                                chars = "";
                                inChars = true;
                            }
                            break;
                        case "numberlist":
                            currItem.Value = new NumberListValue();
                            break;
                        case "datetime":
                            if (rdr.IsEmptyElement)
                                HandleEndDateTime(items, currItem, dtp, noteProperty, "", false);
                            else
                            {
                                chars = "";
                                inChars = true;
                                isDst = rdr.GetAttribute("dst")?.Equals("true") ?? false;
                            }
                            break;
                        case "datetimelist":
                            currItem.Value = new DateTimeListValue();
                            break;
                        case "datetimepair":
                            // Starting a pair routes the following datetimes into it until its end
                            // tag.
                            dtp = new DateTimePair();
                            break;
                        case "richtext":
                            var writer = new StringWriter();
                            var settings = new XmlWriterSettings { Async = true, CloseOutput = true };
                            // WriteNodeAsync copies the whole richtext element, markup included,
                            // and moves the reader past it. The stored value is that serialized
                            // XML.
                            using (XmlWriter rdrWriter = XmlWriter.Create(writer, settings))
                            {
                                await rdrWriter.WriteNodeAsync(rdr, true);
                            }
                            currItem.Value = new RichTextValue(writer.ToString());
                            // Filed here and cleared, so the later closing item tag does not file
                            // it again.
                            AppendItem(items, currItem);
                            currItem = null;
                            break;
                        case "file":
                            await SkipAttachmentAsync(rdr);
                            break;
                        case "name":
                            // name elements only count inside an open item such as updatedby.
                            // Elsewhere they are ignored at both tags.
                            if (currItem == null)
                                break;
                            if (rdr.IsEmptyElement)
                                AppendValue(currItem, "");
                            else
                            {
                                chars = "";
                                inChars = true;
                            }
                            break;
                        case "updatedby":
                            // Collects the following name elements as a text list.
                            currItem = new Item("$UpdatedBy", new TextListValue());
                            break;
                        case "nonxmlchar":
                            if (inChars)
                            {
                                // Adds the character whose code is the hex value attribute; for
                                // example, value 1F becomes code 31. Outside collected text it is
                                // ignored.
                                chars += (char)Int16.Parse(rdr.GetAttribute("value"), NumberStyles.AllowHexSpecifier);
                            }
                            break;
                        case "break":
                            if (inChars)
                                chars += "\0";
                            break;
                        case "created":
                            noteProperty = "@Created";
                            break;
                        case "revised":
                            noteProperty = "@Modified";
                            break;
                    }
                }
                else if (inChars && rdr.NodeType == XmlNodeType.Text)
                    chars += rdr.Value;
                else if (rdr.NodeType == XmlNodeType.EndElement)
                    switch (rdr.Name)
                    {
                        case "document":
                            breakOut = true;
                            break;
                        case "datetimepair":
                            // Only a date list accepts a pair. A null value drops the pair, and
                            // any other value type throws InvalidOperationException.
                            currItem.Value?.AppendValue(dtp);
                            dtp = null;
                            break;
                        case "text":
                            AppendValue(currItem, chars);
                            inChars = false;
                            break;
                        case "datetime":
                            HandleEndDateTime(items, currItem, dtp, noteProperty, chars, isDst);
                            inChars = false;
                            break;
                        case "number":
                            // Parsed with the invariant culture, so a dot is the decimal separator
                            // whatever the machine's culture. Unparsable text becomes NaN rather
                            // than failing; for example, abc yields NaN.
                            if (double.TryParse(chars, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                                AppendValue(currItem, result);
                            else
                                AppendValue(currItem, double.NaN);
                            inChars = false;
                            break;
                        case "item":
                            // currItem is null after a skipped attachment or after a richtext item
                            // was already filed, so nothing is filed twice.
                            if (currItem != null)
                                AppendItem(items, currItem);
                            currItem = null;
                            break;
                        case "body":
                            AppendItem(items, currItem);
                            currItem = null;
                            break;
                        case "created":
                            noteProperty = null;
                            break;
                        case "revised":
                            noteProperty = null;
                            break;
                        case "name":
                            if (currItem == null)
                                break;
                            currItem.Value?.AppendValue(chars);
                            inChars = false;
                            break;
                        case "updatedby":
                            AppendItem(items, currItem);
                            currItem = null;
                            break;
                    }
                // Reading at the bottom lets the first pass handle the node the reader was already
                // on. End of input ends the loop.
                if (!await rdr.ReadAsync())
                    break;

            }

            chars = noteProperty = null;
            currItem = null;
            dtp = null;

            // AppendItem stores @NoteID under its lowercased name, so this finds it whenever the
            // noteinfo had a noteid.
            if (!items.ContainsKey("@noteid"))
                AppendError(items, "Empty document");

            return items;
        }

        private static void HandleEndDateTime(Document items, Item currItem, DateTimePair dtp, string noteProperty, string content, bool isDst)
        {
            if (currItem != null)
            {
                var dtValue = CreateDateTime(content, isDst);
                if (dtp != null)
                    dtp.AppendValue(dtValue);
                else
                    AppendValue(currItem, dtValue);
            }
            else if (noteProperty != null)
                AppendItem(items, new Item(noteProperty, new DateTimeValue(CreateDateTime(content, isDst))));
        }

        /// <summary>
        /// The first value creates a scalar; later values append, which only list values accept.
        /// The number and date overloads below follow the same rule, and all of them need a
        /// non-null item.
        /// </summary>
        private static void AppendValue(Item item, string value)
        {
            if (item.Value == null)
                item.Value = new TextValue(value);
            else
                item.Value.AppendValue(value);
        }

        private static void AppendValue(Item item, double value)
        {
            if (item.Value == null)
                item.Value = new NumberValue(value);
            else
                item.Value.AppendValue(value);
        }

        private static void AppendValue(Item item, DateTime value)
        {
            if (item.Value == null)
                item.Value = new DateTimeValue(value);
            else
                item.Value.AppendValue(value);
        }

        /// <summary>
        /// Files an item under its lowercased name, replacing any earlier item of that name. Items
        /// that never got a value are dropped.
        /// </summary>
        private static void AppendItem(Document items, Item item)
        {
            if (item.Value != null)
                items[item.DisplayName.ToLower()] = item;
        }

        /// <summary>
        /// Conversion is delegated to the Dxl DateTime type, which takes the element text and the
        /// DST flag.
        /// </summary>
        private static DateTime CreateDateTime(string value, bool isDst)
        {
            return DateTime.FromDxlDateTime(value, isDst);
        }

        /// <summary>
        /// Appends the message to the $TMSExportLog text list, creating the list if the document
        /// has none yet.
        /// </summary>
        private static void AppendError(Document items, string error)
        {
            var currItem = items.GetValueOrDefault("$tmsexportlog");
            if (currItem == null)
                AppendItem(items, new Item("$TMSExportLog", new TextListValue(error)));
            else
                currItem.Value?.AppendValue(error);
        }
    }
}
