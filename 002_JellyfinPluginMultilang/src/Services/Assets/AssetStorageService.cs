using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.Multilang.Data;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Multilang.Services.Assets {
    /// <summary>
    /// Local artwork storage ("local" asset storage mode): downloads provider images into
    /// {DataPath}/multilang/assets/{itemId}/ and serves them back under /Multilang/Assets/.
    /// </summary>
    public sealed class AssetStorageService {
        /// <summary>Largest image accepted, in bytes.</summary>
        public const int MaxImageBytes = 8 * 1024 * 1024;

        private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase) {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".webp"] = "image/webp",
            [".gif"] = "image/gif"
        };

        private readonly TranslationStore _store;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<AssetStorageService> _logger;

        public AssetStorageService(TranslationStore store, IHttpClientFactory httpClientFactory, ILogger<AssetStorageService> logger) {
            _store = store;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Stores the image at an https URL for an item and returns its local path
        /// (/Multilang/Assets/{itemId}/{file}); the file name is the SHA-256 of the URL. With
        /// reuseExisting an already stored file is not downloaded again. When the URL is not https,
        /// the answer is not a success, not an image or larger than MaxImageBytes, nothing is
        /// stored and the source URL is returned, so the remote image stays in use.
        /// </summary>
        public async Task<string> StoreAsync(string itemId, string sourceUrl, bool reuseExisting, CancellationToken cancellationToken) {
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) {
                _logger.LogWarning("Multilang asset not stored, not an https URL: {Url}", sourceUrl);
                return sourceUrl;
            }

            var extension = Path.GetExtension(uri.AbsolutePath);
            var file = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)))
                + (MimeTypes.ContainsKey(extension) ? extension.ToLowerInvariant() : ".jpg");
            var directory = Path.Combine(_store.AssetsDirectory, itemId);
            var path = Path.Combine(directory, file);
            if (!reuseExisting || !File.Exists(path)) {
                try {
                    var client = _httpClientFactory.CreateClient();
                    client.Timeout = TimeSpan.FromSeconds(15);
                    using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.Ordinal) != true) {
                        throw new HttpRequestException("Artwork URL did not return an image.");
                    }

                    // Bodies larger than MaxImageBytes make this call throw HttpRequestException.
                    await response.Content.LoadIntoBufferAsync(MaxImageBytes, cancellationToken).ConfigureAwait(false);
                    var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    Directory.CreateDirectory(directory);
                    await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
                } catch (HttpRequestException exception) {
                    _logger.LogWarning(exception, "Unable to store Multilang asset {Url}", sourceUrl);
                    return sourceUrl;
                } catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested) {
                    _logger.LogWarning(exception, "Multilang asset download timed out {Url}", sourceUrl);
                    return sourceUrl;
                }
            }

            return TranslationStore.LocalAssetUrlPrefix + itemId + "/" + file;
        }

        /// <summary>
        /// Resolves a path below /Multilang/Assets/ to a stored file and its image MIME type; false
        /// for paths outside the asset folder, missing files and unknown file types.
        /// </summary>
        public bool TryResolveLocalAsset(string path, out string filePath, out string mimeType) {
            mimeType = string.Empty;
            if (!_store.TryNormalizeLocalAssetPath(path, out filePath) ||
                !File.Exists(filePath) ||
                !MimeTypes.TryGetValue(Path.GetExtension(filePath), out var mime)) {
                filePath = string.Empty;
                return false;
            }

            mimeType = mime;
            return true;
        }
    }
}
