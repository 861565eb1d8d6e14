/*
 * Rebuilds a TextBlock's inlines whenever the attached FormattedText changes. The text is split at
 * Bold tags, and the runs between them are added plain or bold depending on the last tag seen.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// Shows text with &lt;Bold&gt;…&lt;/Bold&gt; markup in a text block.
/// </summary>
public static partial class TextBlockHelper
{
    public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached(
        "FormattedText", typeof(string), typeof(TextBlockHelper), new PropertyMetadata(null, OnFormattedTextChanged));

    public static string GetFormattedText(DependencyObject element) => (string)element.GetValue(FormattedTextProperty);

    public static void SetFormattedText(DependencyObject element, string value) => element.SetValue(FormattedTextProperty, value);

    private static void OnFormattedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        textBlock.Inlines.Clear();
        var bold = false;
        // The capture group makes Split keep the tags as parts of their own; a null value yields
        // no inlines.
        foreach (var part in BoldTag().Split((string?)e.NewValue ?? ""))
        {
            if (part.Equals("<Bold>", StringComparison.OrdinalIgnoreCase) || part.Equals("</Bold>", StringComparison.OrdinalIgnoreCase))
            {
                // A '/' as the second character marks a closing tag. Tags do not nest: in
                // "<Bold>a<Bold>b</Bold>c", both a and b are bold and c is plain.
                bold = part[1] != '/';
            }
            else if (part.Length > 0)
            {
                textBlock.Inlines.Add(bold ? new Bold(new Run(part)) : new Run(part));
            }
        }
    }

    [GeneratedRegex("(</?Bold>)", RegexOptions.IgnoreCase)]
    private static partial Regex BoldTag();
}
