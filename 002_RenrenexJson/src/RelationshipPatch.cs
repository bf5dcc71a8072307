using System.Collections.Generic;

namespace Renrenex.Json;

/// <summary>
/// Represents operations to apply to a to-many relationship (add, modify, remove).
/// </summary>
public class RelationshipPatch
{
	/// <summary>Modify existing items (and add new ones if not found).</summary>
	public List<IObjectSubset> Modify { get; init; } = new();
	/// <summary>Restore removed items and/or add new items without removing existing ones.</summary>
	public List<IObjectSubset> Add { get; init; } = new();
	/// <summary>IDs of items to soft-delete / remove.</summary>
	public List<object> Remove { get; init; } = new();
	/// <summary>True if this patch has any operations configured.</summary>
	public bool HasOperations => Modify.Count > 0 || Add.Count > 0 || Remove.Count > 0;
}
