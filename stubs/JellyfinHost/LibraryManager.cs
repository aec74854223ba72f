// Stands in for the server's library manager (ILibraryManager) and item repository
// (IItemRepository): an in-memory library of real BaseItem objects loaded from <data>/library.json
// under an AggregateFolder root and a UserRootFolder holding the library folders. Items the plug-ins
// create, save or delete go into it and raise ItemAdded/ItemUpdated/ItemRemoved.
using System.Collections.Concurrent;
using System.Text.Json;
using Jellyfin.Extensions.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Persistence;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Resolvers;
using MediaBrowser.Controller.Sorting;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Querying;

namespace JellyfinHost;

public sealed class LibraryManager : ILibraryManager, IItemRepository
{
    private sealed record ItemRecord(Guid Id, string Type, string Name, Guid? ParentId, int? ProductionYear, int? IndexNumber,
        int? ParentIndexNumber, Dictionary<string, string>? ProviderIds, string? CollectionType, string? Overview, string[]? Genres,
        long? RunTimeTicks, DateTime? PremiereDate, string? OriginalTitle, Guid[]? LinkedChildren, string? Image);

    /// <summary>
    /// Every item lives only in this dictionary and nothing is written to a database, so items
    /// created, updated or deleted here are gone after a restart, unlike in the server's library.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BaseItem> _items = new();
    private readonly ServerConfigurationManager _config;
    private readonly UserRootFolder _userRoot;

    public LibraryManager(ServerConfigurationManager config)
    {
        _config = config;
        var rootPath = config.ApplicationPaths.RootFolderPath;
        RootFolder = new AggregateFolder { Id = GetNewItemId(rootPath, typeof(AggregateFolder)), Path = rootPath, Name = "root", IsRoot = true };
        var userRootPath = Path.Combine(rootPath, "default");
        _userRoot = new UserRootFolder { Id = GetNewItemId(userRootPath, typeof(UserRootFolder)), Path = userRootPath, Name = "Media Folders", ParentId = RootFolder.Id };
        _items[RootFolder.Id] = RootFolder;
        _items[_userRoot.Id] = _userRoot;
    }

    public event EventHandler<ItemChangeEventArgs>? ItemAdded;
    public event EventHandler<ItemChangeEventArgs>? ItemUpdated;
    public event EventHandler<ItemChangeEventArgs>? ItemRemoved;

    public AggregateFolder RootFolder { get; }

    /// <summary>Reads library.json: parents first; seasons and episodes take their series and season from their parents.</summary>
    public void Load(string file)
    {
        var records = File.Exists(file) ? JsonSerializer.Deserialize<ItemRecord[]>(File.ReadAllText(file), JsonDefaults.Options) ?? [] : [];
        var dataDir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        foreach (var r in records)
        {
            BaseItem item = r.Type switch
            {
                "Movie" => new Movie(),
                "Series" => new Series(),
                "Season" => new Season(),
                "Episode" => new Episode(),
                "BoxSet" => new BoxSet { LinkedChildren = (r.LinkedChildren ?? []).Select(id => new LinkedChild { ItemId = id, Type = LinkedChildType.Manual }).ToArray() },
                "CollectionFolder" => new CollectionFolder { CollectionType = Enum.TryParse<CollectionType>(r.CollectionType, true, out var type) ? type : null },
                "Folder" => new Folder(),
                _ => throw new InvalidDataException($"library.json: unknown Type {r.Type}")
            };
            item.Id = r.Id;
            item.Name = r.Name;
            item.ParentId = r.ParentId ?? _userRoot.Id;
            if (GetItemById(item.ParentId) is CollectionFolder library)
            {
                item.ParentId = library.PhysicalFolderIds[0];
            }
            else if (item is CollectionFolder collection)
            {
                // As the server: a library folder under the user's root shows the children of its
                // physical folder, which lies under the aggregate root.
                var physical = new Folder { Name = r.Name, Path = Path.Combine(RootFolder.Path, r.Name), ParentId = RootFolder.Id };
                physical.Id = GetNewItemId(physical.Path, typeof(Folder));
                _items[physical.Id] = physical;
                collection.Path = Path.Combine(_userRoot.Path, r.Name);
                collection.PhysicalLocationsList = [physical.Path];
                collection.PhysicalFolderIds = [physical.Id];
            }

            item.ProductionYear = r.ProductionYear;
            item.IndexNumber = r.IndexNumber;
            item.ParentIndexNumber = r.ParentIndexNumber;
            item.ProviderIds = r.ProviderIds ?? [];
            item.Overview = r.Overview;
            item.Genres = r.Genres ?? [];
            item.RunTimeTicks = r.RunTimeTicks;
            item.PremiereDate = r.PremiereDate;
            item.OriginalTitle = r.OriginalTitle;
            item.DateCreated = item.DateModified = item.DateLastSaved = DateTime.UtcNow;
            if (r.Image is not null)
            {
                var image = Path.Combine(dataDir, r.Image);
                item.SetImage(new ItemImageInfo { Type = ImageType.Primary, Path = image, DateModified = File.GetLastWriteTimeUtc(image) }, 0);
            }

            if (item is Season season && GetItemById(item.ParentId) is Series series)
            {
                season.SeriesId = series.Id;
                season.SeriesName = series.Name;
                season.SeriesPresentationUniqueKey = series.GetPresentationUniqueKey();
            }
            else if (item is Episode episode && GetItemById(item.ParentId) is Season parent)
            {
                episode.SeasonId = parent.Id;
                episode.SeasonName = parent.Name;
                episode.SeriesId = parent.SeriesId;
                episode.SeriesName = parent.SeriesName;
                episode.SeriesPresentationUniqueKey = parent.SeriesPresentationUniqueKey;
                episode.ParentIndexNumber ??= parent.IndexNumber;
            }

            item.PresentationUniqueKey = item.CreatePresentationUniqueKey();
            _items[item.Id] = item;
        }
    }

