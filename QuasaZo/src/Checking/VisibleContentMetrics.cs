/*
 * Counts the words of visible body text, and parses the word count and minimum back out of a
 * low-word-count message. CountVisibleWords walks the body tree, skipping script, style, noscript
 * and template subtrees. It gathers the text nodes into one buffer and counts the runs of
 * non-whitespace in it.
 */
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace QuasaZo.Checking;

public static partial class VisibleContentMetrics
{
    public const int MinimumWordCount = 50;
    public const string LowWordCountCheckName = "Low Word Count";

    private static readonly HashSet<string> SkippedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "SCRIPT",
        "STYLE",
        "NOSCRIPT",
        "TEMPLATE",
    };

    [GeneratedRegex(@"Page has (\d+) word(?:s)? of visible content \(minimum (\d+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex LowWordCountMessageRegex();

    public static int CountVisibleWords(IDocument document)
    {
        // A page with no body, or with a body that is not an HTML element, counts as zero words.
        if (document.Body is not IHtmlElement body)
        {
            return 0;
        }

        var buffer = new System.Text.StringBuilder();
        AppendVisibleText(body, buffer);
        return CountWords(buffer);
    }

    public static bool TryParseLowWordCountMessage(string message, out int wordCount, out int minimum)
    {
        wordCount = 0;
        // With no match, the outputs are 0 and MinimumWordCount. The pattern is unanchored, so it
        // can match inside a longer message; for example, "Page has 12 words of visible content
        // (minimum 50)" gives 12 and 50.
        minimum = MinimumWordCount;

        var match = LowWordCountMessageRegex().Match(message);
        if (!match.Success)
        {
            return false;
        }

        wordCount = int.Parse(match.Groups[1].Value);
        minimum = int.Parse(match.Groups[2].Value);
        return true;
    }

    private static void AppendVisibleText(INode node, System.Text.StringBuilder buffer)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child is IElement element)
            {
                if (!SkippedTags.Contains(element.TagName))
                {
                    AppendVisibleText(element, buffer);
                }

                continue;
            }

            if (child.NodeType == NodeType.Text)
            {
                // The leading space keeps the text of adjacent nodes apart, so <b>a</b><i>b</i>
                // counts as two words rather than one. Comment nodes are neither elements nor
                // text, so they are skipped.
                buffer.Append(' ');
                buffer.Append(child.TextContent);
            }
        }
    }

    private static int CountWords(System.Text.StringBuilder text)
    {
        var count = 0;
        var inWord = false;

        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                if (inWord)
                {
                    count++;
                    inWord = false;
                }

                continue;
            }

            inWord = true;
        }

        // A word that runs to the end of the buffer has no trailing whitespace to close it, so it
        // is counted here.
        if (inWord)
        {
            count++;
        }

        return count;
    }
}
