/*
 * Collects the subsets reachable from a set of roots by walking their relationships depth-first,
 * keeping either all of them or only those whose FullType matches a requested type. Both public
 * methods share one visited set across all roots, so a subset reached twice or through a cycle is
 * added once, in first-visit order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renrenex.LanguageExtensions;

namespace Renrenex.Json;

public class ObjectSubsetHelper
{
	public static List<ObjectSubset<TSdk>> GetSubsetsOf<TSdk>(IEnumerable<IObjectSubset> rootObjects)
		where TSdk : class
	{
		var filtered = new List<IObjectSubset>();
		var visited = new HashSet<object>();
		Type type = typeof(TSdk);
		foreach (var rootObject in rootObjects)
		{
			GetSubsetsHelper(rootObject, filtered, visited, x => x.FullType == type);
		}

		return filtered.Cast<ObjectSubset<TSdk>>().ToList();
	}

	public static List<IObjectSubset> GetAllSubsets(IEnumerable<IObjectSubset> rootObjects)
	{
		var filtered = new List<IObjectSubset>();
		var visited = new HashSet<object>();
		foreach (var rootObject in rootObjects)
		{
			GetSubsetsHelper(rootObject, filtered, visited, x => true);
		}
		return filtered;
	}

	private static void GetSubsetsHelper(IObjectSubset? rootObject, List<IObjectSubset> filtered, HashSet<object> visited, Func<IObjectSubset, bool> predicate)
	{
		if(rootObject == null)
			return;
		if(visited.Contains(rootObject))
			return;
		// Marking before recursing stops parent and child relationships that point back at each
		// other from recursing forever.
		visited.Add(rootObject);

		if (predicate(rootObject))
			filtered.Add(rootObject);
		foreach (var (_, relationship) in rootObject.Relationships)
		{
			//return empty list if not exists
			foreach (var subset in relationship)
			{
				// A single relationship set to null can yield a null entry, which the null check
				// at the top skips.
				GetSubsetsHelper(subset, filtered, visited, predicate);
			}
		}
	}

}
