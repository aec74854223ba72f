/*
 * Adds or removes a marked script block in the web client's index.html. EnsureInjected and
 * RemoveInjected each hand a text transform to UpdateIndex. UpdateIndex holds a named mutex, reads
 * the file, applies the transform, and writes only when the text changed. It writes through a
 * temporary file that is then moved over the original. Remove cuts out the marked span, so a new
 * tag replaces an old block instead of adding a second one.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.WatchOrders.Services.Injection;

internal static class WebScriptInjector
{
    private const string Start = "<!-- BEGIN Watch Orders Plugin -->";
    private const string End = "<!-- END Watch Orders Plugin -->";

    public static void EnsureInjected(string webRootPath, string scriptTag, ILogger logger)
    {
        var indexPath = Path.Combine(webRootPath, "index.html");
        if (!File.Exists(indexPath))
        {
            logger.LogWarning("Watch Orders could not find Jellyfin Web index.html at {Path}", indexPath);
            return;
        }

        UpdateIndex(indexPath, original =>
        {
            var block = $"{Start}\n{scriptTag}\n{End}\n";
            // If this exact block is already present, the text is returned unchanged and
            // UpdateIndex skips the write.
            if (original.Contains(block, StringComparison.Ordinal))
            {
                return original;
            }

            // Clears any older block first, for example one with a different version query string,
            // before the body end tag is searched.
            var cleared = Remove(original);
            var bodyEnd = cleared.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (bodyEnd < 0)
            {
                logger.LogWarning("Watch Orders could not inject its Web integration because index.html has no body end tag");
                return original;
            }

            // The block goes just before the first "</body>", matched case-insensitively.
            return cleared.Insert(bodyEnd, block);
        });
    }

    public static void RemoveInjected(string webRootPath)
    {
        var indexPath = Path.Combine(webRootPath, "index.html");
        if (File.Exists(indexPath))
        {
            UpdateIndex(indexPath, Remove);
        }
    }

    private static void UpdateIndex(string indexPath, Func<string, string> update)
    {
        // Every process that uses this mutex name waits its turn, so two concurrent edits of
        // index.html cannot interleave.
        using var mutex = new Mutex(false, "Jellyfin.Web.IndexHtml");
        if (!mutex.WaitOne(TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException("Timed out waiting to update Jellyfin Web index.html.");
        }

        var temporaryPath = indexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var original = File.ReadAllText(indexPath);
            var updated = update(original);
            if (updated == original)
            {
                return;
            }

            File.WriteAllText(temporaryPath, updated, Encoding.UTF8);
            File.Move(temporaryPath, indexPath, true);
        }
        finally
        {
            mutex.ReleaseMutex();
            // After a successful move the temporary path no longer exists, and deleting a missing
            // file does not throw.
            File.Delete(temporaryPath);
        }
    }

    private static string Remove(string content)
    {
        var start = content.IndexOf(Start, StringComparison.Ordinal);
        if (start < 0)
        {
            return content;
        }

        // The end marker is searched only after the start marker; if it is missing, the content is
        // returned untouched.
        var end = content.IndexOf(End, start, StringComparison.Ordinal);
        if (end < 0)
        {
            return content;
        }

        // Trailing whitespace at the end of the whole remaining text is collapsed to a single
        // newline.
        return content.Remove(start, (end + End.Length) - start).TrimEnd() + "\n";
    }
}
