namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

/// <summary>
/// `smart-previews` — гарантировать/сбросить Smart Previews. Build=true — догенерировать
/// недостающие. <paramref name="ShootingId"/>: съёмка, в каталоге которой лежат assets
/// (иначе плагин не видит фото другой съёмки). <paramref name="CatalogPath"/>: файл
/// каталога, если съёмка — запасной (тогда плагин его откроет), иначе null.
/// </summary>
public sealed record LightroomSmartPreviewsCommand(Guid ShootingId, IReadOnlyList<Guid> AssetIds, bool Build, string? CatalogPath);
