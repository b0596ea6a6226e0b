using ZalviRel.Core.Storage.LightroomCatalog;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

/// <summary>
/// `shooting` — переключить плагин на съёмку. SwitchCatalog: сменить каталог;
/// TakeOver: открыть у себя уже активный. <paramref name="Catalog"/> — режим
/// восстановления каталога.
/// </summary>
public sealed record LightroomShootingCommand(Guid ShootingId, bool SwitchCatalog = false, bool TakeOver = false, LightroomCatalogRestoreMode Catalog = LightroomCatalogRestoreMode.OnlyIfMissing);
