using System;

namespace ZalviRel.Core.Models;

// Objects that are removed are marked as hidden so they may be retained for later
// recovery, instead of being permanently deleted.
public interface ISoftDeletable
{
    /// <summary>
    /// The moment this object became hidden, or null while it is visible. The
    /// time is what drives clearance: that object's own hidden-since, not the
    /// window's span, decides what its eventual clearance erases.
    /// </summary>
    DateTime? DeletedAt { get; set; }
}
