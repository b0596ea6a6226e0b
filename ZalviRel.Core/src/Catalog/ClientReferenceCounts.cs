using System;
using System.Collections.Generic;

namespace ZalviRel.Core.Catalog;

/// <param name="Projects">How many Projects reference each Client, keyed by Client id.</param>
/// <param name="Shootings">How many Shootings reference each Client, keyed by Client id.</param>
public sealed record ClientReferenceCounts(
    IReadOnlyDictionary<Guid, int> Projects,
    IReadOnlyDictionary<Guid, int> Shootings);
