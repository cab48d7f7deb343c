// Stand-in for Facepunch.Steamworks (Steamworks.Ugc workshop items, queries and the editor): queries find only the items a test registers; publishing is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks.Ugc
{
    /// <summary>
    /// A workshop item. Items exist only once registered with Item.Register.
    /// </summary>
    public partial struct Item
    {
        private static readonly Dictionary<ulong, Item> s_Registered = new Dictionary<ulong, Item>();
        private static readonly HashSet<ulong> s_Subscribed = new HashSet<ulong>();

        public PublishedFileId Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string PreviewImageUrl { get; set; }
        public string Directory { get; set; }
        public Friend Owner { get; set; }
        public bool IsPublic { get; set; }
        public bool IsFriendsOnly { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsInstalled => !string.IsNullOrEmpty(Directory);
        public bool IsSubscribed => s_Subscribed.Contains(Id.Value);
        /// <summary>
        /// Only 0 or 1 in this stub, where Steam reports fractional download progress.
        /// </summary>
        public float DownloadAmount => IsInstalled ? 1f : 0f;

        public Item(PublishedFileId id) : this()
        {
            Id = id;
            IsPublic = true;
        }

        /// <summary>
        /// Makes an item known to queries and GetAsync.
        /// </summary>
        public static void Register(Item item)
        {
            s_Registered[item.Id.Value] = item;
        }

        public static void ClearRegistered()
        {
            s_Registered.Clear();
            s_Subscribed.Clear();
        }

        internal static IEnumerable<Item> Registered => s_Registered.Values;

        public static Task<Item?> GetAsync(PublishedFileId id, int maxageseconds = 1800)
        {
            // maxageseconds is ignored here, and only registered items are found.
            return Task.FromResult(s_Registered.TryGetValue(id.Value, out var item) ? item : (Item?)null);
        }

        public Task<bool> Subscribe()
        {
            bool known = s_Registered.ContainsKey(Id.Value);
            if (known) s_Subscribed.Add(Id.Value);
            return Task.FromResult(known);
        }

        public Task<bool> Unsubscribe()
        {
            return Task.FromResult(s_Subscribed.Remove(Id.Value));
        }

        /// <summary>
        /// An item is downloaded when it has an install directory.
        /// </summary>
        public Task<bool> DownloadAsync(Action<float> progress = null, int milisecondsUpdateDelay = 60, CancellationToken ct = default)
        {
            // Nothing is downloaded: progress is reported once, as 1 or 0, depending on whether a
            // directory was set.
            bool installed = IsInstalled;
            progress?.Invoke(installed ? 1f : 0f);
            return Task.FromResult(installed);
        }

        public override string ToString() => Title + " (" + Id + ")";
    }

    public partial struct ResultPage
    {
        public int ResultCount;
        public int TotalCount;
        public IEnumerable<Item> Entries;

        /// <summary>
        /// Does nothing here, whereas the real ResultPage releases its Steam query handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A workshop query over the registered items.
    /// </summary>
    public partial struct Query
    {
        private const int PageSize = 50;

        private SteamId? subscribedBy;
        private SteamId? publishedBy;
        private PublishedFileId[] fileIds;

        public static Query All => new Query();
        public static Query Items => new Query();

        public Query WhereUserSubscribed(SteamId user)
        {
            subscribedBy = user;
            return this;
        }

        public Query WhereUserPublished(SteamId user)
        {
            publishedBy = user;
            return this;
        }

        public Query WithFileId(params PublishedFileId[] files)
        {
            fileIds = files;
            return this;
        }

        /// <summary>
        /// The user passed to WhereUserSubscribed is not checked, so any registered item the local
        /// user has subscribed to matches. Pages are 50 items and 1-based; a page of 0 or below
        /// gives the first page.
        /// </summary>
        public Task<ResultPage?> GetPageAsync(int page)
        {
            var query = this;
            var matches = Item.Registered
                .Where(i => query.fileIds == null || query.fileIds.Any(f => f.Value == i.Id.Value))
                .Where(i => query.subscribedBy == null || i.IsSubscribed)
                .Where(i => query.publishedBy == null || i.Owner.Id == query.publishedBy.Value)
                .ToList();
            var entries = matches.Skip(Math.Max(0, page - 1) * PageSize).Take(PageSize).ToList();
            return Task.FromResult<ResultPage?>(new ResultPage { ResultCount = entries.Count, TotalCount = matches.Count, Entries = entries });
        }
    }

    public partial struct PublishResult
    {
        public Result Result;
        public PublishedFileId FileId;
        public bool NeedsWorkshopAgreement;

        public bool Success => Result == Result.OK;
    }

    /// <summary>
    /// Builds a workshop submission; submitting is refused (there is no workshop here).
    /// </summary>
    public partial struct Editor
    {
        private PublishedFileId fileId;
        private string title;
        private string description;
        private string content;
        private string preview;
        private string changeLog;
        private int visibility;

        public Editor(PublishedFileId fileId) : this()
        {
            this.fileId = fileId;
        }

        public static Editor NewCommunityFile => new Editor();

        public Editor WithTitle(string t) { title = t; return this; }
        public Editor WithDescription(string t) { description = t; return this; }
        public Editor WithContent(string folderName) { content = folderName; return this; }
        public Editor WithContent(System.IO.DirectoryInfo folder) { content = folder?.FullName; return this; }
        public Editor WithPreviewFile(string path) { preview = path; return this; }
        public Editor WithChangeLog(string t) { changeLog = t; return this; }
        public Editor WithPublicVisibility() { visibility = 0; return this; }
        public Editor WithFriendsOnlyVisibility() { visibility = 1; return this; }
        public Editor WithPrivateVisibility() { visibility = 2; return this; }

        /// <summary>
        /// Always returns AccessDenied and uploads nothing; the title, content and other settings
        /// are discarded.
        /// </summary>
        public Task<PublishResult> SubmitAsync(IProgress<float> progress = null)
        {
            return Task.FromResult(new PublishResult { Result = Result.AccessDenied, FileId = fileId });
        }
    }
}
