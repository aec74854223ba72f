/*
 * Empties the shared items proxy cache when server data changes. Any library item that is added,
 * updated or removed clears every entry. A user update or saved user data clears only that user's
 * entries. StartAsync attaches these handlers and StopAsync detaches them.
 */
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Events;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Hosting;

namespace Jellyfin.Plugin.Multilang.Services {
    public sealed class ItemsProxyInvalidationService : IHostedService {
        private ILibraryManager _libraryManager; private IUserManager _userManager; private IUserDataManager _userDataManager; private ItemsProxyCache _cache;
        public ItemsProxyInvalidationService(ILibraryManager library, IUserManager users, IUserDataManager userData, ItemsProxyCache cache) {
            _libraryManager = library;
            _userManager = users;
            _userDataManager = userData;
            _cache = cache;
        }
        public Task StartAsync(CancellationToken cancellationToken) {
            _libraryManager.ItemAdded += LibraryChanged; _libraryManager.ItemUpdated += LibraryChanged; _libraryManager.ItemRemoved += LibraryChanged;
            _userManager.OnUserUpdated += UserChanged;
            _userDataManager.UserDataSaved += UserDataChanged;
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken cancellationToken) {
            _libraryManager.ItemAdded -= LibraryChanged; _libraryManager.ItemUpdated -= LibraryChanged; _libraryManager.ItemRemoved -= LibraryChanged;
            _userManager.OnUserUpdated -= UserChanged;
            _userDataManager.UserDataSaved -= UserDataChanged;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Every clear bumps the cache generation, so a Store call still carrying the older
        /// generation is refused.
        /// </summary>
        private void LibraryChanged(object? sender, ItemChangeEventArgs args) => _cache.ClearAll();
        /// <summary>
        /// User ids are formatted with "N", 32 hex digits without hyphens, and only entries whose
        /// UserId has exactly that form are removed.
        /// </summary>
        private void UserChanged(object? sender, GenericEventArgs<User> args) => _cache.ClearUser(args.Argument.Id.ToString("N"));
        private void UserDataChanged(object? sender, UserDataSaveEventArgs args) => _cache.ClearUser(args.UserId.ToString("N"));
    }
}
