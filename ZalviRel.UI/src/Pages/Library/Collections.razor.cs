/*
 * A Blazor page at /collections that lists, creates, edits, duplicates and deletes collections,
 * and drives the edit form and the grid from one hand-written render tree. OnInitializedAsync
 * stops early when the portfolio module is absent. Otherwise it subscribes to catalog-change and
 * rendition-progress callbacks, builds the select options and client names, resolves the server
 * base URL and loads the grid through LoadAsync. Editing works on a detached copy in _editing,
 * with the German and English texts held in separate buffers that BuildTexts merges only on save.
 * The _original* snapshots decide whether a save needs a confirmation or a republish notification.
 * Image removal and reordering write to the repository at once, while the form fields persist only
 * through SaveAsync.
 */
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using System.Globalization;
using System.Linq.Expressions;

namespace ZalviRel.UI.Pages.Library;

/// <summary>Manages photographer collections (full CRUD).</summary>
/// <remarks>
/// <para>Collections are reusable sets of images: a gallery to send, a shortlist, a
/// social-media selection. A collection has a slug (URL name), a visibility (private,
/// protected via access code, or public), an optional client and titles/descriptions in German
/// and English. The images of the collection being edited can be reordered, removed and marked
/// as cover.</para>
/// </remarks>
[Route("/collections")]
public class Collections : ComponentBase, IDisposable
{
    /// <summary>The collection being edited, or null.</summary>
    private Collection? _editing;

    /// <summary>
    /// True from BeginCreate until the next BeginEdit. It chooses AddAsync over UpdateAsync, makes
    /// ValidateSlug compare against every row instead of skipping the row's own id, and hides the
    /// image card and the gallery link.
    /// </summary>
    private bool _isNew;
    /// <summary>
    /// The localized message of the first failed ValidateSlug check. Null means the slug passed;
    /// CanSave requires null, and the editor shows the message under the slug input.
    /// </summary>
    private string? _slugError;
    /// <summary>
    /// Set while a remove or reorder write is pending. Both item methods return early while it is
    /// set, and the tile buttons render disabled, so at most one item write runs at a time from
    /// this page.
    /// </summary>
    private bool _itemsBusy;

    /// <summary>The visibility loaded with the collection being edited — the basis of the
    /// opt-in decision (switching to <c>Public</c> makes a
    /// previously internal collection world-visible, so it takes a deliberate confirmation).</summary>
    private CollectionVisibility _originalVisibility;

    /// <summary>The Watermark loaded with the collection being edited — compared on save so a
    /// toggled watermark can be made gallery-delivery-effective.</summary>
    private bool _originalWatermark;

    /// <summary>The download-permission flag loaded with the collection being edited — compared
    /// on save so a newly granted download permission reaches the private gallery.</summary>
    private bool _originalAllowZipDownload;

    /// <summary>Cancels the rendition-progress subscription on disposal.</summary>
    private IDisposable? _renditionSubscription;

    /// <summary>Whether the component has been disposed (guards the subscription callback).</summary>
    private bool _disposed;

    /// <summary>
    /// Re-entry guard for SaveAsync, which GenerateAccessCodeAsync and RevokeAccessCodeAsync also
    /// reach. It also keeps the Save button disabled while a save is in flight.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Re-entry guard for DuplicateAsync. It is also bound to the duplicate button of every grid
    /// row, so a second row cannot be copied while one copy is running.
    /// </summary>
    private bool _duplicating;

    /// <summary>The server's enforced base URL — the share/download links
    /// are absolute server URLs, not this app's UI URLs.</summary>
    private string? _serverBaseUrl;

    /// <summary>
    /// The grid rows, replaced by every LoadAsync. ValidateSlug and CopySlug check uniqueness
    /// against this list, so their answer is only as fresh as the last load.
    /// </summary>
    private IReadOnlyList<Collection> _collections = [];
    /// <summary>
    /// Built once in OnInitializedAsync, one entry per enum value, in the enum's declared order.
    /// </summary>
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<CollectionVisibility>> _visibilityOptions = [];
    /// <summary>
    /// Starts with a null entry, so choosing it sets ClientId to null and the collection has no
    /// client.
    /// </summary>
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<Guid?>> _clientOptions = [];
    /// <summary>
    /// Id-to-name lookup for the grid's client column. ToDictionary throws if the repository
    /// returns two clients with the same id.
    /// </summary>
    private Dictionary<Guid, string> _clientNames = new();
    /// <summary>
    /// The images of the edited collection in display order. MoveItemAsync sends the positions in
    /// this list to the repository, not the items' SortOrder values.
    /// </summary>
    private List<CollectionItem> _items = [];
    /// <summary>
    /// The last known progress per collection id, fed by LoadAsync and OnRenditionProgress. Entries
    /// are added or overwritten here, so a finished run stays with Completed equal to Total.
    /// </summary>
    private readonly Dictionary<Guid, RenditionProgress> _renditionProgress = new();
    /// <summary>
    /// Picked-image counts per collection id; a collection without an entry reads as 0 through
    /// GetValueOrDefault.
    /// </summary>
    private IReadOnlyDictionary<Guid, int> _pickedCounts = new Dictionary<Guid, int>();
    /// <summary>
    /// Buffers bound to the four text inputs; they reach _editing.Texts only through BuildTexts in
    /// SaveAsync, so cancelling discards them.
    /// </summary>
    private string _titleDe = string.Empty;
    private string _descriptionDe = string.Empty;
    private string _titleEn = string.Empty;
    private string _descriptionEn = string.Empty;

