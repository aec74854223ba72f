using System;
using System.IO;
using System.Text;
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

        var html = File.ReadAllText(indexPath);
        var block = Start + "\n" + scriptTag + "\n" + End + "\n";
        if (html.Contains(block, StringComparison.Ordinal))
            return;

        // Remove a block with different script body/order after plugin upgrades.
        html = Remove(html);

        var insertAt = html.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (insertAt < 0)
        {
            logger.LogWarning("Watch Orders could not inject its Web integration because index.html has no body end tag");
            return;
        }

        File.WriteAllText(indexPath, html.Insert(insertAt, block), Encoding.UTF8);
    }

    public static void RemoveInjected(string webRootPath)
    {
        var indexPath = Path.Combine(webRootPath, "index.html");
        if (File.Exists(indexPath))
            File.WriteAllText(indexPath, Remove(File.ReadAllText(indexPath)), Encoding.UTF8);
    }

    private static string Remove(string content)
    {
        var s = content.IndexOf(Start, StringComparison.Ordinal);
        if (s < 0)
            return content;
        var e = content.IndexOf(End, s, StringComparison.Ordinal);
        return e < 0 ? content : content.Remove(s, e + End.Length - s).TrimEnd() + "\n";
    }
}
