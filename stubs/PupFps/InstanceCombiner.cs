// Stand-in for PUP FPS (com.pup.instancecombiner.safe), not the real mod. Building pieces that stand on the ground are
// combined into one cluster per 64 m cell; the cluster's collision is built over time (CollidersPerSecond), on a
// dedicated server only when asked for a point. While a cell is built its cluster is inactive, so it holds nothing up;
// pieces resting on it inside the cell keep their support (PreserveDependentSupport) until it is ready.
// The stand-in exchanges no multiplayer manifest with the server: a client builds every cell itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PupFps
{
    [BepInPlugin(Id, "PUP FPS", "1.0.0")]
    public partial class InstanceCombiner : BaseUnityPlugin
    {
        internal const string Id = "com.pup.instancecombiner.safe";
        private const float CellSize = 64f;
        private const float BodyRadius = 16f;

        // One combined piece of a cell.
        internal sealed class PieceRecord { internal WearNTear piece; }
        // A cell as the server's manifest describes it (never filled here, see above).
        internal sealed class RemoteCell { internal string cacheId; }
        // A cell whose collider shell is loaded in parts (subclusters); none here, every cell has one part.
        internal sealed class ColliderShell { internal string cacheId; internal GameObject root; internal HashSet<string> required = new HashSet<string>(); }

        internal bool multiplayerManifestReceived;
        internal bool multiplayerRejected;
        internal ZNet loadedZNet;
        internal int collisionCoverageRevision;
        internal int zoneGuardRevision;
        private Dictionary<Vector2Int, List<PieceRecord>> records = new Dictionary<Vector2Int, List<PieceRecord>>();
        private Dictionary<Vector2Int, RemoteCell> multiplayerRemoteCells = new Dictionary<Vector2Int, RemoteCell>();
        private Dictionary<Vector2Int, ColliderShell> fastColliderCells = new Dictionary<Vector2Int, ColliderShell>();
        // Cells being built, with the pieces in them whose support is preserved until the cell is ready.
        private Dictionary<Vector2Int, List<WearNTear>> restoreSupportCells = new Dictionary<Vector2Int, List<WearNTear>>();
        // Cells whose cluster is dissolved (no combined piece left).
        private List<Vector2Int> zoneTransitions = new List<Vector2Int>();
        private Dictionary<Vector2Int, GameObject> clusters = new Dictionary<Vector2Int, GameObject>();
        private Dictionary<Vector2Int, string> cacheIds = new Dictionary<Vector2Int, string>();
        private Dictionary<GameObject, string> validatedReplacementCacheIds = new Dictionary<GameObject, string>();
        private Dictionary<Vector2Int, bool> colliderCellActive = new Dictionary<Vector2Int, bool>();
        private Dictionary<Vector2Int, HashSet<string>> fastLoadedSubclusters = new Dictionary<Vector2Int, HashSet<string>>();
        private HashSet<Vector2Int> multiplayerRemotePhysicsReady = new HashSet<Vector2Int>();
        private HashSet<Vector2Int> verifiedRemoteReplacements = new HashSet<Vector2Int>();
        private HashSet<Vector2Int> pendingWorldSaveRestores = new HashSet<Vector2Int>();
        private HashSet<Vector2Int> multiplayerPendingVanillaRestore = new HashSet<Vector2Int>();
        private HashSet<Vector2Int> loadingCells = new HashSet<Vector2Int>();
        private int queuedColliderCount;
        // Cells where a guarded body stands.
        private HashSet<Vector2Int> activeBodyCollisionCells = new HashSet<Vector2Int>();

        private readonly Dictionary<Vector2Int, int> pendingColliders = new Dictionary<Vector2Int, int>();
        private readonly List<Vector2Int> colliderQueue = new List<Vector2Int>();
        private readonly HashSet<Vector2Int> dedicatedCollision = new HashSet<Vector2Int>();
        private readonly List<WearNTear> preserved = new List<WearNTear>();
        private ConfigEntry<float> collidersPerSecond;
        private float budget;
        private int cacheRevision;
        private static InstanceCombiner instance;

        private void Awake()
        {
            instance = this;
            collidersPerSecond = Config.Bind("Collision", "CollidersPerSecond", 4f, "Colliders of combined pieces built per second.");
            new Harmony(Id).Patch(AccessTools.Method(typeof(WearNTear), "UpdateSupport"), new HarmonyMethod(typeof(InstanceCombiner), nameof(SupportPrefix)));
            if (Application.isBatchMode) gameObject.AddComponent<ServerZoneStreamBlock>();
        }

        private void OnDestroy() { new Harmony(Id).UnpatchAll(Id); if (instance == this) instance = null; }

        // A preserved piece keeps its last support while its cell is built.
        private static bool SupportPrefix(WearNTear __instance) { return !instance || !instance.preserved.Contains(__instance); }

        private static bool Dedicated { get { return ZNet.instance && ZNet.instance.IsDedicated(); } }

        internal bool Busy { get { return colliderQueue.Count != 0; } }

        private void Update()
        {
            if (!ZNet.instance || !ZNetScene.instance) return;
            if (!ReferenceEquals(loadedZNet, ZNet.instance)) { Clear(); loadedZNet = ZNet.instance; }
            if (!ZNet.instance.IsServer() && !multiplayerManifestReceived && !multiplayerRejected)
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                multiplayerRejected = server != null && server.IsReady();
            }
            FinishTransitions();
            Collect();
            BuildColliders();
            GuardBodies();
        }

        private void Clear()
        {
            foreach (List<WearNTear> pieces in restoreSupportCells.Values) preserved.RemoveAll(pieces.Contains);
            records.Clear(); clusters.Clear(); cacheIds.Clear(); validatedReplacementCacheIds.Clear(); colliderCellActive.Clear();
            loadingCells.Clear(); pendingColliders.Clear(); colliderQueue.Clear(); dedicatedCollision.Clear(); restoreSupportCells.Clear();
            zoneTransitions.Clear(); queuedColliderCount = 0;
            multiplayerManifestReceived = multiplayerRejected = false;
        }

        internal static Vector2Int CellOf(Vector3 point) { return new Vector2Int(Mathf.FloorToInt(point.x / CellSize), Mathf.FloorToInt(point.z / CellSize)); }

        private static IEnumerable<Vector2Int> CellsNear(Vector3 point, float radius)
        {
            Vector2Int low = CellOf(point - new Vector3(radius, 0f, radius)), high = CellOf(point + new Vector3(radius, 0f, radius));
            for (int x = low.x; x <= high.x; x++)
                for (int z = low.y; z <= high.y; z++) yield return new Vector2Int(x, z);
        }

        // Pieces whose lowest collider touches the ground are combined; the ones above depend on them.
        private static bool Grounded(WearNTear piece)
        {
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>(true))
                if (collider.bounds.min.y <= 0.1f) return true;
            return false;
        }

        // Compares the live pieces of each cell with its records and rebuilds the cells that changed.
        private void Collect()
        {
            var found = new Dictionary<Vector2Int, List<WearNTear>>();
            var dependents = new Dictionary<Vector2Int, List<WearNTear>>();
            foreach (WearNTear piece in WearNTear.GetAllInstances())
            {
                ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid()) continue;
                Vector2Int cell = CellOf(piece.transform.position);
                var into = Grounded(piece) ? found : dependents;
                if (!into.TryGetValue(cell, out List<WearNTear> list)) into[cell] = list = new List<WearNTear>();
                list.Add(piece);
            }
            foreach (Vector2Int cell in new List<Vector2Int>(records.Keys)) if (!found.ContainsKey(cell)) Dissolve(cell);
            foreach (KeyValuePair<Vector2Int, List<WearNTear>> cell in found)
            {
                if (records.TryGetValue(cell.Key, out List<PieceRecord> old) && old.Count == cell.Value.Count && old.TrueForAll(record => cell.Value.Contains(record.piece))) continue;
                dependents.TryGetValue(cell.Key, out List<WearNTear> above);
                Rebuild(cell.Key, cell.Value, above ?? new List<WearNTear>());
            }
        }

        private void Rebuild(Vector2Int cell, List<WearNTear> pieces, List<WearNTear> dependents)
        {
            records[cell] = pieces.ConvertAll(piece => new PieceRecord { piece = piece });
            if (!clusters.TryGetValue(cell, out GameObject root) || !root) clusters[cell] = root = new GameObject("PUP_Cluster_" + cell.x + "_" + cell.y);
            foreach (WearNTear piece in pieces) piece.transform.SetParent(root.transform, true);
            root.SetActive(false);
            validatedReplacementCacheIds.Remove(root);
            cacheIds[cell] = "cell" + cell.x + "_" + cell.y + "#" + (++cacheRevision);
            colliderCellActive[cell] = false;
            loadingCells.Add(cell);
            dedicatedCollision.Remove(cell);
            zoneGuardRevision++;
            int colliders = 0;
            foreach (WearNTear piece in pieces) colliders += Mathf.Max(1, piece.GetComponentsInChildren<Collider>(true).Length);
            if (pendingColliders.TryGetValue(cell, out int before)) queuedColliderCount -= before;
            pendingColliders[cell] = colliders;
            queuedColliderCount += colliders;
            colliderQueue.Remove(cell);
            if (!Dedicated) colliderQueue.Add(cell);
            if (dependents.Count == 0) return;
            // Pieces resting on the cluster keep their support until it is ready; on a server they ask for its collision.
            if (!restoreSupportCells.ContainsKey(cell)) restoreSupportCells[cell] = new List<WearNTear>();
            foreach (WearNTear piece in dependents) PreserveDependentSupport(piece);
            if (Dedicated) colliderQueue.Add(cell);
        }

        private void Dissolve(Vector2Int cell)
        {
            records.Remove(cell);
            cacheIds.Remove(cell);
            colliderCellActive.Remove(cell);
            loadingCells.Remove(cell);
            dedicatedCollision.Remove(cell);
            colliderQueue.Remove(cell);
            if (pendingColliders.TryGetValue(cell, out int left)) queuedColliderCount -= left;
            pendingColliders.Remove(cell);
            RepairCell(cell);
            if (!zoneTransitions.Contains(cell)) zoneTransitions.Add(cell);
            zoneGuardRevision++;
        }

        // A dissolved cell's cluster goes once no guarded body stands in it.
        private void FinishTransitions()
        {
            foreach (Vector2Int cell in zoneTransitions.ToArray())
            {
                if (records.ContainsKey(cell)) { zoneTransitions.Remove(cell); continue; }
                if (ShouldRetainActorCollisionCell(cell)) continue;
                if (clusters.TryGetValue(cell, out GameObject root) && root)
                {
                    validatedReplacementCacheIds.Remove(root);
                    Object.Destroy(root);
                }
                clusters.Remove(cell);
                zoneTransitions.Remove(cell);
            }
        }

        // Builds queued colliders at CollidersPerSecond, cell by cell in queue order.
        private void BuildColliders()
        {
            if (colliderQueue.Count == 0) { budget = 0f; return; }
            budget += Time.deltaTime * Mathf.Max(0.01f, collidersPerSecond.Value);
            while (budget >= 1f && colliderQueue.Count != 0)
            {
                Vector2Int cell = colliderQueue[0];
                budget -= 1f;
                queuedColliderCount--;
                if (--pendingColliders[cell] > 0) continue;
                colliderQueue.RemoveAt(0);
                CellReady(cell);
            }
        }

        private void CellReady(Vector2Int cell)
        {
            pendingColliders.Remove(cell);
            loadingCells.Remove(cell);
            colliderCellActive[cell] = true;
            if (Dedicated) dedicatedCollision.Add(cell);
            GameObject root = clusters[cell];
            root.SetActive(true);
            validatedReplacementCacheIds[root] = cacheIds[cell];
            collisionCoverageRevision++;
            RepairCell(cell);
            Logger.LogInfo("Cell (" + cell.x + ", " + cell.y + ") collision ready: " + records[cell].Count + " combined pieces.");
        }

        private void RepairCell(Vector2Int cell)
        {
            if (!restoreSupportCells.TryGetValue(cell, out List<WearNTear> pieces)) return;
            restoreSupportCells.Remove(cell);
            foreach (WearNTear piece in pieces) if (piece) RepairDependentSupport(piece);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void PreserveDependentSupport(WearNTear piece)
        {
            Vector2Int cell = CellOf(piece.transform.position);
            if (!restoreSupportCells.TryGetValue(cell, out List<WearNTear> pieces)) return;
            if (!pieces.Contains(piece)) pieces.Add(piece);
            if (!preserved.Contains(piece)) preserved.Add(piece);
        }

        // The piece checks its support again, now against the ready cluster.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RepairDependentSupport(WearNTear piece)
        {
            preserved.Remove(piece);
            piece.ClearCachedSupport();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasPendingCollidersForCell(Vector2Int cell)
        {
            return pendingColliders.TryGetValue(cell, out int count) && count > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasPreparedDedicatedCollision(Vector2Int cell, Vector3 point, float radius)
        {
            return dedicatedCollision.Contains(cell);
        }

        // Every combined cell within radius of the point has its collision (a dedicated server: its prepared collision).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsZoneReplacementReady(Vector3 point, float radius)
        {
            bool dedicated = Dedicated;
            foreach (Vector2Int cell in CellsNear(point, radius))
            {
                if (!records.ContainsKey(cell)) continue;
                if (dedicated ? !HasPreparedDedicatedCollision(cell, point, radius) : loadingCells.Contains(cell)) return false;
            }
            return true;
        }

        // Queues the collision of the combined cells around the point (a server prepares nothing before); true when it is ready.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool PrepareExactCollision(Vector3 point, float radius)
        {
            foreach (Vector2Int cell in CellsNear(point, radius))
                if (loadingCells.Contains(cell) && !colliderQueue.Contains(cell)) colliderQueue.Add(cell);
            return IsZoneReplacementReady(point, radius);
        }

        internal void PrioritizeCollision(Vector3 point, float radius)
        {
            foreach (Vector2Int cell in CellsNear(point, radius))
            {
                if (!loadingCells.Contains(cell)) continue;
                colliderQueue.Remove(cell);
                colliderQueue.Insert(0, cell);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsZoneTransitionNear(Vector3 point, float radius)
        {
            foreach (Vector2Int cell in CellsNear(point, radius))
                if (zoneTransitions.Contains(cell) || restoreSupportCells.ContainsKey(cell)) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool ShouldRetainActorCollisionCell(Vector2Int cell)
        {
            return activeBodyCollisionCells.Contains(cell);
        }
    }
}