    [Inject] private ICollectionRepository Repository { get; set; } = null!;
    [Inject] private IClientRepository ClientRepository { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private ISettingsRepository SettingsRepository { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;
    [Inject] private IPortfolioRenditionService RenditionService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = null!;
    [Inject] private PortfolioAvailability Portfolio { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Mirrors the first two checks of ValidateSlug without re-running it. A blank slug gives
    /// false; the slug "summer" with no recorded error gives true, even before uniqueness is
    /// checked on save.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Slug) && _slugError == null;

    /// <summary>
    /// The absolute public link of the edited collection. Empty
    /// until there is something to link: a collection without an access code (code) or
    /// without a slug (public).
    /// </summary>
    private string GalleryLink =>
        _editing?.Visibility switch
        {
            CollectionVisibility.Code when _editing.AccessCode is { } code => $"g/{code}",
            CollectionVisibility.Public when _editing.Slug is { Length: > 0 } slug => $"p/{slug}",
            _ => null,
        } is { } path
            ? ServerConnectionDefaults.TryBuildUri(_serverBaseUrl, path)?.AbsoluteUri
              ?? ServerConnectionDefaults.TryBuildUri(Navigation.BaseUri, path)?.AbsoluteUri
              ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Returns an empty string both for no client and for an id missing from the lookup, for
    /// example a client added after the page loaded.
    /// </summary>
    private string ClientNameFor(Guid? clientId) =>
        clientId is { } id ? (_clientNames.TryGetValue(id, out var name) ? name : string.Empty) : string.Empty;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The whole Portfolio area is gated on the optional Portfolio module: without
        // it no content loads and no page body is rendered.
        if (!Portfolio.IsAvailable)
        {
            // Nothing is subscribed on this path; Dispose still runs, and removing a handler that
            // was never added is a no-op in C#, as is the null-conditional dispose.
            return;
        }

        // Both subscriptions are undone in Dispose; they are made before the awaits below so
        // progress arriving during loading is not missed.
        Notifier.Changed += OnCatalogChanged;
        _renditionSubscription = RenditionService.Subscribe(OnRenditionProgress);
        // The label key is built from the enum name, so Public is looked up as
        // "CollectionVisibility_Public"; the grid badge uses the same key form.
        _visibilityOptions = [.. Enum.GetValues<CollectionVisibility>()
            .Select(visibility => new BlazorBlueprint.Primitives.SelectOption<CollectionVisibility>(
                visibility, L[$"CollectionVisibility_{visibility}"]))];
        // The client list is read once per page visit; clients created elsewhere appear only after
        // the page is initialized again.
        var clients = await ClientRepository.GetAllAsync();
        _clientOptions =
        [
            new BlazorBlueprint.Primitives.SelectOption<Guid?>(null, L["Option_NoClient"]),
            .. clients.Select(client => new BlazorBlueprint.Primitives.SelectOption<Guid?>(client.Id, client.Name)),
        ];
        // Built from the same client list as the options, so the grid names and the select labels
        // match.
        _clientNames = clients.ToDictionary(client => client.Id, client => client.Name);

        // The configured value takes precedence; the stored setting is read only when the
        // configuration value is missing or blank. Either may still be null, and GalleryLink then
        // falls back to the app's own base URI.
        _serverBaseUrl = Configuration["Server:BaseUrl"];
        if (string.IsNullOrWhiteSpace(_serverBaseUrl))
        {
            _serverBaseUrl = await SettingsRepository.GetValueAsync("ServerBaseUrl");
        }

        // Loads the grid last, after the lookups it renders with are ready.
        await LoadAsync();
    }

    /// <summary>
    /// Refreshes the grid rows and picked counts from the repository. Save, delete, duplicate and
    /// the catalog-change handler all call it; it does not touch _editing or _items, so an open
    /// editor keeps its state.
    /// </summary>
    private async Task LoadAsync()
    {
        _collections = await Repository.GetAllAsync();
        // A separate query, so a count can belong to a collection created between the two reads;
        // PickedCountFor simply returns 0 for ids it lacks.
        _pickedCounts = await Repository.GetPickedCountsAsync();

        // The detail view owns gallery-image generation and broadcasts its progress
        // through the portfolio rendition service — take over an already
        // ongoing generation when navigating back to this view (and re-render at its end).
        foreach (var collection in _collections)
        {
            // Only collections the service currently reports are copied in; an entry already in
            // the dictionary for another id is kept.
            if (RenditionService.GetProgress(collection.Id) is { } progress)
            {
                _renditionProgress[collection.Id] = progress;
            }
        }
    }

    /// <summary>The number of images the client has picked/saved for a collection's link.</summary>
    private int PickedCountFor(Guid collectionId) => _pickedCounts.GetValueOrDefault(collectionId);

    /// <summary>Renders a UTC timestamp as the photographer's local short date/time.</summary>
    private static string Stamp(DateTime at) => at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>The collection's current gallery-image generation progress, or null when none
    /// is known (the loaded state or already finished).</summary>
    private RenditionProgress? RenditionProgressFor(Guid collectionId) =>
        _renditionProgress.TryGetValue(collectionId, out var progress) ? progress : null;

    /// <summary>Maps a visibility to a badge variant for the grid list.</summary>
    private static BadgeVariant VisibilityBadgeVariant(CollectionVisibility visibility) => visibility switch
    {
        CollectionVisibility.Private => BadgeVariant.Secondary,
        CollectionVisibility.Code => BadgeVariant.Outline,
        CollectionVisibility.Public => BadgeVariant.Default,
        _ => BadgeVariant.Secondary,
    };

    /// <summary>Re-validates the slug on every keystroke.</summary>
    private void OnSlugChanged() => ValidateSlug();

    /// <summary>
    /// Validates the slug: required, format, and uniqueness. On edit, the slug check is skipped
    /// on self-comparison (the current slug is no duplicate of itself).
    /// </summary>
    /// <returns>True if the slug is valid.</returns>
    private bool ValidateSlug()
    {
        // Cleared first, so after any early return the field holds exactly the message of the
        // check that failed.
        _slugError = null;

        // Checks run on the trimmed slug, but the stored slug keeps its whitespace until SaveAsync
        // trims it.
        var slug = _editing?.Slug?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(slug))
        {
            _slugError = L["Validation_SlugRequired"];
            return false;
        }

        if (!Collection.IsValidSlug(slug))
        {
            _slugError = L["Validation_SlugInvalidCharacters"];
            return false;
        }

        // Case-insensitive and trimmed on both sides. Editing id X with slug "Summer" while
        // another row holds "summer " fails as a duplicate, but row X itself is skipped. For a new
        // collection every row is compared.
        if (_collections.Any(collection =>
            (_isNew || collection.Id != _editing!.Id) &&
            string.Equals(collection.Slug.Trim(), slug, StringComparison.OrdinalIgnoreCase)))
        {
            _slugError = L["Validation_SlugDuplicate"];
            return false;
        }

        return true;
    }

    /// <summary>
    /// The instant a collection's access-code expiry takes effect: the
    /// date set in the form is inclusive — the gallery/download stays open through the end of
    /// that day (<see cref="AccessCodes.ExpiryInstantUtc"/>); persisted in UTC.
    /// </summary>
    internal static DateTime ExpiryInstantUtc(DateTime date) => AccessCodes.ExpiryInstantUtc(date);

    /// <summary>
    /// The date to show in the expiry field for a stored expiry: the set day
    /// is end-inclusive (<see cref="ExpiryInstantUtc"/>), so the stored last-valid instant is
    /// displayed as its day — saving an unchanged collection then persists the same expiry
    /// within the same day, instead of shifting by a day per save as the naive date conversion
    /// did.
    /// </summary>
    internal static DateTime? NamedExpiryDate(DateTime? storedExpiry) =>
        AccessCodes.NamedExpiryDate(storedExpiry);

    /// <summary>Starts creating a new collection.</summary>
    private void BeginCreate()
    {
        // _items is left unchanged here; the image card is not rendered while _isNew is true.
        _isNew = true;
        _slugError = null;
        // A fresh entity has no id or texts yet; the texts come from the buffers cleared below.
        _editing = new Collection { Slug = string.Empty };
        // With Private as the baseline, picking Public for a new collection still asks for
        // confirmation, and saving any non-private new collection sends a republish notification.
        _originalVisibility = CollectionVisibility.Private;
        // False baselines mean a new collection saved with the watermark or download permission on
        // also sends republish notifications.
        _originalWatermark = false;
        _originalAllowZipDownload = false;
        _titleDe = string.Empty;
        _descriptionDe = string.Empty;
        _titleEn = string.Empty;
        _descriptionEn = string.Empty;
    }

    /// <summary>Starts editing an existing collection, loading its matrix texts and its images.</summary>
    private async Task BeginEditAsync(Collection collection)
    {
        // The form is set up synchronously before the await, so it can render while the images are
        // still loading.
        BeginEdit(collection);
        var loaded = await Repository.GetWithItemsAsync(collection.Id);
        // Sorted by SortOrder so list positions match the stored order; a missing collection gives
        // an empty image list instead of an error.
        _items = loaded?.Items.OrderBy(item => item.SortOrder).ToList() ?? [];
    }

    /// <summary>
    /// Copies the row into a new entity so form edits do not change the grid's object until a
    /// reload. Texts are not copied; they go into the buffers and are rebuilt by BuildTexts on
    /// save.
    /// </summary>
    private void BeginEdit(Collection collection)
    {
        _isNew = false;
        _slugError = null;
        _editing = new Collection
        {
            Id = collection.Id,
            Slug = collection.Slug,
            Visibility = collection.Visibility,
            SortOrder = collection.SortOrder,
            CoverItemId = collection.CoverItemId,
            ClientId = collection.ClientId,
            AccessCode = collection.AccessCode,
            // Normalised to the set day: the displayed date is interpreted inclusively
            // (ExpiryInstantUtc) on save, so loading the naive end-of-day instant would
            // advance the stored expiry by a day on every save.
            AccessCodeExpiresAt = NamedExpiryDate(collection.AccessCodeExpiresAt),
            AllowZipDownload = collection.AllowZipDownload,
            Watermark = collection.Watermark,
            ClientSubmittedAt = collection.ClientSubmittedAt,
            LastOpenedAt = collection.LastOpenedAt,
            LastDownloadedAt = collection.LastDownloadedAt,
            Created = collection.Created,
            LastModified = collection.LastModified,
            ConcurrencyToken = collection.ConcurrencyToken,
        };
        // The snapshots come from the loaded row, not the copy, so they stay fixed while the form
        // changes the copy.
        _originalVisibility = collection.Visibility;
        _originalWatermark = collection.Watermark;
        _originalAllowZipDownload = collection.AllowZipDownload;

        // Only the first "de" and first "en" entries reach the form; BuildTexts writes back at
        // most these two cultures.
        var de = collection.Texts.FirstOrDefault(text => text.Culture == "de");
        _titleDe = de?.Title ?? string.Empty;
        _descriptionDe = de?.Description ?? string.Empty;
        var en = collection.Texts.FirstOrDefault(text => text.Culture == "en");
        _titleEn = en?.Title ?? string.Empty;
        _descriptionEn = en?.Description ?? string.Empty;
    }

    /// <summary>Cancels editing without changes.</summary>
    private void CancelEdit()
    {
        // Only the form state is dropped; removals and reorders already written through the item
        // methods stay persisted.
        _editing = null;
        _slugError = null;
        _items = [];
    }

    /// <summary>Removes one image from the edited collection.</summary>
    private async Task RemoveItemAsync(CollectionItem item)
    {
        // Ignored when no collection is open or another item write is still pending.
        if (_editing is not { } collection || _itemsBusy)
        {
            return;
        }

        _itemsBusy = true;
        try
        {
            // The repository write comes first; if it throws, the local list is unchanged and the
            // finally block still clears the busy flag before the exception propagates.
            await Repository.RemoveItemsAsync(collection.Id, [item.Id]);
            _items = [.. _items.Where(other => other.Id != item.Id)];
            // The cover is cleared only on the edited copy; the cleared value reaches the database
            // when the form is saved.
            if (collection.CoverItemId == item.Id)
            {
                collection.CoverItemId = null;
            }

            // Shown only after the write succeeded, since an exception skips this line.
            Toasts.Success(L["Collections_ImageRemoved"], L["Collections_Images"]);
        }
        finally
        {
            _itemsBusy = false;
        }
    }

    /// <summary>Moves one image to a new position by swapping its sort order with a neighbour.</summary>
    private async Task MoveItemAsync(CollectionItem item, int offset)
    {
        if (_editing is not { } collection || _itemsBusy)
        {
            return;
        }

        // Computed before the busy flag is set, so an out-of-range move returns without a
        // repository call.
        var reordered = Reordered(_items, item, offset);
        if (reordered == null)
        {
            return;
        }

        _itemsBusy = true;
        try
        {
            // Sends the full id list in the new order, not just the moved item.
            await Repository.ReorderItemsAsync(collection.Id, [.. reordered.Select(entry => entry.Id)]);
            // The local list changes only after the write returned, so a failed write leaves the
            // display in the stored order.
            _items = reordered;
        }
        finally
        {
            _itemsBusy = false;
        }
    }

    /// <summary>
    /// The images with one item reordered by <paramref name="offset"/> positions — either
    /// direction.
    /// </summary>
    /// <returns>The new order, or null when there would be nothing to change.</returns>
    private static List<CollectionItem>? Reordered(
        List<CollectionItem> items, CollectionItem item, int offset)
    {
        // Matched by Id rather than by reference, so an item from an earlier render still finds
        // its position.
        var index = -1;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Id == item.Id)
            {
                index = i;
                break;
            }
        }