    public Folder GetUserRootFolder() => _userRoot;

    public BaseItem? GetItemById(Guid id) => _items.GetValueOrDefault(id);

    public Guid GetNewItemId(string key, Type type)
    {
        var dataPath = _config.ApplicationPaths.ProgramDataPath;
        if (key.StartsWith(dataPath, StringComparison.Ordinal))
        {
            key = key[dataPath.Length..].TrimStart('/', '\\').Replace('/', '\\');
        }

        return (type.FullName + key.ToLowerInvariant()).GetMD5();
    }

    public void RegisterItem(BaseItem item) => _items[item.Id] = item;

    /// <summary>
    /// This throws here, while the server creates the single item; only CreateItems stores new
    /// items.
    /// </summary>
    public void CreateItem(BaseItem item, BaseItem? parent) => throw new NotImplementedException();

    public void CreateItems(IReadOnlyList<BaseItem> items, BaseItem? parent, CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            _items[item.Id] = item;
            ItemAdded?.Invoke(this, new ItemChangeEventArgs { Item = item, Parent = parent ?? item.GetParent() });
        }
    }

    public Task UpdateItemAsync(BaseItem item, BaseItem parent, ItemUpdateType updateReason, CancellationToken cancellationToken)
    {
        // Only DateLastSaved is stamped, the item stored and ItemUpdated raised; the server also
        // saves the item to its database and runs its metadata savers.
        item.DateLastSaved = DateTime.UtcNow;
        _items[item.Id] = item;
        ItemUpdated?.Invoke(this, new ItemChangeEventArgs { Item = item, Parent = parent, UpdateReason = updateReason });
        return Task.CompletedTask;
    }

    /// <summary>As the server: the item goes with everything below it.</summary>
    public void DeleteItem(BaseItem item, DeleteOptions options)
    {
        // options are ignored, so no file on disk is deleted even with DeleteFileLocation set,
        // where the server deletes it.
        var parent = item.GetParent();
        var gone = item is Folder folder ? folder.GetRecursiveChildren(false).Prepend(item) : [item];
        foreach (var child in gone)
        {
            _items.TryRemove(child.Id, out _);
        }

        ItemRemoved?.Invoke(this, new ItemChangeEventArgs { Item = item, Parent = parent });
    }

    /// <summary>As the server: the library folders whose physical folder holds the item.</summary>
    public List<Folder> GetCollectionFolders(BaseItem item)
    {
        var top = item.GetParents().Prepend(item).LastOrDefault(i => i.ParentId == RootFolder.Id);
        return _userRoot.Children.OfType<CollectionFolder>().Where(c => top is not null && c.PhysicalFolderIds.Contains(top.Id)).Cast<Folder>().ToList();
    }

    public LibraryOptions GetLibraryOptions(BaseItem item)
        => GetCollectionFolders(item).OfType<CollectionFolder>().FirstOrDefault()?.GetLibraryOptions() ?? new LibraryOptions();

    public BaseItem? FindByPath(string path, bool? isFolder) => throw new NotImplementedException();

    public IReadOnlyList<BaseItem> GetItemList(InternalItemsQuery query) => Page(Query(query), query).ToArray();

    public QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query)
    {
        var all = Query(query).ToArray();
        return new QueryResult<BaseItem>(query.StartIndex, all.Length, Page(all, query).ToArray());
    }

    public IEnumerable<BaseItem> Sort(IEnumerable<BaseItem> items, User? user, IEnumerable<ItemSortBy> sortBy, SortOrder sortOrder) => throw new NotImplementedException();

    public IEnumerable<BaseItem> Sort(IEnumerable<BaseItem> items, User? user, IEnumerable<(ItemSortBy, SortOrder)> orderBy)
    {
        IOrderedEnumerable<BaseItem>? sorted = null;
        foreach (var (by, order) in orderBy)
        {
            // Only SortName is honoured: every other sort key maps to 0, and because OrderBy is
            // stable those items keep their input order; the server sorts by each ItemSortBy.
            Func<BaseItem, IComparable?> key = by == ItemSortBy.SortName ? i => i.SortName : i => 0;
            var descending = order == SortOrder.Descending;
            sorted = sorted is null
                ? descending ? items.OrderByDescending(key) : items.OrderBy(key)
                : descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
        }

        return sorted ?? items;
    }

    /// <summary>
    /// The query fields the plug-ins and the host's items routes set. Without a parent a user sees
    /// only items inside the library folders open to them, as the server's queries are bound to them.
    /// </summary>
    private IEnumerable<BaseItem> Query(InternalItemsQuery q)
    {
        IEnumerable<BaseItem> items = _items.Values;
        if (q.ParentId != Guid.Empty)
        {
            // As the server: below a library folder means below its physical folders.
            var ancestors = GetItemById(q.ParentId) is CollectionFolder library ? library.PhysicalFolderIds : [q.ParentId];
            items = items.Where(i => q.Recursive ? i.GetParents().Any(p => ancestors.Contains(p.Id)) : i.ParentId == q.ParentId);
            items = q.User is null ? items : items.Where(i => i.IsVisible(q.User));
        }
        else
        {
            items = items.Where(i => i != RootFolder && i.ParentId != RootFolder.Id
                && (q.User is null || (i.IsVisible(q.User) && GetCollectionFolders(i).Any(f => f.IsVisible(q.User)))));
        }

        if (q.IncludeItemTypes.Length > 0)
        {
            items = items.Where(i => q.IncludeItemTypes.Contains(i.GetBaseItemKind()));
        }

        if (q.HasAnyProviderId is { Count: > 0 } ids)
        {
            items = items.Where(i => ids.Any(p => i.ProviderIds.GetValueOrDefault(p.Key) == p.Value));
        }

        if (!string.IsNullOrEmpty(q.SearchTerm))
        {
            items = items.Where(i => i.Name?.Contains(q.SearchTerm, StringComparison.OrdinalIgnoreCase) == true);
        }

        return Sort(items, q.User, q.OrderBy);
    }

    private static IEnumerable<BaseItem> Page(IEnumerable<BaseItem> items, InternalItemsQuery q)
    {
        items = items.Skip(q.StartIndex ?? 0);
        return q.Limit is int limit ? items.Take(limit) : items;
    }

    /// <summary>
    /// This member and every one after it throw NotImplementedException, as do CreateItem,
    /// FindByPath and the Sort overload taking a single SortOrder; the server implements them all.
    /// </summary>
    public List<Folder> GetCollectionFolders(BaseItem item, IEnumerable<Folder> allUserRootChildren) => throw new NotImplementedException();
    public T? GetItemById<T>(Guid id) where T : BaseItem => throw new NotImplementedException();
    public T? GetItemById<T>(Guid id, Guid userId) where T : BaseItem => throw new NotImplementedException();
    public T? GetItemById<T>(Guid id, User? user) where T : BaseItem => throw new NotImplementedException();
    public bool IsScanRunning => throw new NotImplementedException();
    public BaseItem? ResolvePath(FileSystemMetadata fileInfo, Folder? parent = default, IDirectoryService? directoryService = default) => throw new NotImplementedException();
    public IEnumerable<BaseItem> ResolvePaths(IEnumerable<FileSystemMetadata> files, IDirectoryService directoryService, Folder parent, LibraryOptions libraryOptions, CollectionType? collectionType = default) => throw new NotImplementedException();
    public Person? GetPerson(string name) => throw new NotImplementedException();
    public MusicArtist GetArtist(string name) => throw new NotImplementedException();
    public MusicArtist GetArtist(string name, DtoOptions options) => throw new NotImplementedException();
    public Studio GetStudio(string name) => throw new NotImplementedException();
    public Genre GetGenre(string name) => throw new NotImplementedException();
    public MusicGenre GetMusicGenre(string name) => throw new NotImplementedException();
    public Year GetYear(int value) => throw new NotImplementedException();
    public Task ValidatePeopleAsync(IProgress<double> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ValidateMediaLibrary(IProgress<double> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ValidateTopLibraryFolders(CancellationToken cancellationToken, bool removeRoot = false) => throw new NotImplementedException();
    public Task UpdateImagesAsync(BaseItem item, bool forceUpdate = false) => throw new NotImplementedException();
    public List<VirtualFolderInfo> GetVirtualFolders() => throw new NotImplementedException();
    public List<VirtualFolderInfo> GetVirtualFolders(bool includeRefreshState) => throw new NotImplementedException();
    public Task<IEnumerable<Video>> GetIntros(BaseItem item, User user) => throw new NotImplementedException();
    public void AddParts(IEnumerable<IResolverIgnoreRule> rules, IEnumerable<IItemResolver> resolvers, IEnumerable<IIntroProvider> introProviders, IEnumerable<IBaseItemComparer> itemComparers, IEnumerable<ILibraryPostScanTask> postScanTasks) => throw new NotImplementedException();
    public Task UpdateItemsAsync(IReadOnlyList<BaseItem> items, BaseItem parent, ItemUpdateType updateReason, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ReattachUserDataAsync(BaseItem item, CancellationToken cancellationToken) => throw new NotImplementedException();
    public BaseItem RetrieveItem(Guid id) => throw new NotImplementedException();
    public CollectionType? GetContentType(BaseItem item) => throw new NotImplementedException();
    public CollectionType? GetInheritedContentType(BaseItem item) => throw new NotImplementedException();
    public CollectionType? GetConfiguredContentType(BaseItem item) => throw new NotImplementedException();
    public CollectionType? GetConfiguredContentType(string path) => throw new NotImplementedException();
    public List<FileSystemMetadata> NormalizeRootPathList(IEnumerable<FileSystemMetadata> paths) => throw new NotImplementedException();
    public void DeleteItemsUnsafeFast(IEnumerable<BaseItem> items) => throw new NotImplementedException();
    public void DeleteItem(BaseItem item, DeleteOptions options, bool notifyParentItem) => throw new NotImplementedException();
    public void DeleteItem(BaseItem item, DeleteOptions options, BaseItem parent, bool notifyParentItem) => throw new NotImplementedException();
    public UserView GetNamedView(User user, string name, Guid parentId, CollectionType? viewType, string sortName) => throw new NotImplementedException();
    public UserView GetNamedView(User user, string name, CollectionType? viewType, string sortName) => throw new NotImplementedException();
    public UserView GetNamedView(string name, CollectionType viewType, string sortName) => throw new NotImplementedException();
    public UserView GetNamedView(string name, Guid parentId, CollectionType? viewType, string sortName, string uniqueId) => throw new NotImplementedException();
    public UserView GetShadowView(BaseItem parent, CollectionType? viewType, string sortName) => throw new NotImplementedException();
    public int? GetSeasonNumberFromPath(string path, Guid? parentId) => throw new NotImplementedException();
    public bool FillMissingEpisodeNumbersFromPath(Episode episode, bool forceRefresh) => throw new NotImplementedException();
    public ItemLookupInfo ParseName(string name) => throw new NotImplementedException();
    public IEnumerable<BaseItem> FindExtras(BaseItem owner, IReadOnlyList<FileSystemMetadata> fileSystemChildren, IDirectoryService directoryService) => throw new NotImplementedException();
    public IReadOnlyList<PersonInfo> GetPeople(BaseItem item) => throw new NotImplementedException();
    public IReadOnlyList<PersonInfo> GetPeople(InternalPeopleQuery query) => throw new NotImplementedException();
    public IReadOnlyList<Person> GetPeopleItems(InternalPeopleQuery query) => throw new NotImplementedException();
    public void UpdatePeople(BaseItem item, List<PersonInfo> people) => throw new NotImplementedException();
    public Task UpdatePeopleAsync(BaseItem item, IReadOnlyList<PersonInfo> people, CancellationToken cancellationToken) => throw new NotImplementedException();
    public IReadOnlyList<Guid> GetItemIds(InternalItemsQuery query) => throw new NotImplementedException();
    public IReadOnlyList<string> GetPeopleNames(InternalPeopleQuery query) => throw new NotImplementedException();
    public QueryResult<BaseItem> QueryItems(InternalItemsQuery query) => throw new NotImplementedException();
    public string GetPathAfterNetworkSubstitution(string path, BaseItem? ownerItem = default) => throw new NotImplementedException();
    public Task<ItemImageInfo> ConvertImageToLocal(BaseItem item, ItemImageInfo image, int imageIndex, bool removeOnFailure = true) => throw new NotImplementedException();
    public IReadOnlyList<BaseItem> GetItemList(InternalItemsQuery query, bool allowExternalContent) => throw new NotImplementedException();
    public IReadOnlyList<BaseItem> GetItemList(InternalItemsQuery query, List<BaseItem> parents) => throw new NotImplementedException();
    public IReadOnlyList<BaseItem> GetLatestItemList(InternalItemsQuery query, IReadOnlyList<BaseItem> parents, CollectionType collectionType) => throw new NotImplementedException();
    public IReadOnlyList<string> GetNextUpSeriesKeys(InternalItemsQuery query, IReadOnlyCollection<BaseItem> parents, DateTime dateCutoff) => throw new NotImplementedException();
    public bool IgnoreFile(FileSystemMetadata file, BaseItem parent) => throw new NotImplementedException();
    public Guid GetStudioId(string name) => throw new NotImplementedException();
    public Guid GetGenreId(string name) => throw new NotImplementedException();
    public Guid GetMusicGenreId(string name) => throw new NotImplementedException();
    public Task AddVirtualFolder(string name, CollectionTypeOptions? collectionType, LibraryOptions options, bool refreshLibrary) => throw new NotImplementedException();
    public Task RemoveVirtualFolder(string name, bool refreshLibrary) => throw new NotImplementedException();
    public void AddMediaPath(string virtualFolderName, MediaPathInfo mediaPath) => throw new NotImplementedException();
    public void UpdateMediaPath(string virtualFolderName, MediaPathInfo mediaPath) => throw new NotImplementedException();
    public void RemoveMediaPath(string virtualFolderName, string mediaPath) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetGenres(InternalItemsQuery query) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetMusicGenres(InternalItemsQuery query) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetStudios(InternalItemsQuery query) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetArtists(InternalItemsQuery query) => throw new NotImplementedException();
    public IReadOnlyDictionary<string, MusicArtist[]> GetArtists(IReadOnlyList<string> names) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetAlbumArtists(InternalItemsQuery query) => throw new NotImplementedException();
    public QueryResult<ValueTuple<BaseItem, ItemCounts>> GetAllArtists(InternalItemsQuery query) => throw new NotImplementedException();
    public int GetCount(InternalItemsQuery query) => throw new NotImplementedException();
    public ItemCounts GetItemCounts(InternalItemsQuery query) => throw new NotImplementedException();
    public Task RunMetadataSavers(BaseItem item, ItemUpdateType updateReason) => throw new NotImplementedException();
    public BaseItem GetParentItem(Guid? parentId, Guid? userId) => throw new NotImplementedException();
    public void QueueLibraryScan() => throw new NotImplementedException();
    public void CreateShortcut(string virtualFolderPath, MediaPathInfo pathInfo) => throw new NotImplementedException();
    public void DeleteItem(IReadOnlyList<Guid> ids) => throw new NotImplementedException();
    public void SaveItems(IReadOnlyList<BaseItem> items, CancellationToken cancellationToken) => throw new NotImplementedException();
    public void SaveImages(BaseItem item) => throw new NotImplementedException();
    public QueryResult<BaseItem> GetItems(InternalItemsQuery filter) => throw new NotImplementedException();
    public IReadOnlyList<Guid> GetItemIdsList(InternalItemsQuery filter) => throw new NotImplementedException();
    public IReadOnlyList<BaseItem> GetLatestItemList(InternalItemsQuery filter, CollectionType collectionType) => throw new NotImplementedException();
    public IReadOnlyList<string> GetNextUpSeriesKeys(InternalItemsQuery filter, DateTime dateCutoff) => throw new NotImplementedException();
    public void UpdateInheritedValues() => throw new NotImplementedException();
    public IReadOnlyList<string> GetMusicGenreNames() => throw new NotImplementedException();
    public IReadOnlyList<string> GetStudioNames() => throw new NotImplementedException();
    public IReadOnlyList<string> GetGenreNames() => throw new NotImplementedException();
    public IReadOnlyList<string> GetAllArtistNames() => throw new NotImplementedException();
    public Task<bool> ItemExistsAsync(Guid id) => throw new NotImplementedException();
    public bool GetIsPlayed(User user, Guid id, bool recursive) => throw new NotImplementedException();
    public IReadOnlyDictionary<string, MusicArtist[]> FindArtists(IReadOnlyList<string> artistNames) => throw new NotImplementedException();
}
