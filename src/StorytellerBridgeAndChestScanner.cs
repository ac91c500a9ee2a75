/*
 * Discovers an optional outside storytelling plugin through reflection and forwards committed
 * storage moves to it, and scans registered chests near the local player into search rows.
 * StorytellerBridge finds a static RecordStorageCommitV1 method once, lazily on the first report
 * if needed, and invokes it only on the server, after the commit evidence checks out. ChestScanner
 * keeps a static registry of live containers, publishes a fresh row list at once, and fills item
 * details in later frames. A per-chest revision stamp plus a global generation decide whether a
 * finished scan's rows may be cached for 30 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VikingCraftingQuickDeposit
{
    /// <summary>
    /// Holds the reflected storyteller entry point and a readable status describing whether
    /// reporting can work.
    /// </summary>
    public sealed class StorytellerBridge
    {
        /// <summary>
        /// Null until Discover finds a public static method with the exact eight-parameter
        /// signature; Report returns false while it stays null.
        /// </summary>
        MethodInfo method;
        /// <summary>
        /// Null means discovery has not run yet, and Report uses that to trigger it lazily.
        /// </summary>
        public string Status { get; private set; }
        /// <summary>
        /// Resets state first so a repeated call never keeps a method from an earlier,
        /// since-unloaded assembly.
        /// </summary>
        public void Discover()
        {
            Status = "absent";
            method = null;
            try
            {
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "VikingStoryteller");
                if (assembly == null)
                {
                    return;
                }
                Type type = assembly.GetType("VikingStoryteller.Plugin");
                if (type != null)
                {
                    method = type.GetMethod(
                        "RecordStorageCommitV1",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[]
                        {
                            typeof(long), typeof(string), typeof(string), typeof(int),
                            typeof(string), typeof(Container), typeof(ItemDrop.ItemData),
                            typeof(int)
                        },
                        null);
                }
                // A new enough plugin gets the observer status message, and this branch returns
                // without overwriting it, whatever the method lookup found.
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("RenraRel.VikingStoryteller", out info) &&
                    info.Metadata.Version >= new System.Version(0, 4, 8))
                {
                    Status = "observer support detected; see Storyteller adapter status";
                    return;
                }
                // Reached only when the version check fails or the plugin info is missing, so a
                // found method is reported as available.
                Status = method == null ? "Storyteller 0.4.8 required for this storage version" : "available";
            }
            catch
            {
                method = null;
                Status = "unsupported";
            }
        }
        /// <summary>
        /// Returns true only if the storyteller method was invoked and itself returned true; every
        /// rejection path returns false without throwing.
        /// </summary>
        public bool Report(
            long authenticatedPeer, string actorId, Guid transaction, int line, StorageAction action,
            Container chest, ItemDrop.ItemData item, int quantity, bool terminalCommit,
            int sourceBefore, int sourceAfter, int destinationBefore, int destinationAfter)
        {
            // The evidence, transaction and line checks run before any reflection, and reports are
            // accepted only on the server instance.
            if (!CommitEvidence.Valid(
                    action, terminalCommit, quantity, sourceBefore, sourceAfter,
                    destinationBefore, destinationAfter) ||
                transaction == Guid.Empty || line < 0 || chest == null || item == null ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }
            try
            {
                if (Status == null)
                {
                    Discover();
                }
                if (method == null)
                {
                    return false;
                }
                // Any action other than quick deposit, restock or craft is reported as "building".
                string source = action == StorageAction.QuickDeposit ? "quick_deposit" :
                    action == StorageAction.Restock ? "restock" :
                    action == StorageAction.Craft ? "crafting" : "building";
                // The Guid is sent in "D" form, for example 8-4-4-4-12 hex digits with hyphens,
                // and the int line and quantity are boxed to match the reflected signature.
                return (bool)method.Invoke(null, new object[] {
                    authenticatedPeer, actorId, transaction.ToString("D"), line, source,
                    chest, item, quantity
                });
            }
            catch
            {
                // The failure is kept in Status, but method stays set, so later reports still try
                // to invoke it.
                Status = "report failed";
                return false;
            }
        }
    }
    /// <summary>
    /// Tracks loaded containers, answers whether the local player may open one, and builds
    /// searchable item rows from those in range.
    /// </summary>
    public sealed class ChestScanner
    {
        /// <summary>
        /// Shared by all scanner instances; Register and Remove are static so container lifecycle
        /// hooks can update it without a scanner reference.
        /// </summary>
        public static readonly HashSet<Container> Containers = new HashSet<Container>();
        /// <summary>
        /// Both reflected members are resolved once; if either is missing, Accessible rejects every
        /// chest instead of throwing.
        /// </summary>
        static readonly FieldInfo ViewField = AccessTools.Field(typeof(Container), "m_nview");
        static readonly MethodInfo AccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Monotonic stamp handed out by Invalidate; a chest's entry in changes records the last
        /// stamp it received.
        /// </summary>
        long revision;
        /// <summary>
        /// Bumped only by InvalidateAll, so a scan that started before a full invalidation never
        /// writes its cache.
        /// </summary>
        long generation;
        public readonly Dictionary<string, Container> Locations =
            new Dictionary<string, Container>();
        public List<SearchRow> Rows = new List<SearchRow>();
        readonly Dictionary<Container, CachedRows> cachedRows =
            new Dictionary<Container, CachedRows>();
        readonly Dictionary<Container, long> changes = new Dictionary<Container, long>();
        public int PendingDetails;
        public bool Scanning;
        public bool Discovering;
        /// <summary>
        /// Public counter bumped whenever the published rows or their details change, so readers
        /// can detect a new state by comparing values.
        /// </summary>
        public int Revision;
        public int Chests;
        /// <summary>
        /// Counts items added to the player's known list by either Scan or Discover; only Clear
        /// resets it.
        /// </summary>
        public int Learned;
        sealed class CachedRows
        {
            public List<SearchRow> Items;
            /// <summary>
            /// Compared with Time.realtimeSinceStartup, so cached rows expire after 30 seconds of
            /// real time, even while the game is paused.
            /// </summary>
            public float Expires;
        }
        sealed class PendingRow
        {
            public Container Chest;
            public ItemDrop.ItemData Item;
            public SearchRow Row;
        }
        /// <summary>
        /// Remembers the chest's change stamp at the moment its rows were built so the end of the
        /// scan can tell whether it was invalidated meanwhile.
        /// </summary>
        sealed class PendingCache
        {
            public Container Chest;
            public long Revision;
            public List<SearchRow> Rows;
        }
        /// <summary>
        /// Dropping the cache makes the next scan rebuild this chest; the new stamp also stops a
        /// scan already in progress from caching its older rows.
        /// </summary>
        public void Invalidate(Container chest)
        {
            cachedRows.Remove(chest);
            // Example: with revision at 5, this chest gets 6; a scan that recorded 0 or 5 for it
            // will then see a mismatch and skip caching it.
            changes[chest] = ++revision;
        }
        public void InvalidateAll()
        {
            cachedRows.Clear();
            changes.Clear();
            revision++;
            generation++;
        }
        /// <summary>
        /// Null is ignored, and the HashSet makes registering the same chest twice harmless.
        /// </summary>
        public static void Register(Container chest)
        {
            if (chest != null)
            {
                Containers.Add(chest);
            }
        }
        public static void Remove(Container chest)
        {
            Containers.Remove(chest);
        }
        /// <summary>
        /// Relies on the engine's overloaded equality, under which a destroyed object compares
        /// equal to null while still present as a key.
        /// </summary>
        public void PruneDestroyed()
        {
            // Only destroyed objects are pruned.
            Containers.RemoveWhere(c => c == null);
            // Keys are copied to an array first because a dictionary cannot be modified while it
            // is being enumerated.
            foreach (Container c in cachedRows.Keys.Where(c => c == null).ToArray())
            {
                cachedRows.Remove(c);
            }
            foreach (Container c in changes.Keys.Where(c => c == null).ToArray())
            {
                changes.Remove(c);
            }
            foreach (string id in Locations.Where(p => p.Value == null).Select(p => p.Key).ToArray())
            {
                Locations.Remove(id);
            }
        }
        /// <summary>
        /// Registers every container already present in the scene, for example after loading, so
        /// the registry does not depend only on containers registering themselves later.
        /// </summary>
        public void Seed()
        {
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(
                         FindObjectsSortMode.None))
            {
                Register(c);
            }
        }
        /// <summary>
        /// Checks cheap local conditions in order: valid radius, distance, player-carried or
        /// tombstone storage, network view, guard stone, and only then the game's own access check.
        /// </summary>
        public static bool Accessible(Container chest, Player player, float radius)
        {
            // A NaN, infinite, zero or negative radius rejects everything, so a bad setting can
            // never widen the search.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f ||
                chest == null || player == null || chest.GetInventory() == null ||
                ViewField == null || AccessMethod == null)
            {
                return false;
            }
            float distance = Vector3.Distance(
                chest.transform.position, player.transform.position);
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > radius)
            {
                return false;
            }
            // Mirror the normal chest action: indestructible player storage
            // is not exposed merely because the game also uses Container for
            // graves and other player-protected inventories.
            if (chest.GetComponentInParent<Player>() != null ||
                chest.GetComponent<TombStone>() != null)
            {
                return false;
            }
            ZNetView view = ViewField.GetValue(chest) as ZNetView;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            // Passing 0 for the radius checks only the chest's exact position against ward areas.
            if (chest.m_checkGuardStone &&
                !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
            {
                return false;
            }
            // Only exceptions thrown inside the reflected method are turned into false; other
            // errors reach the caller, which Scan catches and reports through warn.
            try
            {
                return (bool)AccessMethod.Invoke(
                    chest, new object[] { player.GetPlayerID() });
            }
            catch (TargetInvocationException)
            {
                return false;
            }
        }
        /// <summary>
        /// Falls back to the raw token when no localization instance exists yet.
        /// </summary>
        static string Localize(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }
        // Yields every few items/chests so a broad search stays responsive.
        // ContainsItem guards against results going stale while a commit
        // moved an item out of this chest mid-scan.
        public IEnumerator Scan(
            Player player, float radius, bool learn,
            EpicLootBridge bridge, Action<string> warn,
            ItemLocationIndex index = null)
        {
            Scanning = true;
            PendingDetails = 0;
            var nextRows = new List<SearchRow>();
            var pendingRows = new List<PendingRow>();
            var pendingCaches = new List<PendingCache>();
            long scanGeneration = generation;
            var phase = System.Diagnostics.Stopwatch.StartNew();
            int sinceYield = 0;
            // Without a caller-supplied index, a new one is rebuilt here, so callers that scan
            // often should pass one in.
            if (index == null)
            {
                index = new ItemLocationIndex();
                index.Rebuild();
            }
            // Publish the visible new result promptly; details continue in
            // small phases so searching never blocks the client frame.
            Rows = nextRows; Locations.Clear(); Chests = 0; Revision++;
            try
            {
                // Destroyed chests are pruned before the loop so they are never passed to
                // Accessible.
                Containers.RemoveWhere(c => c == null);
                foreach (Container chest in cachedRows.Keys.Where(c => c == null).ToArray())
                {
                    cachedRows.Remove(chest);
                }
                foreach (Container chest in changes.Keys.Where(c => c == null).ToArray())
                {
                    changes.Remove(chest);
                }
                // ToArray snapshot: the container registry may change while
                // the scan yields.
                foreach (Container chest in Containers.ToArray())
                {
                    // Stops if the player changed or died between frames; the finally block still
                    // resets the scan flags.
                    if (player == null || player != Player.m_localPlayer)
                    {
                        yield break;
                    }
                    bool access = false;
                    try
                    {
                        access = Accessible(chest, player, radius);
                    }
                    catch (Exception e)
                    {
                        warn("Chest access unavailable: " + e.Message);
                    }
                    if (access)
                    {
                        string identity = ContainerStorage.Identity(chest);
                        // Two chests with the same identity keep only the later one here, although
                        // Chests counts both.
                        Locations[identity] = chest;
                        Chests++;
                        CachedRows cached;
                        // Cached rows are reused as they are, so their counts reflect the earlier
                        // scan until the cache expires or the chest is invalidated.
                        if (cachedRows.TryGetValue(chest, out cached) &&
                            cached.Expires > Time.realtimeSinceStartup)
                        {
                            nextRows.AddRange(cached.Items);
                        }
                        else
                        {
                            long version;
                            // A chest never invalidated has no entry, so version stays 0, and it
                            // still matches 0 at the end of the scan.
                            changes.TryGetValue(chest, out version);
                            var chestRows = new List<SearchRow>();
                            Vector3 position = chest.transform.position;
                            foreach (ItemDrop.ItemData item in index.Snapshot(chest))
                            {
                                // Empty stacks and items lacking shared data or a drop prefab
                                // cannot be named or located, so they produce no row.
                                if (item == null || item.m_stack <= 0 ||
                                    item.m_shared == null || item.m_dropPrefab == null)
                                {
                                    continue;
                                }
                                var row = new SearchRow {
                                    ChestId = identity,
                                    ChestName = Localize(chest.m_name),
                                    Prefab = item.m_dropPrefab.name,
                                    Name = Localize(item.m_shared.m_name),
                                    Count = item.m_stack, Quality = item.m_quality,
                                    Variant = item.m_variant, Rarity = "Loading",
                                    Effects = "", DetailsPending = true,
                                    X = position.x, Y = position.y, Z = position.z
                                };
                                chestRows.Add(row);
                                nextRows.Add(row);
                                pendingRows.Add(new PendingRow { Chest = chest, Item = item, Row = row });
                                PendingDetails++;
                            }
                            pendingCaches.Add(new PendingCache {
                                Chest = chest, Revision = version, Rows = chestRows });
                        }
                    }
                    // Yields after 8 chests or 2 milliseconds of work, whichever comes first.
                    if (++sinceYield >= 8 || phase.ElapsedMilliseconds >= 2)
                    {
                        sinceYield = 0;
                        Revision++;
                        yield return null;
                        phase.Restart();
                    }
                }
                Revision++;
                yield return null;
                phase.Restart();
                sinceYield = 0;
                // Each pending row is checked against the live chest again, because items may have
                // moved during the frames the first phase yielded.
                foreach (PendingRow pending in pendingRows)
                {
                    if (player == null || player != Player.m_localPlayer)
                    {
                        yield break;
                    }
                    bool changed = false;
                    try
                    {
                        if (pending.Chest == null ||
                            !Accessible(pending.Chest, player, radius) ||
                            !pending.Chest.GetInventory().ContainsItem(pending.Item))
                        {
                            // Removing the row also keeps it out of the cache built below, through
                            // the liveRows filter.
                            nextRows.Remove(pending.Row);
                        }
                        else
                        {
                            EpicLootBridge.Description details =
                                bridge.Describe(pending.Item);
                            pending.Row.Rarity = details.Rarity;
                            pending.Row.Effects = details.Effects;
                            // The count is refreshed from the live stack, since it may have
                            // changed since the row was created.
                            pending.Row.Count = pending.Item.m_stack;
                            if (learn &&
                                !player.IsKnownMaterial(pending.Item.m_shared.m_name))
                            {
                                // A clone is passed to the player, presumably so the known-items
                                // list does not share the chest's live item.
                                player.AddKnownItem(pending.Item.Clone());
                                Learned++;
                                changed = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A details failure still ends the pending state, so the row never stays
                        // at "Loading".
                        pending.Row.Rarity = "Unknown";
                        warn("Item details unavailable: " + e.Message);
                    }
                    pending.Row.DetailsPending = false;
                    PendingDetails--;
                    // Learning a new item forces an immediate yield, so at most one item is
                    // learned per frame.
                    if (++sinceYield >= 16 || phase.ElapsedMilliseconds >= 2 || changed)
                    {
                        sinceYield = 0;
                        Revision++;
                        yield return null;
                        phase.Restart();
                    }
                }
                // A set makes the membership test below quick for chests with many rows.
                var liveRows = new HashSet<SearchRow>(nextRows);
                foreach (PendingCache pending in pendingCaches)
                {
                    long changedRevision;
                    changes.TryGetValue(pending.Chest, out changedRevision);
                    // Caches only when the chest is still alive, received no Invalidate since its
                    // rows were built, and no InvalidateAll ran during the scan.
                    if (pending.Chest != null && changedRevision == pending.Revision &&
                        generation == scanGeneration)
                    {
                        cachedRows[pending.Chest] = new CachedRows {
                            Items = pending.Rows.Where(r => liveRows.Contains(r)).ToList(),
                            Expires = Time.realtimeSinceStartup + 30f };
                    }
                }
                Revision++;
            }
            finally
            {
                Scanning = false;
                Discovering = false;
                PendingDetails = 0;
            }
        }
        /// <summary>
        /// Learns every unknown item in reachable chests without building rows; unlike Scan, an
        /// exception from Accessible is not caught here and ends the coroutine.
        /// </summary>
        public IEnumerator Discover(
            Player player, float radius, ItemLocationIndex index, Action<string> warn)
        {
            Discovering = true;
            var phase = System.Diagnostics.Stopwatch.StartNew();
            int sinceYield = 0;
            try
            {
                foreach (Container chest in Containers.ToArray())
                {
                    if (player == null || player != Player.m_localPlayer)
                    {
                        yield break;
                    }
                    if (Accessible(chest, player, radius))
                    {
                        foreach (ItemDrop.ItemData item in index.Snapshot(chest))
                        {
                            try
                            {
                                // Unlike Scan, a missing drop prefab is not required here, since
                                // only the shared data is needed to learn an item.
                                if (item != null && item.m_stack > 0 &&
                                    item.m_shared != null &&
                                    !player.IsKnownMaterial(item.m_shared.m_name))
                                {
                                    player.AddKnownItem(item.Clone());
                                    Learned++;
                                }
                            }
                            catch (Exception e)
                            {
                                warn("Recipe discovery unavailable: " + e.Message);
                            }
                            // Within one chest it yields after 16 items or 2 milliseconds, then
                            // checks again after each chest at 8 chests or 2 milliseconds.
                            if (++sinceYield >= 16 || phase.ElapsedMilliseconds >= 2)
                            {
                                sinceYield = 0;
                                yield return null;
                                phase.Restart();
                            }
                        }
                    }
                    if (++sinceYield >= 8 || phase.ElapsedMilliseconds >= 2)
                    {
                        sinceYield = 0;
                        yield return null;
                        phase.Restart();
                    }
                }
            }
            finally
            {
                Discovering = false;
            }
        }
        /// <summary>
        /// Invalidates all caches, so any scan already running will not cache its results, then
        /// empties the published state and resets every counter except Revision, which is bumped.
        /// </summary>
        public void Clear()
        {
            InvalidateAll();
            Rows.Clear(); Locations.Clear(); Chests = 0; Learned = 0;
            Revision++; Scanning = false; Discovering = false; PendingDetails = 0;
        }
    }
}
