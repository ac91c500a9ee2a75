/*
 * Coordinates short exclusive leases on a networked chest so that one client can take ownership of
 * its ZDO before moving items. A requester runs Acquire, which registers per-chest RPC handlers,
 * sends a random operation token with its player ID, and polls for the reply. The owner handles
 * that in Request: it checks the player, the chest's state, distance and ward access, writes the
 * token and an expiry into the ZDO, hands ownership to the sender and answers. Holds and Release
 * then let the new owner confirm and clear that lease, and an expired or empty token counts as no
 * lease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingCraftingQuickDeposit
{
    public sealed class ChestOwnership
    {
        /// <summary>
        /// ZDO keys shared by Leased, Holds, Release and Request: the token of the operation
        /// holding the lease, and its expiry in ZNet time ticks.
        /// </summary>
        private const string Lease = "VCQD_Lease";
        private const string Until = "VCQD_LeaseUntil";
        private static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load");
        private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly MethodInfo Enabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo Inside = AccessTools.Method(typeof(PrivateArea), "IsInside");
        private static readonly MethodInfo Permitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
        /// <summary>
        /// Per-operation reply state, written by the response RPC handler and polled by Acquire;
        /// Owner is the only peer whose answer is accepted.
        /// </summary>
        private sealed class Reply { public long Owner; public bool Received, Granted; }
        private readonly Func<float> radius;
        /// <summary>
        /// Maps each chest to the name of its request RPC, so handlers are registered only once per
        /// chest instance.
        /// </summary>
        private readonly Dictionary<Container, string> registered = new Dictionary<Container, string>();
        private readonly Dictionary<string, Reply> replies = new Dictionary<string, Reply>();
        public ChestOwnership(Func<float> radius) { this.radius = radius; }
        /// <summary>
        /// Returns 0 when no ZNet instance exists, so any stored expiry above 0 still counts as in
        /// the future.
        /// </summary>
        private static long Now() { return ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks; }
        /// <summary>
        /// A lease is live only while both keys agree: a non-empty token and an expiry later than
        /// now. Release sets them to empty and 0, which ends the lease at once.
        /// </summary>
        public static bool Leased(Container chest)
        {
            var view = ContainerStorage.View(chest);
            return view != null && view.IsValid() && view.GetZDO().GetLong(Until, 0) > Now() && !string.IsNullOrEmpty(view.GetZDO().GetString(Lease, ""));
        }
        /// <summary>
        /// True only on the ZDO owner and only for the exact token that was leased, so a stale or
        /// foreign operation never matches.
        /// </summary>
        public static bool Holds(Container chest, string operation)
        {
            var view = ContainerStorage.View(chest);
            return view != null && view.IsValid() && view.IsOwner() && Leased(chest) && view.GetZDO().GetString(Lease, "") == operation;
        }
        public static void Release(Container chest, string operation)
        {
            // Does nothing unless this client holds that very lease, so a failed Acquire cannot
            // clear a lease granted to another operation.
            if (!Holds(chest, operation)) return;
            var zdo = ContainerStorage.View(chest).GetZDO();
            zdo.Set(Lease, ""); zdo.Set(Until, 0L);
        }
        public static void Refresh(Container chest) { Load.Invoke(chest, null); }
        private static bool WardAccess(Container chest, long player)
        {
            // Chests that do not check guard stones skip the ward test entirely.
            if (!chest.m_checkGuardStone) return true;
            return WardAccessAt(chest.transform.position, player);
        }
        /// <summary>
        /// Any enabled ward covering the position makes it protected, and access is granted as soon
        /// as one covering ward was built by the player or permits them. With no covering ward the
        /// result is true; if the ward list cannot be read it is false.
        /// </summary>
        public static bool WardAccessAt(Vector3 position, long player)
        {
            var protectedArea = false;
            var all = Areas.GetValue(null) as IEnumerable<PrivateArea>;
            if (all == null) return false;
            foreach (var area in all)
            {
                if (area == null || !((bool)Enabled.Invoke(area, null)) || !((bool)Inside.Invoke(area, new object[] { position, 0f }))) continue;
                protectedArea = true;
                var piece = area.GetComponent<Piece>();
                if ((piece != null && piece.GetCreator() == player) || ((bool)Permitted.Invoke(area, new object[] { player }))) return true;
            }
            return !protectedArea;
        }
        public void Register(Container chest)
        {
            if (chest == null || registered.ContainsKey(chest)) return;
            var view = ContainerStorage.View(chest);
            if (view == null || !view.IsValid()) return;
            // RPC names carry the chest identity, so requests and replies for different chests
            // never collide.
            var id = ContainerStorage.Identity(chest); var rpc = "VCQD_Own_" + id; var response = "VCQD_OwnReply_" + id;
            view.Register<string, long>(rpc, (sender, operation, player) => Request(chest, sender, operation, player, response));
            // A reply is recorded only while its operation is still pending and only if it comes
            // from the owner captured when the request was sent.
            view.Register<string, bool>(response, (sender, operation, granted) => { Reply r; if (replies.TryGetValue(operation, out r) && sender == r.Owner) { r.Received = true; r.Granted = granted; } });
            registered.Add(chest, rpc);
        }
        public void Forget(Container chest) { registered.Remove(chest); }
        public void PruneDestroyed()
        {
            var remove = new List<Container>();
            // Destroyed Unity objects compare equal to null, so this finds chests removed from the
            // scene. Removal runs in a second pass because the dictionary cannot change while it
            // is being enumerated.
            foreach (var chest in registered.Keys) if (chest == null) remove.Add(chest);
            foreach (var chest in remove) registered.Remove(chest);
        }
        private void Request(Container chest, long sender, string operation, long playerId, string response)
        {
            var view = ContainerStorage.View(chest);
            // Only the current ZDO owner may grant; other peers ignore the request without
            // replying.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Guid token;
            // The token must be a 32-digit hex GUID as produced by ToString("N"). Anything else is
            // dropped with no reply.
            if (operation == null || operation.Length != 32 || !Guid.TryParseExact(operation, "N", out token)) return;
            var granted = false;
            try
            {
                var player = Player.GetPlayer(playerId);
                var playerView = player == null ? null : player.GetComponent<ZNetView>();
                // Every condition must pass: the sender must own the named player's object, and
                // the player must be alive and within radius(). The chest must be idle and
                // unleased, not on a wagon in use, not carried by a player and not a tombstone.
                // Both the container's own access check and the ward check must allow the player.
                if (playerView != null && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender && !player.IsDead() && !chest.IsInUse() && !Leased(chest) && (chest.m_wagon == null || !chest.m_wagon.InUse()) &&
                    chest.GetComponentInParent<Player>() == null && chest.GetComponent<TombStone>() == null && Vector3.Distance(player.transform.position, chest.transform.position) <= radius() &&
                    ((bool)Access.Invoke(chest, new object[] { playerId })) && WardAccess(chest, playerId))
                {
                    // The lease lasts 12 seconds of network time (120,000,000 ticks). It is
                    // written before ownership passes, so the sender receives the token together
                    // with the ZDO it now owns.
                    var zdo = view.GetZDO(); zdo.Set(Lease, operation); zdo.Set(Until, Now() + TimeSpan.FromSeconds(12).Ticks); zdo.SetOwner(sender);
                    ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
                    granted = true;
                }
            }
            catch { granted = false; }
            // Sent for every well-formed token, including refusals and caught exceptions, so the
            // requester learns the outcome before its 5-second wait ends.
            view.InvokeRPC(sender, response, operation, granted);
        }
        public sealed class Acquisition { public bool Granted; public string Operation, Error; }
        /// <summary>
        /// Coroutine: the caller must iterate it to completion and then read result. Operation is
        /// set first, so even a failed attempt has a token.
        /// </summary>
        public IEnumerator Acquire(Container chest, Player player, Acquisition result)
        {
            result.Operation = Guid.NewGuid().ToString("N"); Register(chest);
            var view = ContainerStorage.View(chest); string rpc;
            if (player == null || view == null || !view.IsValid() || !registered.TryGetValue(chest, out rpc)) { result.Error = "Storage unavailable"; yield break; }
            // The reply is tied to whoever owns the ZDO now; if ownership changes before the
            // answer arrives, the answer is ignored and the wait runs out.
            var reply = new Reply { Owner = view.GetZDO().GetOwner() }; replies.Add(result.Operation, reply);
            try
            {
                view.InvokeRPC(rpc, result.Operation, player.GetPlayerID());
                // Waits up to 5 seconds of real time, one frame per step. It stops early if the
                // chest is destroyed or the local player changes.
                var end = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < end && chest != null && player != null && player == Player.m_localPlayer)
                {
                    if (reply.Received && !reply.Granted) { result.Error = "Storage busy or inaccessible"; yield break; }
                    // Success also needs Holds, meaning the lease token and ownership must already
                    // have arrived locally; a grant whose ZDO has not synced yet keeps polling.
                    if (reply.Received && reply.Granted && Holds(chest, result.Operation)) { Refresh(chest); result.Granted = true; yield break; }
                    yield return null;
                }
                result.Error = "Storage did not respond; no transfer started";
            }
            finally { replies.Remove(result.Operation); if (!result.Granted) Release(chest, result.Operation); }
        }
    }
}
