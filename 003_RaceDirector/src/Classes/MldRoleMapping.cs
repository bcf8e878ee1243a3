using System.Collections.Generic;
using System.Linq;

namespace RaceDirector.Classes;

/// <summary>A named LED role of a controller.</summary>
public sealed class MldRole
{
    public string RoleId { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Result of diffing the unit activities a profile needs against the controller's
/// current MLD unit serials.
/// </summary>
public sealed class MldUnitResolution
{
    /// <summary>Profile role id -> serial of a unit that takes over its hardware.</summary>
    public Dictionary<string, string> Takeovers { get; } = new();

    /// <summary>Units whose serial differs from every profile unit (new hardware).</summary>
    public List<string> NewRoleSerials { get; } = new();

    /// <summary>Profile units that would steal another unit's hardware; need user choice.</summary>
    public List<string> AmbiguousSerials { get; } = new();

    /// <summary>Profile units whose hardware is absent on the controller.</summary>
    public List<string> MissingSerials { get; } = new();

    /// <summary>Complete role id -> serial mapping for the unambiguous case.</summary>
    public Dictionary<string, string> SuggestedMapping { get; } = new();
}

/// <summary>
/// Outcome of matching the needed unit names against the current unit names:
/// which names need renaming, and the roles that will be orphaned.
/// </summary>
public sealed class MldRoleMatch
{
    /// <summary>Needed name -> current name for roles that differ.</summary>
    public Dictionary<string, string> ByName { get; } = new();

    /// <summary>Needed names that match no current role.</summary>
    public List<string> UnmatchedProfileRoles { get; } = new();

    /// <summary>Current roles that will be orphaned by the renames.</summary>
    public List<string> FreeLocalRoles { get; } = new();
}
