/*
 * Folds a log of stored album sync events into per-album state. Events are validated, and any that
 * share a device and sequence or an event id are rejected. The rest are admitted in rounds once
 * all their parents are admitted, each taking a version vector and a height from its parents.
 * Admitted events are grouped by album, and the name and each item are chosen from the causally
 * latest facts with a fixed tie-break. The result holds the albums, the admitted events that no
 * admitted event names as a parent, and every problem found.
 */
using System.IO;

namespace JalsaLor.Client.Core.Albums.Sync;

public static class AlbumSyncMerge
{
    public static AlbumSyncMergeResult Project(IEnumerable<StoredAlbumSyncEvent> input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Taking one element past the limit detects an oversized log without reading the whole
        // sequence; at 20001 events or more the method throws instead of projecting.
        var events = input.Take(20001).ToArray();
        if (events.Length > 20000)
            throw new InvalidDataException("Для этого каталога нужен снимок журнала.");
        var problems = new List<AlbumSyncProblem>();
        var byKey = new Dictionary<string, StoredAlbumSyncEvent>(StringComparer.Ordinal);
        foreach (var item in events)
        {
            try
            {
                AlbumSyncCodec.Validate(item.Envelope);
                // Failures here and in Validate are recorded as invalid_event rather than aborting
                // the merge.
                if (!AlbumSyncCodec.TryReadKey(item.Key, out var id, out _) || item.Envelope.Id != id)
                    throw new InvalidDataException("event_key");
                // A repeated key keeps its first occurrence and drops later ones without a problem
                // entry.
                byKey.TryAdd(item.Key, item);
            }
            catch (InvalidDataException)
            {
                problems.Add(new AlbumSyncProblem(item.Key, "invalid_event"));
            }
        }
        var invalid = new HashSet<string>(StringComparer.Ordinal);
        // When two events claim the same device and sequence, that device's history is ambiguous,
        // so every member of the group is excluded, not just the extras.
        foreach (var group in byKey.Values.GroupBy(item => (item.Envelope.DeviceId, item.Envelope.Sequence)).Where(group => group.Count() > 1))
            foreach (var item in group)
            {
                invalid.Add(item.Key);
                problems.Add(new AlbumSyncProblem(item.Key, "device_sequence_fork"));
            }
        foreach (var group in byKey.Values.GroupBy(item => item.Envelope.Id).Where(group => group.Count() > 1))
            foreach (var item in group)
            {
                invalid.Add(item.Key);
                problems.Add(new AlbumSyncProblem(item.Key, "event_id_conflict"));
            }
        var pending = byKey
            .Where(item => !invalid.Contains(item.Key))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        var nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
        // Each pass admits every pending event whose parents are all admitted, so parents always
        // get their vector and height first. The loop stops when a pass admits nothing, which
        // leaves cycles and events with rejected or absent parents pending.
        while (pending.Count > 0)
        {
            var ready = pending.Values
                .Where(item => item.Envelope.Parents.All(nodes.ContainsKey))
                .ToArray();
            if (ready.Length == 0) break;
            foreach (var item in ready)
            {
                pending.Remove(item.Key);
                // The vector is the per-device maximum over all parents, and the height is one
                // more than the tallest parent. For parent vectors {A:3,B:1} and {A:2,B:4} with
                // heights 2 and 5, the vector is {A:3,B:4} and the height is 6.
                var vector = new Dictionary<Guid, long>();
                var height = 0;
                foreach (var parent in item.Envelope.Parents)
                {
                    var node = nodes[parent];
                    height = Math.Max(height, node.Height);
                    foreach (var entry in node.Vector)
                        vector[entry.Key] = Math.Max(vector.GetValueOrDefault(entry.Key), entry.Value);
                }
                // The event must be its device's next step beyond what its parents cover: with the
                // vector above, a device B event needs sequence 5, and a parentless event needs 1.
                // A rejected event is not admitted, so its descendants end up unresolved.
                if (item.Envelope.Sequence != vector.GetValueOrDefault(item.Envelope.DeviceId) + 1)
                {
                    problems.Add(new AlbumSyncProblem(item.Key, "missing_device_predecessor"));
                    continue;
                }
                vector[item.Envelope.DeviceId] = item.Envelope.Sequence;
                nodes.Add(item.Key, new Node(item, vector, height + 1));
            }
        }
        foreach (var item in pending.Values)
            problems.Add(new AlbumSyncProblem(item.Key, "unresolved_parent"));

        var albums = new List<AlbumSyncProjection>();
        foreach (var group in nodes.Values.GroupBy(node => node.Value.AlbumId))
        {
            var albumNodes = group.ToArray();
            var creations = albumNodes
                .SelectMany(node => node.Value.Operations.Where(op => op.Kind == AlbumSyncOperationKind.Create)
                    .Select(op => (Node: node, Operation: op)))
                .ToArray();
            var deleted = albumNodes.Any(node =>
                node.Value.Operations.Any(op => op.Kind == AlbumSyncOperationKind.Delete));
            // An album with neither a creation nor a deletion yields no projection, and the
            // problem is reported against one of its events.
            if (creations.Length == 0 && !deleted)
            {
                problems.Add(new AlbumSyncProblem(albumNodes[0].Event.Key, "missing_album_creation"));
                continue;
            }
            var nameFacts = albumNodes.SelectMany(node =>
                node.Value.Operations.Where(op =>
                        op.Kind is AlbumSyncOperationKind.Create or AlbumSyncOperationKind.Rename)
                    .Select(op => new NameFact(node, op.Name!)))
                .ToArray();
            // Keeps the name facts that no other fact's event causally follows; two facts from the
            // same event both survive because After ignores same keys.
            var minimalNames = nameFacts
                .Where(fact => !nameFacts.Any(other => other.Node.After(fact.Node)))
                .ToArray();
            // The greatest height wins, then the greater device id string, then the greater event
            // id, so every replica picks the same name.
            var name = minimalNames
                .OrderBy(fact => fact.Node.Height)
                .ThenBy(fact => fact.Node.Value.DeviceId.ToString("N"), StringComparer.Ordinal)
                .ThenBy(fact => fact.Node.Value.Id.ToString("N"), StringComparer.Ordinal)
                .LastOrDefault();
            var conflictingNames = minimalNames
                .Select(fact => fact.Name)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
            // A deleted album without a creation falls back to its earliest event timestamp.
            var createdAt = creations.Length == 0
                ? albumNodes.Min(node => node.Value.CreatedAtUtc)
                : creations.Min(item => item.Operation.AlbumCreatedAt!.Value);
            var items = new List<AlbumSyncItem>();
            // A deletion anywhere in the album's history empties its items, whatever its order.
            if (!deleted)
            {
                var facts = new List<ItemFact>();
                foreach (var node in albumNodes)
                {
                    foreach (var operation in node.Value.Operations)
                    {
                        if (operation.Kind == AlbumSyncOperationKind.Upsert)
                            foreach (var item in operation.Items!)
                                facts.Add(new ItemFact(node, item.Key, item));
                        if (operation.Kind == AlbumSyncOperationKind.Remove)
                            foreach (var key in operation.Keys!)
                                facts.Add(new ItemFact(node, key, null));
                    }
                }

                foreach (var keyGroup in facts.GroupBy(fact => fact.Key, StringComparer.Ordinal))
                {
                    var candidates = keyGroup.ToArray();
                    var best = candidates.Where(fact => !candidates.Any(other => other.Node.After(fact.Node))).ToArray();
                    // If any latest fact for a key is a removal, the key is dropped, so a removal
                    // concurrent with an upsert wins.
                    if (best.Any(fact => fact.Item is null)) continue;
                    var item = best
                        .OrderBy(fact => fact.Node.Height)
                        .ThenBy(fact => fact.Node.Value.DeviceId.ToString("N"), StringComparer.Ordinal)
                        .ThenBy(fact => fact.Node.Value.Id.ToString("N"), StringComparer.Ordinal)
                        .Last()
                        .Item!;
                    items.Add(item);
                }
            }
            albums.Add(new AlbumSyncProjection(
                group.Key,
                name?.Name ?? string.Empty,
                createdAt,
                deleted,
                items.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray(),
                conflictingNames.Length > 1 ? conflictingNames : Array.Empty<string>()));
        }
        // Only admitted events count as children here, so the parents of rejected events can still
        // be heads.
        var ancestors = nodes.Values.SelectMany(node => node.Value.Parents).ToHashSet(StringComparer.Ordinal);
        return new AlbumSyncMergeResult(
            albums.OrderBy(album => album.Id.ToString("N"), StringComparer.Ordinal).ToArray(),
            nodes.Keys.Where(key => !ancestors.Contains(key)).Order(StringComparer.Ordinal).ToArray(),
            problems);
    }

    /// <summary>
    /// An admitted event with a vector covering it and its ancestors, and its height in the parent
    /// graph.
    /// </summary>
    private sealed record Node(StoredAlbumSyncEvent Event, Dictionary<Guid, long> Vector, int Height)
    {
        public AlbumSyncEnvelope Value => Event.Envelope;
        /// <summary>
        /// True when this vector already covers the other event's sequence on its device, meaning
        /// the other is an ancestor; for example, {A:3} is after device A sequence 2. This depends
        /// on forks being excluded, so that a device and sequence identify a single event.
        /// </summary>
        public bool After(Node other) =>
            Event.Key != other.Event.Key &&
            Vector.GetValueOrDefault(other.Value.DeviceId) >= other.Value.Sequence;
    }

    private sealed record NameFact(Node Node, string Name);
    private sealed record ItemFact(Node Node, string Key, AlbumSyncItem? Item);
}
