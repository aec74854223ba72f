/*
 * Edits the web client's index.html to hold a script tag wrapped in begin/end marker comments just
 * before "</body>", and can take that block out again. EnsureInjected does nothing when the exact
 * block is already present; otherwise it strips an earlier block, such as one holding a different
 * tag, and inserts the new one. Both methods return true only when they rewrote the file.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.Services.Injection;

internal static class WebScriptInjector
{
    private const string StartComment = "<!-- BEGIN Multilang Plugin -->";
    private const string EndComment = "<!-- END Multilang Plugin -->";

    public static bool EnsureInjected(string webRootPath, string scriptTag, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(webRootPath))
        {
            return false;
        }

        var indexPath = Path.Combine(webRootPath, "index.html");
        if (!File.Exists(indexPath))
        {
            logger.LogWarning("Multilang inject: index.html not found at {Path}", indexPath);
            return false;
        }

        var html = File.ReadAllText(indexPath);
        var block = $"{StartComment}\n{scriptTag}\n{EndComment}\n";
        // The match covers the tag itself, so changing scriptTag causes the old block to be
        // replaced.
        if (html.Contains(block, StringComparison.Ordinal))
        {
            return false;
        }

        html = RemoveOldBlock(html);

        // The block goes before the first "</body>" found, matched case-insensitively.
        var bodyClose = html.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyClose < 0)
        {
            logger.LogWarning("Multilang inject: </body> tag not found in index.html");
            return false;
        }

        var patched = html.Insert(bodyClose, block + Environment.NewLine);
        File.WriteAllText(indexPath, patched, Encoding.UTF8);
        logger.LogInformation("Multilang inject: updated index.html");
        return true;
    }

    public static bool RemoveInjected(string webRootPath)
    {
        if (string.IsNullOrWhiteSpace(webRootPath))
        {
            return false;
        }

        var indexPath = Path.Combine(webRootPath, "index.html");
        if (!File.Exists(indexPath))
        {
            return false;
        }

        var html = File.ReadAllText(indexPath);
        var cleaned = RemoveOldBlock(html);
        // Returns false without writing when no complete marker pair was found.
        if (cleaned.Equals(html, StringComparison.Ordinal))
        {
            return false;
        }

        File.WriteAllText(indexPath, cleaned, Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// Only the first BEGIN marker and the first END marker after it are removed, along with the
    /// text between them; the newlines after the END marker stay. A BEGIN with no END leaves the
    /// content unchanged.
    /// </summary>
    private static string RemoveOldBlock(string content)
    {
        var start = content.IndexOf(StartComment, StringComparison.Ordinal);
        if (start < 0)
        {
            return content;
        }

        var end = content.IndexOf(EndComment, start, StringComparison.Ordinal);
        if (end < 0)
        {
            return content;
        }

        return content.Remove(start, end + EndComment.Length - start);
    }
}
