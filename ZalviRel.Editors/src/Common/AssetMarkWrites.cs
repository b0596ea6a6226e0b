using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ZalviRel.Core.Catalog.CatalogRequests;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Editors.Common
{
    /// <summary>The marks a cutout has to write back to the catalog.</summary>
    internal sealed class AssetMarkWrites
    {
        /// <summary>
        /// Only manual and editor tags count as human keywords; tags from other sources are left
        /// out. The list is sorted case-insensitively so two reads of the same asset compare in the
        /// same order.
        /// </summary>
        public static IReadOnlyList<string> HumanKeywords(Asset asset) =>
            [.. asset.AssetTags.Where(link => link.Source is TagSource.Manual or TagSource.Editor)
                .Select(link => link.Tag.Name).Order(StringComparer.OrdinalIgnoreCase)];

        /// <summary>
        /// Equal counts plus set equality, ignoring case. A list holding a duplicate can still
        /// compare equal to a distinct list of the same length.
        /// </summary>
        public static bool SameKeywords(IReadOnlyList<string> left, IReadOnlyList<string> right) => left.Count == right.Count && new HashSet<string>(left, StringComparer.OrdinalIgnoreCase).SetEquals(right);

        // One value per catalog field, so the write groups by value: each value goes out in one call
        // with all the assets it was set for.
        private readonly Dictionary<EditorPick, List<Guid>> _picks = new();
        /// <summary>
        /// A rating of zero is kept as its own group and written as null, which clears the rating.
        /// </summary>
        private readonly Dictionary<int, List<Guid>> _ratings = new();

        // string.Empty stands in for null, which a dictionary key cannot be: it clears the field.
        private readonly Dictionary<string, List<Guid>> _labels = new(StringComparer.Ordinal);

        // Manual keywords removed during review. They must be removed by name, preserving other manual tags.
        private readonly Dictionary<string, List<Guid>> _removedManual = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One entry per asset with its full confirmed keyword list, written together in a single
        /// call.
        /// </summary>
        private readonly List<AssetTagNames> _keywords = new();

        /// <summary>
        /// Counts every recorded edit. An asset with both a pick and a rating counts twice, so this
        /// is not a count of assets.
        /// </summary>
        public int Count { get; private set; }

        public void Pick(EditorPick pick, Guid assetId) => Add(_picks, pick, assetId);

        public void Rating(int rating, Guid assetId) => Add(_ratings, rating, assetId);

        public void Label(string? label, Guid assetId) => Add(_labels, label ?? string.Empty, assetId);

        /// <summary>
        /// Manual tags missing from the confirmed set are queued for removal by name. Editor tags
        /// are not checked here.
        /// </summary>
        public void Keywords(Asset asset, IReadOnlyList<string> keywords)
        {
            _keywords.Add(new AssetTagNames(asset.Id, keywords));
            Count++;

            // If a human keyword existed before review but is absent from the confirmed set, the review
            // is a targeted remove.
            foreach (var link in asset.AssetTags.Where(link => link.Source == TagSource.Manual))
            {
                if (keywords.Contains(link.Tag.Name, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (!_removedManual.TryGetValue(link.Tag.Name, out var ids))
                    _removedManual[link.Tag.Name] = ids = new List<Guid>();
                ids.Add(asset.Id);
            }
        }

        /// <summary>
        /// Removals run before the keyword set is written. All keywords are then written with the
        /// Editor source, so removing afterwards could not tell manual tags apart. Calls are
        /// awaited one at a time, and a throw stops the remaining writes.
        /// </summary>
        public async Task ApplyAsync(IAssetMarkRepository marks, CancellationToken cancellationToken)
        {
            foreach (var (pick, ids) in _picks)
                await marks.SetEditorPickAsync(ids, pick, cancellationToken);
            foreach (var (rating, ids) in _ratings)
                await marks.SetRatingAsync(ids, rating == 0 ? null : rating, cancellationToken);
            foreach (var (label, ids) in _labels)
                await marks.SetColorLabelAsync(ids, label.Length == 0 ? null : label, cancellationToken);
            foreach (var (keyword, ids) in _removedManual)
                await marks.RemoveTagAsync(ids, keyword, cancellationToken);
            // Skipped when empty, so no keyword call is made for a review without keyword edits.
            if (_keywords.Count > 0)
                await marks.SetTagsAsync(_keywords, TagSource.Editor, cancellationToken);
        }

        private void Add<TKey>(Dictionary<TKey, List<Guid>> groups, TKey key, Guid assetId)
        {
            if (!groups.TryGetValue(key, out var ids))
                groups[key] = ids = new List<Guid>();
            ids.Add(assetId);
            Count++;
        }
    }
}
