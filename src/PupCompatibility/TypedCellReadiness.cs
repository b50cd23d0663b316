/*
 * Reads a component's private per-cell collider bookkeeping through compiled field getters and
 * reports whether every 64-unit grid cell touched by a circle is settled. The constructor binds
 * each named field on pup, the cacheId, root and required fields of the R and F record types, and
 * two private methods, all once. Ready then reads the live collections from pup on every call. A
 * cell with neither a remote entry nor a records entry is skipped. Remote cells must match a
 * verified, active replacement root, while local cells are checked through fast shells, cluster
 * roots and loading state, or a dedicated-server probe; any failing cell makes the result false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TooManyLags.PupCompatibility
{
    // Exact, read-only view of Pup's per-cell collider state.
    internal sealed class TypedCellReadiness<R, F, B> : CellReadiness
        where R : class where F : class
    {
        private readonly MonoBehaviour pup;
        /// <summary>
        /// Each getter takes pup as object and casts it to its declaring type inside the emitted
        /// IL.
        /// </summary>
        private readonly Func<object, Dictionary<Vector2Int, List<B>>> records;
        private readonly Func<object, Dictionary<Vector2Int, R>> remotes;
        private readonly Func<object, Dictionary<Vector2Int, F>> fasts;
        private readonly Func<object, Dictionary<Vector2Int, GameObject>> roots;
        private readonly Func<object, Dictionary<Vector2Int, string>> ids;
        private readonly Func<object, Dictionary<GameObject, string>> validated;
        private readonly Func<object, Dictionary<Vector2Int, bool>> active;
        private readonly Func<object, Dictionary<Vector2Int, HashSet<string>>> loaded;
        private readonly Func<object, HashSet<Vector2Int>> physics;
        private readonly Func<object, HashSet<Vector2Int>> verified;
        private readonly Func<object, HashSet<Vector2Int>> worldRestores;
        private readonly Func<object, HashSet<Vector2Int>> vanillaRestores;
        private readonly Func<object, HashSet<Vector2Int>> loading;
        private readonly Func<object, int> queued;
        private readonly Func<R, string> remoteId;
        private readonly Func<F, string> fastId;
        private readonly Func<F, GameObject> fastRoot;
        private readonly Func<F, HashSet<string>> required;
        /// <summary>
        /// Bound to pup in the constructor; if the method is missing, CreateDelegate throws and
        /// construction fails.
        /// </summary>
        private readonly Func<Vector2Int, bool> pending;
        /// <summary>
        /// Null when the method is absent, in which case Ready treats local cells on a dedicated
        /// server as prepared.
        /// </summary>
        private readonly Func<Vector2Int, Vector3, float, bool> dedicatedPrepared;

        public TypedCellReadiness(MonoBehaviour value)
        {
            pup = value;
            // Fields and methods are looked up on pup's runtime type.
            Type owner = pup.GetType();
            records = Read<Dictionary<Vector2Int, List<B>>>(owner, "records");
            remotes = Read<Dictionary<Vector2Int, R>>(owner, "multiplayerRemoteCells");
            fasts = Read<Dictionary<Vector2Int, F>>(owner, "fastColliderCells");
            roots = Read<Dictionary<Vector2Int, GameObject>>(owner, "clusters");
            ids = Read<Dictionary<Vector2Int, string>>(owner, "cacheIds");
            validated = Read<Dictionary<GameObject, string>>(owner, "validatedReplacementCacheIds");
            active = Read<Dictionary<Vector2Int, bool>>(owner, "colliderCellActive");
            loaded = Read<Dictionary<Vector2Int, HashSet<string>>>(owner, "fastLoadedSubclusters");
            physics = Read<HashSet<Vector2Int>>(owner, "multiplayerRemotePhysicsReady");
            verified = Read<HashSet<Vector2Int>>(owner, "verifiedRemoteReplacements");
            worldRestores = Read<HashSet<Vector2Int>>(owner, "pendingWorldSaveRestores");
            vanillaRestores = Read<HashSet<Vector2Int>>(owner, "multiplayerPendingVanillaRestore");
            loading = Read<HashSet<Vector2Int>>(owner, "loadingCells");
            queued = Read<int>(owner, "queuedColliderCount");
            remoteId = FieldReader.Create<R, string>(Field(typeof(R), "cacheId"));
            fastId = FieldReader.Create<F, string>(Field(typeof(F), "cacheId"));
            fastRoot = FieldReader.Create<F, GameObject>(Field(typeof(F), "root"));
            required = FieldReader.Create<F, HashSet<string>>(Field(typeof(F), "required"));
            pending = (Func<Vector2Int, bool>)Delegate.CreateDelegate(typeof(Func<Vector2Int, bool>), pup,
                owner.GetMethod("HasPendingCollidersForCell", BindingFlags.NonPublic | BindingFlags.Instance));
            MethodInfo prepared = owner.GetMethod("HasPreparedDedicatedCollision", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(Vector2Int), typeof(Vector3), typeof(float) }, null);
            if (prepared != null) dedicatedPrepared = (Func<Vector2Int, Vector3, float, bool>)Delegate.CreateDelegate(
                typeof(Func<Vector2Int, Vector3, float, bool>), pup, prepared);
        }

        private static FieldInfo Field(Type type, string name)
        {
            // Returns null when the field is absent, which FieldReader.Create rejects with
            // NotSupportedException.
            return type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        private static Func<object, T> Read<T>(Type type, string name)
        {
            return FieldReader.Create<object, T>(Field(type, name));
        }

        internal override bool Ready(Vector3 point, float radius, bool dedicatedProved = false)
        {
            // Cell ranges come from flooring the circle's bounding box divided by 64. For x = 60
            // and radius 16, 44/64 floors to 0 and 76/64 floors to 1, so columns 0 through 1 are
            // scanned.
            int minimumX = Mathf.FloorToInt((point.x - radius) / 64f);
            int maximumX = Mathf.FloorToInt((point.x + radius) / 64f);
            int minimumZ = Mathf.FloorToInt((point.z - radius) / 64f);
            int maximumZ = Mathf.FloorToInt((point.z + radius) / 64f);
            // These three maps are read once per call; the other collections are re-read through
            // their getters at each use.
            var remoteMap = remotes(pup);
            var rootMap = roots(pup);
            var activeMap = active(pup);
            for (int x = minimumX; x <= maximumX; x++)
            {
                for (int z = minimumZ; z <= maximumZ; z++)
                {
                    // Distance from the point to the nearest edge of this cell's square, which is
                    // zero inside the cell, so corner cells lying beyond the radius are skipped.
                    // For point (60, 60), radius 16 and cell (1, 1): dx = 4, dz = 4, and 32 ≤ 256,
                    // so the cell is checked.
                    float dx = Mathf.Max(0f, Mathf.Max(x * 64f - point.x, point.x - (x + 1) * 64f));
                    float dz = Mathf.Max(0f, Mathf.Max(z * 64f - point.z, point.z - (z + 1) * 64f));
                    if (dx * dx + dz * dz > radius * radius) continue;
                    var key = new Vector2Int(x, z);
                    bool hasRemote = remoteMap.TryGetValue(key, out R remote);
                    bool hasAuthority = records(pup).TryGetValue(key, out var localRecords);
                    if (!hasRemote && !hasAuthority) continue;
                    // A pending restore, missing or empty records, a missing, empty or
                    // "RESTORE_PENDING" identifier, or an identifier that differs from the remote
                    // record's cacheId fails the whole check. A cell with only a remote entry
                    // therefore always fails.
                    if (worldRestores(pup).Contains(key) || vanillaRestores(pup).Contains(key) || !hasAuthority || localRecords == null || localRecords.Count == 0
                        || !ids(pup).TryGetValue(key, out string identifier) || string.IsNullOrEmpty(identifier)
                        || identifier == "RESTORE_PENDING" || (hasRemote && identifier != remoteId(remote))) return false;
                    if (hasRemote)
                    {
                        // A remote cell also needs to be marked physics-ready and verified, and
                        // its cluster root must exist, be active in the hierarchy and carry a
                        // validated id equal to the remote cacheId.
                        if (!physics(pup).Contains(key) || !verified(pup).Contains(key)
                            || !rootMap.TryGetValue(key, out GameObject exactRoot) || !exactRoot || !exactRoot.activeInHierarchy
                            || !validated(pup).TryGetValue(exactRoot, out string verifiedId) || verifiedId != remoteId(remote)) return false;
                    }
                    else
                    {
                        // On a dedicated server, local cells skip the shell and root checks and
                        // pass when the caller proved them, when no probe exists or when the probe
                        // accepts the cell.
                        if (ZNet.instance.IsDedicated())
                        {
                            if (dedicatedProved || dedicatedPrepared == null || dedicatedPrepared(key, point, radius)) continue;
                            return false;
                        }
                        if (!ids(pup).ContainsKey(key) && !rootMap.ContainsKey(key)) continue;
                        // A fast shell needs an active root, an identifier equal to its cacheId
                        // and a loaded set containing every required name. Without a shell, the
                        // cluster root must be live and active, the cell must not be loading, and
                        // pending colliders are consulted only while the queued count is positive.
                        if (fasts(pup).TryGetValue(key, out F shell))
                        {
                            var shellRoot = fastRoot(shell);
                            if (!shellRoot || !shellRoot.activeInHierarchy || !ids(pup).TryGetValue(key, out string shellId)
                                || shellId != fastId(shell) || !loaded(pup).TryGetValue(key, out var loadedSet))
                                return false;
                            foreach (string member in required(shell)) if (!loadedSet.Contains(member)) return false;
                        }
                        else if (!rootMap.TryGetValue(key, out GameObject localRoot) || !localRoot || !localRoot.activeInHierarchy
                            || loading(pup).Contains(key) || (queued(pup) > 0 && pending(key))) return false;
                    }
                    // A missing active flag passes; only an explicit false fails.
                    if (activeMap.TryGetValue(key, out bool activated) && !activated) return false;
                }
            }
            // Reached when no touched cell failed, including when no touched cell had any entries.
            return true;
        }
    }
}