        // With 4 items and the item at index 0, offset -1 gives target -1 and null; offset 1 gives
        // target 1, so the first two items trade places. A larger offset moves the item and shifts
        // the ones in between.
        var target = index + offset;
        if (index < 0 || target < 0 || target >= items.Count)
        {
            return null;
        }

        // Works on a copy so the caller's list stays as it was until the write succeeds.
        var reordered = items.ToList();
        reordered.RemoveAt(index);
        reordered.Insert(target, item);
        return reordered;
    }

    /// <summary>
    /// Duplicates a collection: the metadata and the image assignment are copied; the
    /// copy comes back private, with a unique title (slug) and without an access code.
    /// </summary>
    private async Task DuplicateAsync(Collection collection)
    {
        // A second call during a copy returns at once; the grid buttons are also disabled while
        // the flag is set.
        if (_duplicating)
        {
            return;
        }
        _duplicating = true;
        try
        {
        // The images come from this fresh load; the metadata and texts below come from the grid
        // row passed in.
        var original = await Repository.GetWithItemsAsync(collection.Id);
        // Left out on purpose by the initializer: access code, expiry, cover, client timestamps
        // and concurrency token, so the copy starts without them.
        var copy = new Collection
        {
            Slug = CopySlug(collection.Slug, _collections.Select(other => other.Slug)),
            Visibility = CollectionVisibility.Private,
            SortOrder = collection.SortOrder,
            ClientId = collection.ClientId,
            Watermark = collection.Watermark,
            AllowZipDownload = collection.AllowZipDownload,
        };
        // Each text is a new object, so the copy's texts are not shared with the source row.
        copy.Texts =
        [
            .. collection.Texts.Select(text => new CollectionText
            {
                Culture = text.Culture,
                Title = text.Title,
                Description = text.Description,
            }),
        ];
        // The copy is added before its items, since AddItemsAsync below needs copy.Id.
        await Repository.AddAsync(copy);
        // Sorted by SortOrder so the assets are handed over in the source's display order.
        var entries = original?.Items.OrderBy(item => item.SortOrder).ToList() ?? [];
        if (entries.Count > 0)
        {
            // Only asset ids are passed, so the copy gets new item ids, and the source cover item
            // id cannot be reused directly.
            await Repository.AddItemsAsync(copy.Id, entries.Select(item => item.AssetId).ToList());
            // Maps the cover through its asset: if the source cover item refers to asset A, the
            // copy's cover becomes the new item whose AssetId is A. With no cover, or a cover not
            // among the items, this is null and the copy has no cover.
            var coverAssetId = entries.FirstOrDefault(item => item.Id == collection.CoverItemId)?.AssetId;
            if (coverAssetId.HasValue)
            {
                // AddItemsAsync saved the copy — reload it so the cover update carries the
                // current concurrency token of the persisted entity rather than the snapshot
                // taken before the items were saved.
                var reloaded = await Repository.GetWithItemsAsync(copy.Id);
                // Null when the reload fails or the asset did not come back among the copied
                // items; the cover is then left unset.
                var cover = reloaded?.Items.FirstOrDefault(item => item.AssetId == coverAssetId)?.Id;
                if (cover != null)
                {
                    // Sets the cover on the reloaded entity, so the update uses its current
                    // concurrency token.
                    reloaded!.CoverItemId = cover;
                    await Repository.UpdateAsync(reloaded);
                }
            }
        }

        // The message shows the generated slug, for example "summer-kopie".
        Toasts.Success(string.Format(L["Collections_DuplicatedFormat"], copy.Slug), L["Collections_Duplicate"]);
        // Reloads so the copy appears in the grid and the next CopySlug sees its slug.
        await LoadAsync();
        }
        finally
        {
            // Cleared in finally, so a failed repository call does not leave the duplicate buttons
            // disabled.
            _duplicating = false;
        }
    }

    /// <summary>
    /// A slug for a copy that none of the <paramref name="taken"/> slugs already uses:
    /// <c>-kopie</c> is appended, then numbered from 2 on.
    /// </summary>
    internal static string CopySlug(string slug, IEnumerable<string> taken)
    {
        // Case-insensitive, matching ValidateSlug's duplicate rule.
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        // Example: slug "summer" with taken {"summer", "summer-kopie", "Summer-Kopie-2"} tries
        // "summer-kopie", then "summer-kopie-2" (taken, ignoring case), then returns
        // "summer-kopie-3".
        var candidate = slug + "-kopie";
        var number = 2;
        // Ends because the taken set is finite and each pass tries a new number.
        while (used.Contains(candidate))
        {
            candidate = $"{slug}-kopie-{number}";
            number++;
        }

        return candidate;
    }

    /// <summary>Sets or clears (a second click on the set cover) an image as the
    /// collection's cover thumbnail.</summary>
    private void SetCover(CollectionItem item)
    {
        if (_editing is not { } collection)
        {
            return;
        }

        // Clicking the current cover clears it; any other image replaces it. Nothing is persisted
        // until the form is saved.
        collection.CoverItemId = collection.CoverItemId == item.Id ? null : item.Id;
    }

    /// <summary>Assembles the two language customizations from the form fields.</summary>
    private List<CollectionText> BuildTexts()
    {
        // A culture is included only when its title is not blank; a description entered without a
        // title is dropped, and a blank description is stored as null.
        var texts = new List<CollectionText>();

        if (!string.IsNullOrWhiteSpace(_titleDe))
        {
            texts.Add(new CollectionText
            {
                Culture = "de",
                Title = _titleDe.Trim(),
                Description = string.IsNullOrWhiteSpace(_descriptionDe) ? null : _descriptionDe.Trim(),
            });
        }

        if (!string.IsNullOrWhiteSpace(_titleEn))
        {
            texts.Add(new CollectionText
            {
                Culture = "en",
                Title = _titleEn.Trim(),
                Description = string.IsNullOrWhiteSpace(_descriptionEn) ? null : _descriptionEn.Trim(),
            });
        }

        return texts;
    }

    /// <summary>Saves the form with its customizations — tandem semantics for a client collection.</summary>
    private async Task SaveAsync()
    {
        // A second click while a save runs returns at once.
        if (_saving)
        {
            return;
        }
        _saving = true;
        try
        {
        // This return and the ones below still pass through finally, which resets _saving.
        if (_editing is not { } collection)
        {
            return;
        }

        // Trimmed before validation, so the persisted slug has no surrounding whitespace.
        collection.Slug = collection.Slug?.Trim() ?? string.Empty;
        if (!ValidateSlug())
        {
            return;
        }

        // Replaces the entity's texts with the current buffers; at most one "de" and one "en"
        // entry.
        _editing.Texts = BuildTexts();

        // The opt-in to public exposure is a deliberate, explicit decision,
        // never a default — switching to Public shows a confirmation first.
        if (_originalVisibility != CollectionVisibility.Public
            && _editing.Visibility == CollectionVisibility.Public)
        {
            // Asked only when crossing into Public from another visibility; saving a collection
            // that was already Public does not ask again.
            var confirm = await Dialogs.ConfirmAsync(
                L["Collections_PublicConfirmTitle"],
                L["Collections_PublicConfirmText"],
                new ConfirmDialogOptions { ConfirmText = L["Collections_PublicConfirmAction"], CancelText = L["Action_Cancel"] });
            // On cancel the editor stays open and nothing is written; only the texts were set on
            // the in-memory copy.
            if (!confirm.Confirmed)
            {
                return;
            }
        }

        // Turns the form's day into the stored instant just before writing; the refused path below
        // turns it back into the day for display.
        if (_editing.AccessCodeExpiresAt is { } expiresAt)
        {
            // Inclusive day: the stored instant is the END of the chosen day,
            // not its start — without the normalisation a same-day expiry enforced as expired
            // the instant it was saved, so an access code could never validate.
            _editing.AccessCodeExpiresAt = ExpiryInstantUtc(expiresAt);
        }

        // Stays true on the add path; only the update path can report false.
        bool saved = true;
        try
        {
            // The update goes through ConcurrencyFeedback, which returns false after it has
            // reported a conflict through the toasts.
            if (_isNew)
            {
                await Repository.AddAsync(_editing);
            }
            else
            {
                // The concurrency-conflict handling stays at this call site: the
                // repository performs the database write, the conflict message is the page's.
                saved = await ConcurrencyFeedback.TrySaveAsync(
                    () => Repository.UpdateAsync(_editing!), Toasts,
                    L["Concurrency_ConflictMessage"], L["Concurrency_ConflictTitle"]);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // The save was refused: the expiry field shows its day again and a warning appears.
            _editing.AccessCodeExpiresAt = NamedExpiryDate(_editing.AccessCodeExpiresAt);
            // Returns before _editing is cleared, so the editor stays open with the user's input
            // after a refused save.
            Toasts.Warning(L["Collections_PublicRefused"], L["Collections_Title"]);
            return;
        }

        if (saved)
        {
            // The three checks below are independent: going from Private to Public while also
            // toggling the watermark sends two republish notifications for the same id.
            Toasts.Success(L["Collections_Saved"], L["Collections_Title"]);
            // A collection leaving Private is republished so its gallery picks up the change.
            if (_originalVisibility == CollectionVisibility.Private
                && _editing.Visibility != CollectionVisibility.Private)
            {
                // Only on leaving Private; a change between Code and Public alone sends nothing
                // here.
                Notifier.NotifyCollectionRepublished(_editing.Id);
            }

            // A toggled watermark makes already-generated private-gallery images
            // stale — the working state goes public like a visibility change does.
            if (_originalWatermark != _editing.Watermark)
            {
                // Fires on a change in either direction, on or off.
                Notifier.NotifyCollectionRepublished(_editing.Id);
            }

            // A newly granted download permission must reach the personal gallery
            // — republish the collection.
            if (!_originalAllowZipDownload && _editing.AllowZipDownload)
            {
                // Only when the permission is newly granted; withdrawing it sends nothing here.
                Notifier.NotifyCollectionRepublished(_editing.Id);
            }
        }

        // Reached after both outcomes of the update; only the refused path above keeps the editor
        // open.
        _editing = null;
        await LoadAsync();
        }
        finally
        {
            // Cleared in finally, so the Save button is enabled again after any path through
            // SaveAsync.
            _saving = false;
        }
    }

    /// <summary>
    /// Validates first because SaveAsync would return early on a bad slug after the code was
    /// already replaced. The new code is then saved together with every other unsaved form change,
    /// and the editor closes.
    /// </summary>
    private Task GenerateAccessCodeAsync()
    {
        if (_editing != null && ValidateSlug())
        {
            // Replaces any existing code, so a link built on the old code no longer matches this
            // collection.
            _editing.AccessCode = AccessCodes.New();
            return SaveAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>Puts the access code on the clipboard.</summary>
    private async Task CopyAccessCodeAsync(string code)
    {
        try
        {
            // Uses the browser clipboard API; a JS-side rejection arrives as JSException and
            // becomes an error toast, while other exceptions propagate.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", code);
            Toasts.Success(L["Collections_CodeCopied"], L["Collections_AccessCode"]);
        }
        catch (JSException)
        {
            Toasts.Error(L["Collections_CodeCopyFailed"], L["Collections_AccessCode"]);
        }
    }

    /// <summary>Puts the public gallery link on the clipboard.</summary>
    private async Task CopyLinkAsync(string link)
    {
        try
        {
            // The link passed in is the absolute GalleryLink captured at render time.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", link);
            Toasts.Success(L["Collections_LinkCopied"], L["Collections_Link"]);
        }
        catch (JSException)
        {
            Toasts.Error(L["Collections_LinkCopyFailed"], L["Collections_Link"]);
        }
    }

    /// <summary>
    /// Clears the code and its expiry together and saves, with the same slug precondition and side
    /// effects as GenerateAccessCodeAsync.
    /// </summary>
    private Task RevokeAccessCodeAsync()
    {
        if (_editing != null && ValidateSlug())
        {
            _editing.AccessCode = null;
            _editing.AccessCodeExpiresAt = null;
            return SaveAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks with a destructive confirmation naming the slug; only a confirmed dialog deletes the
    /// collection and reloads the grid.
    /// </summary>
    private async Task DeleteAsync(Collection collection)
    {
        var confirmation = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", collection.Slug],
            L["Collections_DeleteConfirm"],
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["Action_Delete"], CancelText = L["Action_Cancel"] });
        if (!confirmation.Confirmed)
        {
            return;
        }

        // The grid reloads after the delete; an editor left open for this collection is not closed
        // here.
        await Repository.DeleteAsync(collection.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Cross-page invalidation from another open client: a collection edited there may be this
    /// one — reload so the grid reflects the current state.
    /// </summary>
    private void OnCatalogChanged(CatalogArea area)
    {
        // Only when no editor is open; while editing, the grid catches up at the next LoadAsync
        // after save, delete or duplicate.
        if (area == CatalogArea.Collections && _editing == null)
        {
            // Runs on the component's dispatcher, and StateHasChanged is needed because this is
            // not a UI event that re-renders on its own. The returned task is not awaited.
            InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Subscriber callback of the portfolio rendition service: refreshes the
    /// running collection's gallery-image status. The service delivers on a thread-pool worker
    /// thread, while <see cref="ComponentBase.InvokeAsync(Action)"/> re-renders on the circuit's
    /// synchronization context.
    /// </summary>
    private void OnRenditionProgress(RenditionProgress progress)
    {
        // Drops callbacks that arrive after Dispose, so no render is queued for a disposed
        // component.
        if (_disposed)
        {
            return;
        }

        InvokeAsync(() =>
        {
            // The dictionary is written inside InvokeAsync, on the same dispatcher that reads it
            // during rendering.
            _renditionProgress[progress.CollectionId] = progress;
            StateHasChanged();
        });
    }

    /// <summary>Stops listening to the cross-page invalidation signal.</summary>
    public void Dispose()
    {
        // Set first, so a progress callback racing with disposal sees the flag and returns.
        _disposed = true;
        Notifier.Changed -= OnCatalogChanged;
        _renditionSubscription?.Dispose();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is rendered on both paths, including when the portfolio module is
        // missing.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Collections"].Value])));
        builder.CloseComponent();

        // Same check as in OnInitializedAsync; on this path none of the state used below has been
        // loaded.
        if (!Portfolio.IsAvailable)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "admin-page");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-header");
            builder.OpenElement(7, "h1");
            builder.AddContent(8, L["Collections_Title"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "form-hint");
            builder.AddContent(11, L["Portfolio_Unavailable"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The sequence numbers continue from the unavailable branch, so both branches keep
        // distinct sequences in the same method.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-page");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "page-header");
        builder.OpenElement(16, "h1");
        builder.AddContent(17, L["Collections_Title"]);
        builder.CloseElement();
        builder.OpenComponent<BbButton>(18);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreate));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, L["Collections_New"])));
        builder.CloseComponent();
        builder.CloseElement();

        // The editor is rendered above the grid; the image card only for an existing collection,
        // since a new one has no id to load items for.
        if (_editing != null)
        {
            // The region gives RenderEditor its own sequence space, so its numbering can start at
            // 0 without clashing with this method.
            builder.OpenRegion(22);
            RenderEditor(builder);
            builder.CloseRegion();

            if (!_isNew)
            {
                builder.OpenRegion(23);
                RenderItems(builder);
                builder.CloseRegion();
            }
        }

        builder.OpenRegion(24);
        RenderGrid(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>Renders the edit card of the collection being edited.</summary>
    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "mt-6 max-w-xl");
        // Nested fragments are built lazily at render time, so they read the current _isNew and
        // _editing, not values captured here.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(3);
            card.AddComponentParameter(4, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(5);
                header.AddComponentParameter(6, "ChildContent", (RenderFragment)(title =>
                    title.AddContent(7, _isNew ? L["Collections_New"] : L["Action_Edit"])));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(8);
            // The method group is used directly as the card body; it receives the card's builder.
            card.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderEditorFields);
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(10);
            card.AddComponentParameter(11, "Class", "flex items-center gap-2");
            card.AddComponentParameter(12, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(13);
                footer.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // Save is disabled for a missing or rejected slug and while a save is running.
                footer.AddComponentParameter(15, "Disabled", !CanSave || _saving);
                footer.AddComponentParameter(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, L["Action_Save"])));
                footer.CloseComponent();
                footer.OpenComponent<BbButton>(18);
                footer.AddComponentParameter(19, "Variant", ButtonVariant.Outline);
                footer.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                footer.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, L["Action_Cancel"])));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Renders the form fields of the collection being edited.</summary>
    private void RenderEditorFields(RenderTreeBuilder builder)
    {
        // Non-null because this method is only reached through RenderEditor when _editing is set;
        // the handlers below read _editing again when they fire.
        var editing = _editing!;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", "collection-slug");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, L["Collections_Slug"])));
        builder.CloseComponent();
        builder.OpenComponent<BbInput>(6);
        builder.AddComponentParameter(7, "Id", "collection-slug");
        builder.AddComponentParameter(8, "Value", editing.Slug);
        // Every change writes the slug and re-runs ValidateSlug, so the error and the Save button
        // update as the user types.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _editing!.Slug = value;
            OnSlugChanged();
        }));
        // Identifies the bound field to the input component, as Blazor's two-way binding pattern
        // expects.
        builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<string>>)(() => _editing!.Slug));
        builder.CloseComponent();
        if (_slugError != null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "form-error");
            builder.AddContent(13, _slugError);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-field");
        builder.OpenComponent<BbLabel>(16);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(18, L["Collections_Visibility"]);
            label.OpenComponent<BbFormFieldSelect<CollectionVisibility>>(19);
            label.AddComponentParameter(20, "Options", _visibilityOptions);
            label.AddComponentParameter(21, "Value", _editing!.Visibility);
            // Only the copy's visibility changes; confirmation and republish are decided on save
            // against _originalVisibility.
            label.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<CollectionVisibility>(this, value => _editing!.Visibility = value));
            label.AddComponentParameter(23, "ValueExpression", (Expression<Func<CollectionVisibility>>)(() => _editing!.Visibility));
            label.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "form-field");
        builder.OpenComponent<BbLabel>(26);
        builder.AddComponentParameter(27, "For", "collection-sort-order");
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content => content.AddContent(29, L["Collections_SortOrder"])));
        builder.CloseComponent();
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "id", "collection-sort-order");
        builder.AddAttribute(32, "type", "number");
        builder.AddAttribute(33, "class", "filter-range-input");
        // Formatted and parsed with the invariant culture, so the number input's value does not
        // depend on the user's locale.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(editing.SortOrder, CultureInfo.InvariantCulture));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(
            this, (int value) => _editing!.SortOrder = value, editing.SortOrder, CultureInfo.InvariantCulture));
        // Tells the renderer that the browser changes the value attribute itself, so later renders
        // compare against the user's input.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "form-field");
        builder.OpenComponent<BbLabel>(38);
        builder.AddComponentParameter(39, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(40, L["Field_Client"]);
            label.OpenComponent<BbFormFieldSelect<Guid?>>(41);
            label.AddComponentParameter(42, "Options", _clientOptions);
            label.AddComponentParameter(43, "Placeholder", L["Option_NoClient"].Value);
            label.AddComponentParameter(44, "Value", _editing!.ClientId);
            label.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _editing!.ClientId = value));
            label.AddComponentParameter(46, "ValueExpression", (Expression<Func<Guid?>>)(() => _editing!.ClientId));
            label.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Download and watermark options are shown only outside Private; switching to Private
        // hides them but keeps their values on the copy.
        if (editing.Visibility != CollectionVisibility.Private)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "form-field form-field-inline");
            builder.OpenComponent<BbCheckbox>(49);
            builder.AddComponentParameter(50, "Id", "collection-allow-zip");
            builder.AddComponentParameter(51, "Checked", editing.AllowZipDownload);
            builder.AddComponentParameter(52, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _editing!.AllowZipDownload = value));
            builder.AddComponentParameter(53, "CheckedExpression", (Expression<Func<bool>>)(() => _editing!.AllowZipDownload));
            builder.CloseComponent();
            builder.OpenComponent<BbLabel>(54);
            builder.AddComponentParameter(55, "For", "collection-allow-zip");
            builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(content => content.AddContent(57, L["Collections_AllowZip"])));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "form-field");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "form-field-inline");
            builder.OpenComponent<BbCheckbox>(62);
            builder.AddComponentParameter(63, "Id", "collection-watermark");
            builder.AddComponentParameter(64, "Checked", editing.Watermark);
            builder.AddComponentParameter(65, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _editing!.Watermark = value));
            builder.AddComponentParameter(66, "CheckedExpression", (Expression<Func<bool>>)(() => _editing!.Watermark));
            builder.CloseComponent();
            builder.OpenComponent<BbLabel>(67);
            builder.AddComponentParameter(68, "For", "collection-watermark");
            builder.AddComponentParameter(69, "ChildContent", (RenderFragment)(content => content.AddContent(70, L["Collections_Watermark"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(71, "p");
            builder.AddAttribute(72, "class", "form-hint");
            builder.AddContent(73, L["Collections_WatermarkHint"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Expiry and access-code controls are shown only for Code visibility.
        if (editing.Visibility == CollectionVisibility.Code)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "form-field");
            builder.OpenComponent<BbLabel>(76);
            builder.AddComponentParameter(77, "For", "collection-code-expiry");
            builder.AddComponentParameter(78, "ChildContent", (RenderFragment)(content => content.AddContent(79, L["Collections_CodeExpiry"])));
            builder.CloseComponent();
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "id", "collection-code-expiry");
            builder.AddAttribute(82, "type", "date");
            // The yyyy-MM-dd format is what an HTML date input expects; the value is the day
            // produced by NamedExpiryDate when the editor was opened.
            builder.AddAttribute(83, "value", BindConverter.FormatValue(editing.AccessCodeExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(
                this, (DateTime? value) => _editing!.AccessCodeExpiresAt = value, editing.AccessCodeExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "form-field");
            builder.OpenComponent<BbLabel>(87);
            builder.AddComponentParameter(88, "ChildContent", (RenderFragment)(content => content.AddContent(89, L["Collections_AccessCode"])));
            builder.CloseComponent();
            // Captured in a local so the copy handler uses the code shown in this render.
            var code = editing.AccessCode;
            if (code != null)
            {
                builder.OpenElement(90, "p");
                builder.AddAttribute(91, "class", "flex items-center gap-2");
                builder.OpenElement(92, "span");
                // AccessCodes.Format is used for display only; the copy button passes the raw
                // code.
                builder.AddContent(93, AccessCodes.Format(code));
                builder.CloseElement();
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "icon-button");
                builder.AddAttribute(96, "type", "button");
                builder.AddAttribute(97, "title", L["Action_Copy"]);
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAccessCodeAsync(code)));
                RenderIcon(builder, 99, "copy", L["Action_Copy"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(100, "p");
                builder.AddAttribute(101, "class", "form-hint");
                builder.AddContent(102, L["Collections_AccessCodeNone"]);
                builder.CloseElement();
            }

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "flex items-center gap-2");
            builder.OpenComponent<HelpTip>(105);
            builder.AddComponentParameter(106, "Text", L["Collections_GenerateCodeHint"].Value);
            builder.AddComponentParameter(107, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<BbButton>(108);
                tip.AddComponentParameter(109, "Variant", ButtonVariant.Outline);
                tip.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAccessCodeAsync));
                // Disabled under the same condition that makes GenerateAccessCodeAsync skip its
                // work.
                tip.AddComponentParameter(111, "Disabled", !CanSave);
                tip.AddComponentParameter(112, "ChildContent", (RenderFragment)(content => content.AddContent(113, L["Collections_GenerateCode"])));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            // Revoke is offered only when a code exists.
            if (editing.AccessCode != null)
            {
                builder.OpenComponent<HelpTip>(114);
                builder.AddComponentParameter(115, "Text", L["Collections_RevokeCodeHint"].Value);
                builder.AddComponentParameter(116, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(117);
                    tip.AddComponentParameter(118, "Variant", ButtonVariant.Outline);
                    tip.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAccessCodeAsync));
                    tip.AddComponentParameter(120, "Disabled", !CanSave);
                    tip.AddComponentParameter(121, "ChildContent", (RenderFragment)(content => content.AddContent(122, L["Collections_RevokeCode"])));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only for existing collections. GalleryLink is empty for Private, for Code without a code
        // and for Public without a slug, and then the block below is skipped.
        if (!_isNew)
        {
            // Read once so the displayed link and the copied link are the same string.
            var link = GalleryLink;
            if (link is { Length: > 0 })
            {
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "form-field");
                builder.OpenComponent<BbLabel>(125);
                builder.AddComponentParameter(126, "ChildContent", (RenderFragment)(content => content.AddContent(127, L["Collections_Link"])));
                builder.CloseComponent();
                builder.OpenElement(128, "p");
                builder.AddAttribute(129, "class", "flex items-center gap-2");
                builder.OpenElement(130, "a");
                builder.AddAttribute(131, "href", link);
                // Opens in a new tab; noopener keeps the opened page from reaching this window
                // through window.opener.
                builder.AddAttribute(132, "target", "_blank");
                builder.AddAttribute(133, "rel", "noopener");
                builder.AddContent(134, link);
                builder.CloseElement();
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "class", "icon-button");
                builder.AddAttribute(137, "type", "button");
                builder.AddAttribute(138, "title", L["Action_Copy"]);
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyLinkAsync(link)));
                RenderIcon(builder, 140, "copy", L["Action_Copy"]);
                builder.CloseElement();
                builder.CloseElement();
                // The last-opened and last-downloaded times are shown only for code-protected
                // collections; Stamp converts them to local time.
                if (editing.Visibility == CollectionVisibility.Code)
                {
                    builder.OpenElement(141, "p");
                    builder.AddAttribute(142, "class", "form-hint");
                    builder.AddContent(143, editing.LastOpenedAt is { } opened
                        ? L["Collections_LastOpenedFormat", Stamp(opened)]
                        : L["Collections_NeverOpened"]);
                    builder.AddContent(144, " · ");
                    builder.AddContent(145, editing.LastDownloadedAt is { } downloaded
                        ? L["Collections_LastDownloadedFormat", Stamp(downloaded)]
                        : L["Collections_NeverDownloaded"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // Each field gets its own region number (146 to 149), so the helper can reuse the same
        // inner sequence numbers for all four.
        RenderTextField<BbInput>(builder, 146, "collection-title-de", L["Collections_TitleDe"],
            _titleDe, value => _titleDe = value, () => _titleDe);
        RenderTextField<BbTextarea>(builder, 147, "collection-description-de", L["Collections_DescriptionDe"],
            _descriptionDe, value => _descriptionDe = value, () => _descriptionDe);
        RenderTextField<BbInput>(builder, 148, "collection-title-en", L["Collections_TitleEn"],
            _titleEn, value => _titleEn = value, () => _titleEn);
        RenderTextField<BbTextarea>(builder, 149, "collection-description-en", L["Collections_DescriptionEn"],
            _descriptionEn, value => _descriptionEn = value, () => _descriptionEn);
    }

    /// <summary>Renders a labelled text input bound to one of the text fields.</summary>
    private void RenderTextField<TInput>(RenderTreeBuilder builder, int sequence, string id, string label,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        where TInput : IComponent
    {
        // Opening a region lets every call number its inner frames 0 to 10 without colliding with
        // the caller or with the other calls.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", id);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, label)));
        builder.CloseComponent();
        builder.OpenComponent<TInput>(6);
        builder.AddComponentParameter(7, "Id", id);
        builder.AddComponentParameter(8, "Value", value);
        // setValue only writes a buffer; nothing is persisted until SaveAsync runs BuildTexts.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Renders the image card of the collection being edited.</summary>
    private void RenderItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "mt-4");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(3);
            card.AddComponentParameter(4, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(5);
                header.AddComponentParameter(6, "ChildContent", (RenderFragment)(title =>
                    title.AddContent(7, L["Collections_ImagesFormat", _items.Count])));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(8);
            card.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderItemGrid);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Renders the image tiles with their move, cover and remove actions.</summary>
    private void RenderItemGrid(RenderTreeBuilder builder)
    {
        // An empty collection shows a hint instead of the grid and the cover hint.
        if (_items.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "form-hint");
            builder.AddContent(2, L["Collections_NoImages"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "asset-grid");
        // The sequence numbers repeat on every pass, so the renderer matches tiles by position in
        // the list.
        foreach (var item in _items)
        {
            var isCover = _editing!.CoverItemId == item.Id;
            // The display name is the file name with its extension appended, used for the alt
            // text, the tooltip and the label.
            var name = item.Asset.FileName + item.Asset.FileExtension;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "asset-tile");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "asset-thumb");
            builder.OpenElement(9, "img");
            // The thumbnail URL is derived from the asset's hash through AssetDisplay.Hash.
            builder.AddAttribute(10, "src", ThumbnailUrls.GetThumbnailUrl(AssetDisplay.Hash(item.Asset)));
            builder.AddAttribute(11, "alt", name);
            builder.AddAttribute(12, "loading", "lazy");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "asset-meta");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "asset-name");
            builder.AddAttribute(17, "title", name);
            builder.AddContent(18, name);
            builder.CloseElement();
            if (item.ClientSelectedAt.HasValue)
            {
                builder.OpenComponent<BbBadge>(19);
                builder.AddComponentParameter(20, "Variant", BadgeVariant.Default);
                builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, L["Collections_ClientPicked"])));
                builder.CloseComponent();
            }
            if (!string.IsNullOrWhiteSpace(item.ClientNote))
            {
                builder.OpenElement(23, "p");
                builder.AddAttribute(24, "class", "form-hint");
                builder.AddAttribute(25, "title", L["Collections_ClientNote"]);
                builder.AddContent(26, item.ClientNote);
                builder.CloseElement();
            }

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "row-actions");

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "icon-button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "title", L["Collections_MoveEarlier"]);
            // ReferenceEquals works because item comes from this same list. With 3 items, the
            // first tile's earlier button is disabled, and Reordered would return null for it
            // anyway.
            builder.AddAttribute(33, "disabled", _itemsBusy || ReferenceEquals(item, _items[0]));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItemAsync(item, -1)));
            RenderIcon(builder, 35, "arrow-left", L["Collections_MoveEarlier"]);
            builder.CloseElement();

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "icon-button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "title", L["Collections_MoveLater"]);
            // The later button is disabled on the last tile, matching the target >= items.Count
            // rejection in Reordered.
            builder.AddAttribute(40, "disabled", _itemsBusy || ReferenceEquals(item, _items[^1]));
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItemAsync(item, 1)));
            RenderIcon(builder, 42, "arrow-right", L["Collections_MoveLater"]);
            builder.CloseElement();

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "icon-button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "title", L["Collections_SetCover"]);
            builder.AddAttribute(47, "aria-pressed", isCover ? "true" : "false");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCover(item)));
            // The icon and aria-pressed both reflect whether this tile is the current cover on the
            // copy being edited.
            RenderIcon(builder, 49, isCover ? "star" : "star-off", L["Collections_SetCover"]);
            builder.CloseElement();

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "icon-button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "title", L["Collections_RemoveImage"]);
            builder.AddAttribute(54, "disabled", _itemsBusy);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItemAsync(item)));
            RenderIcon(builder, 56, "trash-2", L["Collections_RemoveImage"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(57, "p");
        builder.AddAttribute(58, "class", "form-hint mt-4");
        builder.AddContent(59, L["Collections_CoverHint"]);
        builder.CloseElement();
    }

    /// <summary>Renders the grid of all collections.</summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        // Rows are keyed by collection id, so the grid can keep row identity across reloads.
        builder.OpenComponent<BbDataGrid<Collection>>(0);
        builder.AddComponentParameter(1, "Items", _collections);
        builder.AddComponentParameter(2, "ItemKey", (Func<Collection, object>)(collection => collection.Id));
        builder.AddComponentParameter(3, "Class", "mt-4 grid-fill");
        builder.AddComponentParameter(4, "TableClass", "grid-fill-table");
        builder.AddComponentParameter(5, "Virtualize", true);
        builder.AddComponentParameter(6, "ItemSize", 50);
        builder.AddComponentParameter(7, "EmptyContent", (RenderFragment)(empty =>
        {
            empty.OpenElement(8, "div");
            empty.AddAttribute(9, "class", "grid-empty");
            empty.AddContent(10, L["Grid_Empty"]);
            empty.CloseElement();
        }));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(columns =>
        {
            columns.OpenComponent<BbDataGridPropertyColumn<Collection, string>>(12);
            columns.AddComponentParameter(13, "Property", (Expression<Func<Collection, string>>)(c => c.Slug));
            columns.AddComponentParameter(14, "Title", L["Collections_Slug"].Value);
            columns.AddComponentParameter(15, "Sortable", true);
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<Collection>>(16);
            columns.AddComponentParameter(17, "Title", L["Collections_Visibility"].Value);
            columns.AddComponentParameter(18, "ChildContent", (RenderFragment<Collection>)(collection => cell =>
            {
                cell.OpenComponent<BbBadge>(19);
                cell.AddComponentParameter(20, "Variant", VisibilityBadgeVariant(collection.Visibility));
                cell.AddComponentParameter(21, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(22, L[$"CollectionVisibility_{collection.Visibility}"])));
                cell.CloseComponent();
                // Three states: while Completed is below Total a count is shown, for example 3 of
                // 10; once complete, an error message appears only if Error is set; a clean
                // completion shows nothing.
                if (RenditionProgressFor(collection.Id) is { } progress)
                {
                    if (progress.Completed < progress.Total)
                    {
                        cell.OpenElement(23, "p");
                        cell.AddContent(24, L["Collections_RenditionProgress", progress.Completed, progress.Total]);
                        cell.CloseElement();
                    }
                    else if (progress.Error != null)
                    {
                        cell.OpenElement(25, "p");
                        cell.AddAttribute(26, "class", "form-error");
                        cell.AddContent(27, L["Collections_RenditionError"]);
                        cell.CloseElement();
                    }
                }
            }));
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridPropertyColumn<Collection, int>>(28);
            columns.AddComponentParameter(29, "Property", (Expression<Func<Collection, int>>)(c => c.SortOrder));
            columns.AddComponentParameter(30, "Title", L["Collections_SortOrder"].Value);
            columns.AddComponentParameter(31, "Sortable", true);
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<Collection>>(32);
            columns.AddComponentParameter(33, "Title", L["Field_Client"].Value);
            columns.AddComponentParameter(34, "ChildContent", (RenderFragment<Collection>)(collection => cell =>
                cell.AddContent(35, ClientNameFor(collection.ClientId))));
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<Collection>>(36);
            columns.AddComponentParameter(37, "Title", L["Collections_PickedCount"].Value);
            columns.AddComponentParameter(38, "ChildContent", (RenderFragment<Collection>)(collection => cell =>
            {
                // The count is 0 for collections without an entry; the submission time follows
                // only when the client has submitted.
                cell.AddContent(39, PickedCountFor(collection.Id));
                if (collection.ClientSubmittedAt is { } submitted)
                {
                    cell.OpenElement(40, "p");
                    cell.AddContent(41, L["Collections_ClientSubmittedFormat", Stamp(submitted)]);
                    cell.CloseElement();
                }
            }));
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridPropertyColumn<Collection, DateTime>>(42);
            columns.AddComponentParameter(43, "Property", (Expression<Func<Collection, DateTime>>)(c => c.Created));
            columns.AddComponentParameter(44, "Title", L["Field_Created"].Value);
            // "d" is the short date pattern, unlike Stamp, which shows date and time.
            columns.AddComponentParameter(45, "Format", "d");
            columns.AddComponentParameter(46, "Sortable", true);
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<Collection>>(47);
            // The actions column has no heading and a fixed width.
            columns.AddComponentParameter(48, "Title", "");
            columns.AddComponentParameter(49, "Width", "100px");
            columns.AddComponentParameter(50, "ChildContent", (RenderFragment<Collection>)(collection => cell =>
                RenderRowActions(cell, collection)));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Renders the edit, duplicate and delete actions of one grid row.</summary>
    private void RenderRowActions(RenderTreeBuilder builder, Collection collection)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row-actions");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "icon-button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "title", L["Action_Edit"]);
        // Starts the edit through BeginEditAsync, which also loads the images for the card.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEditAsync(collection)));
        RenderIcon(builder, 7, "pencil", L["Action_Edit"]);
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "icon-button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "title", L["Collections_Duplicate"]);
        // Disabled in every row while any duplication is running, not just this row's.
        builder.AddAttribute(12, "disabled", _duplicating);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicateAsync(collection)));
        RenderIcon(builder, 14, "copy-plus", L["Collections_Duplicate"]);
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "icon-button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "title", L["Action_Delete"]);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(collection)));
        RenderIcon(builder, 20, "trash-2", L["Action_Delete"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Renders a 16-pixel Lucide icon with its accessible label.</summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, string label)
    {
        // The region lets every icon use sequences 0 to 3 no matter which sequence number the
        // caller passes.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 16);
        builder.AddComponentParameter(3, "AriaLabel", label);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
