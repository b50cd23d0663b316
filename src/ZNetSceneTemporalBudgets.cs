/*
 * Gates scene work on whether nearby collision cells are ready, and hands scene scheduling over
 * from a community plugin to a backend assembly on dedicated servers. TypedCellReadiness binds
 * reflected readers for a MonoBehaviour's private collections once, at construction. Ready then
 * reads those collections on each call and answers whether every 64-unit grid cell touched by a
 * circle has its cached geometry and colliders in place. CommunityPatchSceneCompatibility.Start
 * must run before a world loads. It checks that only known plugin prefixes sit on three ZNetScene
 * methods, has the plugin disable four scheduling fixes, and then rewrites the backend's Detect
 * method so its prefix check goes through HasActivePrefix. The static current instance is shared
 * by that rewrite and by HasActivePrefix, and Dispose clears it after removing the rewrite.
 */
namespace TooManyLags {
    /// <summary>
    /// The host's collections are reached only through reflected readers, so no host type is named
    /// here; R and F must be reference types.
    /// </summary>
    internal sealed class TypedCellReadiness<R, F, B> : CellReadiness
        where R : class where F : class {
        /// <summary>
        /// Host MonoBehaviour that every reader below is invoked on; the readers take it as object.
        /// </summary>
        private readonly UnityEngine.MonoBehaviour pup;
        /// <summary>
        /// Ready calls each of these with pup whenever it needs that collection, rather than
        /// holding a collection reference itself.
        /// </summary>
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.List<B>>> records;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, R>> remotes;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, F>> fasts;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, UnityEngine.GameObject>> roots;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, string>> ids;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.GameObject, string>> validated;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, bool>> active;
        private readonly System.Func<object, System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.HashSet<string>>> loaded;
        private readonly System.Func<object, System.Collections.Generic.HashSet<UnityEngine.Vector2Int>> physics;
        private readonly System.Func<object, System.Collections.Generic.HashSet<UnityEngine.Vector2Int>> verified;
        private readonly System.Func<object, System.Collections.Generic.HashSet<UnityEngine.Vector2Int>> worldRestores;
        private readonly System.Func<object, System.Collections.Generic.HashSet<UnityEngine.Vector2Int>> vanillaRestores;
        private readonly System.Func<object, System.Collections.Generic.HashSet<UnityEngine.Vector2Int>> loading;
        private readonly System.Func<object, int> queued;
        /// <summary>
        /// Readers on single R and F entries, bound to their cacheId, root and required fields.
        /// </summary>
        private readonly System.Func<R, string> remoteId;
        private readonly System.Func<F, string> fastId;
        private readonly System.Func<F, UnityEngine.GameObject> fastRoot;
        private readonly System.Func<F, System.Collections.Generic.HashSet<string>> required;
        /// <summary>
        /// Bound to the host's private HasPendingCollidersForCell; Ready consults it only while
        /// queued is above zero.
        /// </summary>
        private readonly System.Func<UnityEngine.Vector2Int, bool> pending;
        /// <summary>
        /// Null when the host has no HasPreparedDedicatedCollision(Vector2Int, Vector3, float);
        /// Ready then treats dedicated cells as prepared.
        /// </summary>
        private readonly System.Func<UnityEngine.Vector2Int, UnityEngine.Vector3, float, bool> dedicatedPrepared;

        /// <summary>
        /// All field and method lookups happen here, once, against the host's runtime type rather
        /// than a compile-time type.
        /// </summary>
        public TypedCellReadiness(UnityEngine.MonoBehaviour value) {
            this.pup = value;
            System.Type type = this.pup.GetType();
            this.records = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.List<B>>>(type, "records");
            this.remotes = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, R>>(type, "multiplayerRemoteCells");
            this.fasts = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, F>>(type, "fastColliderCells");
            this.roots = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, UnityEngine.GameObject>>(type, "clusters");
            this.ids = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, string>>(type, "cacheIds");
            this.validated = Read<System.Collections.Generic.Dictionary<UnityEngine.GameObject, string>>(type, "validatedReplacementCacheIds");
            this.active = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, bool>>(type, "colliderCellActive");
            this.loaded = Read<System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.HashSet<string>>>(type, "fastLoadedSubclusters");
            this.physics = Read<System.Collections.Generic.HashSet<UnityEngine.Vector2Int>>(type, "multiplayerRemotePhysicsReady");
            this.verified = Read<System.Collections.Generic.HashSet<UnityEngine.Vector2Int>>(type, "verifiedRemoteReplacements");
            this.worldRestores = Read<System.Collections.Generic.HashSet<UnityEngine.Vector2Int>>(type, "pendingWorldSaveRestores");
            this.vanillaRestores = Read<System.Collections.Generic.HashSet<UnityEngine.Vector2Int>>(type, "multiplayerPendingVanillaRestore");
            this.loading = Read<System.Collections.Generic.HashSet<UnityEngine.Vector2Int>>(type, "loadingCells");
            this.queued = Read<int>(type, "queuedColliderCount");
            this.remoteId = FieldReader.Create<R, string>(Field(typeof(R), "cacheId"));
            this.fastId = FieldReader.Create<F, string>(Field(typeof(F), "cacheId"));
            this.fastRoot = FieldReader.Create<F, UnityEngine.GameObject>(Field(typeof(F), "root"));
            this.required = FieldReader.Create<F, System.Collections.Generic.HashSet<string>>(Field(typeof(F), "required"));
            // No argument types are given, so an ambiguous overload set makes GetMethod throw. A
            // missing method yields null, and CreateDelegate then throws ArgumentNullException, so
            // this method is required while the dedicated check below is optional.
            this.pending = (System.Func<UnityEngine.Vector2Int, bool>)System.Delegate.CreateDelegate(typeof(System.Func<UnityEngine.Vector2Int, bool>), this.pup, type.GetMethod("HasPendingCollidersForCell", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
            System.Reflection.MethodInfo method = type.GetMethod("HasPreparedDedicatedCollision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new System.Type[] { typeof(UnityEngine.Vector2Int), typeof(UnityEngine.Vector3), typeof(float) }, null);
            if (method != null) this.dedicatedPrepared = (System.Func<UnityEngine.Vector2Int, UnityEngine.Vector3, float, bool>)System.Delegate.CreateDelegate(typeof(System.Func<UnityEngine.Vector2Int, UnityEngine.Vector3, float, bool>), this.pup, method);
        }

        /// <summary>
        /// Finds instance fields whether public or not; Type.GetField does not return private
        /// fields declared on a base class.
        /// </summary>
        private static System.Reflection.FieldInfo Field(System.Type type, string name) {
            return type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        }

        /// <summary>
        /// Binds a reader typed as taking object, so it can be invoked on pup without knowing the
        /// host type at compile time.
        /// </summary>
        private static System.Func<object, T> Read<T>(System.Type type, string name) {
            return FieldReader.Create<object, T>(Field(type, name));
        }

        /// <summary>
        /// Returns false as soon as any overlapped cell that has cached or remote content is not
        /// fully ready. Returns true when every such cell passes or none exists. Cells are 64 units
        /// wide: for point.x=100 and radius=30, the x range runs from FloorToInt(70/64)=1 to
        /// FloorToInt(130/64)=2.
        /// </summary>
        internal override bool Ready(UnityEngine.Vector3 point, float radius) {
            int minx = UnityEngine.Mathf.FloorToInt((point.x - radius) / 64f);
            int maxx = UnityEngine.Mathf.FloorToInt((point.x + radius) / 64f);
            int minz = UnityEngine.Mathf.FloorToInt((point.z - radius) / 64f);
            int maxz = UnityEngine.Mathf.FloorToInt((point.z + radius) / 64f);
            var remote = this.remotes(this.pup);
            var root = this.roots(this.pup);
            var collider = this.active(this.pup);
            for (int gx = minx; gx <= maxx; gx++) for (int gz = minz; gz <= maxz; gz++) {
                // Distance from the point to the cell's nearest edge on each axis, zero when the
                // point is inside. For gx=2 (128..192) and x=100, dx=max(0,max(28,-92))=28. Cells
                // whose nearest point lies beyond radius are skipped, so the test is against the
                // circle, not its bounding square.
                float dx = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Max(gx * 64f - point.x, point.x - (gx + 1) * 64f));
                float dz = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Max(gz * 64f - point.z, point.z - (gz + 1) * 64f));
                if (dx * dx + dz * dz > radius * radius) continue;
                var cell = new UnityEngine.Vector2Int(gx, gz);
                R remoteCell; bool hasRemote = remote.TryGetValue(cell, out remoteCell);
                System.Collections.Generic.List<B> memory; bool hasMemory = this.records(this.pup).TryGetValue(cell, out memory);
                // Cells known to neither the remote map nor records hold nothing to wait for.
                if (!hasRemote && !hasMemory) continue;
                // A pending world-save or vanilla restore blocks readiness, whatever the other
                // state of the cell.
                if (this.worldRestores(this.pup).Contains(cell) || this.vanillaRestores(this.pup).Contains(cell))
                    return false;
                // The cached id must exist, be nonempty, not be the RESTORE_PENDING marker, and,
                // for a remote cell, equal that remote entry's cacheId. A remote cell without
                // records therefore always fails.
                if (!hasMemory || memory == null || memory.Count == 0 || !this.ids(this.pup).TryGetValue(cell, out string memoryId)
                    || string.IsNullOrEmpty(memoryId) || memoryId=="RESTORE_PENDING" || (hasRemote && memoryId != this.remoteId(remoteCell))) return false;
                // Remote cells also need physics readiness, verification, a live and active root,
                // and a validated replacement id on that root equal to the remote id. The
                // !remoteRoot test uses Unity's overloaded bool, so a destroyed GameObject counts
                // as missing.
                if (hasRemote) {
                    UnityEngine.GameObject remoteRoot;
                    if (!this.physics(this.pup).Contains(cell) || !this.verified(this.pup).Contains(cell)
                        || !root.TryGetValue(cell, out remoteRoot) || !remoteRoot || !remoteRoot.activeInHierarchy
                        || !this.validated(this.pup).TryGetValue(remoteRoot, out string validated) || validated != this.remoteId(remoteCell))
                        return false;
                } else {
                    // On a dedicated server, local cells are judged only by the optional host
                    // check; continue here also skips the collider-active test at the end of the
                    // loop.
                    if (ZNet.instance.IsDedicated()) {
                        if (this.dedicatedPrepared == null || this.dedicatedPrepared(cell, point, radius))
                            continue;
                        return false;
                    }
                    if (!this.ids(this.pup).ContainsKey(cell)
                        && !root.ContainsKey(cell)) continue;
                    // A cell without a fast entry must have an alive and active root and must not
                    // be loading. Only when the host has queued colliders must it also have none
                    // pending for this cell.
                    F fast; UnityEngine.GameObject localRoot;
                    // A fast collider cell needs its own root alive and active, the cell's cached
                    // id equal to the entry's cacheId, and every required subcluster key present
                    // in the cell's loaded set; an empty required set passes.
                    if (this.fasts(this.pup).TryGetValue(cell, out fast)) {
                        localRoot=this.fastRoot(fast);
                        if (!localRoot || !localRoot.activeInHierarchy || !this.ids(this.pup).TryGetValue(cell, out string active) || active != this.fastId(fast)
                            || !this.loaded(this.pup).TryGetValue(cell, out var loaded)) return false;
                        foreach (string key in this.required(fast)) if (!loaded.Contains(key)) return false;
                    } else if (!root.TryGetValue(cell, out localRoot) || !localRoot || !localRoot.activeInHierarchy
                        || this.loading(this.pup).Contains(cell) || (this.queued(this.pup)>0 && this.pending(cell))) return false;
                }
                // An explicit false in colliderCellActive fails the cell; a missing entry does
                // not.
                if (collider.TryGetValue(cell, out bool hasCollider) && !hasCollider) return false;
            }
            // Reached when no overlapped cell failed, including when none had remote or cached
            // content.
            return true;
        }
    }

    /// <summary>
    /// Holds the handover state for one pair of backend and community assemblies; Start returns the
    /// same instance for a repeat call with that pair.
    /// </summary>
    internal sealed class CommunityPatchSceneCompatibility : System.IDisposable {
        /// <summary>
        /// Harmony owner id that prefixes are matched against to attribute them to the community
        /// plugin.
        /// </summary>
        internal const string Id = "MidnightsFX.ValheimCommunityPatch";
        /// <summary>
        /// DeclaredOnly excludes inherited statics, so Method finds members only on the exact type
        /// given.
        /// </summary>
        private const System.Reflection.BindingFlags Static = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        private const string Performance = "ValheimCommunityPatch.Patches.Performance.";
        /// <summary>
        /// Set by Start after the plugin accepted every disable, read by RewriteDetection and
        /// HasActivePrefix, and cleared by Dispose.
        /// </summary>
        private static CommunityPatchSceneCompatibility current;
        private readonly System.Reflection.Assembly community, backend;
        /// <summary>
        /// The backend's HasPrefixFrom method; RewriteDetection replaces calls to it.
        /// </summary>
        private System.Reflection.MethodInfo predicate;
        private System.Func<System.Reflection.MethodBase, string, bool> nativePresence;
        /// <summary>
        /// Maps each of the three ZNetScene methods to the community prefixes known on it;
        /// HasActivePrefix disregards exactly these.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Reflection.MethodBase, System.Collections.Generic.HashSet<System.Reflection.MethodInfo>> targets
            = new System.Collections.Generic.Dictionary<System.Reflection.MethodBase, System.Collections.Generic.HashSet<System.Reflection.MethodInfo>>();
        /// <summary>
        /// A separate Harmony id, so UnpatchSelf in Dispose removes only the Detect rewrite made
        /// here.
        /// </summary>
        private readonly HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("botanic.toomanylags.fgnaddon.communitypatch");

        private CommunityPatchSceneCompatibility(System.Reflection.Assembly backend, System.Reflection.Assembly community) {
            this.backend=backend;
            this.community=community;
        }

        /// <summary>
        /// Returns null when there is no community assembly, or when it has no prefixes on the
        /// scene methods, and throws NotSupportedException on any contract mismatch. Every check
        /// runs before any fix is disabled. current is published before the Detect rewrite because
        /// the transpiler reads it.
        /// </summary>
        internal static CommunityPatchSceneCompatibility Start(System.Reflection.Assembly backend, System.Reflection.Assembly community) {
            if (community == null) return null;
            // ReferenceEquals bypasses Unity's overloaded null check, so an instance that exists
            // but was destroyed still blocks the handover.
            if (!ReferenceEquals(ZNet.instance, null) || !ReferenceEquals(ZNetScene.instance, null))
                throw new System.NotSupportedException("CommunityPatch simulation compatibility must be selected before loading a world; restart the server.");
            System.Type serverUtils = backend.GetType("FiresGhettoNetworkMod.ServerClientUtils", true);
            System.Reflection.PropertyInfo dedicated = serverUtils.GetProperty("IsDedicatedServerDetected", Static);
            // The property must exist, be bool and read true; GetValue(null) reads it as a static
            // property.
            if (dedicated == null || dedicated.PropertyType != typeof(bool) || !(bool)dedicated.GetValue(null, null))
                throw new System.NotSupportedException("CommunityPatch simulation compatibility is dedicated-server only.");
            // A repeat call with the same assemblies returns the existing instance; a different
            // pair is refused.
            if (current != null) {
                if (!ReferenceEquals(current.backend, backend) || !ReferenceEquals(current.community, community))
                    throw new System.NotSupportedException("CommunityPatch simulation compatibility is already bound to another plugin.");
                return current;
            }
            var compatibility=new CommunityPatchSceneCompatibility(backend, community);
            System.Type nativeContract = backend.GetType("FiresGhettoNetworkMod.ValheimCommunityPatchCompat", true);
            System.Reflection.MethodInfo nativePredicate = Method(nativeContract, "HasPrefixFrom", typeof(bool), typeof(System.Reflection.MethodBase), typeof(string));
            System.Reflection.MethodInfo detect = Method(nativeContract, "Detect", typeof(void));
            compatibility.predicate = nativePredicate;
            compatibility.nativePresence = (System.Func<System.Reflection.MethodBase, string, bool>)System.Delegate.CreateDelegate(typeof(System.Func<System.Reflection.MethodBase, string, bool>), nativePredicate);
            // The three scene methods whose prefixes are inspected; CreateObjectsSorted is looked
            // up by name alone, with null for its parameters.
            System.Reflection.MethodInfo destroy = HarmonyLib.AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects", System.Type.EmptyTypes, null);
            System.Reflection.MethodInfo sorted = HarmonyLib.AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjectsSorted", null, null);
            System.Reflection.MethodInfo remove = HarmonyLib.AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects", new System.Type[] { typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.List<ZDO>) }, null);
            if (destroy == null || sorted == null || remove == null) throw new System.NotSupportedException("Native scene scheduling contract changed.");
            var expected = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.Reflection.MethodBase, System.Reflection.MethodInfo>>();
            // Collects every prefix owned by Id on the three targets; targets with no patch info
            // are skipped.
            foreach (System.Reflection.MethodBase target in new System.Reflection.MethodBase[] { destroy, sorted, remove }) {
                HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(target);
                if (info == null) continue;
                foreach (HarmonyLib.Patch patch in info.Prefixes) if (patch.owner == Id)
                    expected.Add(new System.Collections.Generic.KeyValuePair<System.Reflection.MethodBase, System.Reflection.MethodInfo>(target, patch.PatchMethod));
            }
            if (expected.Count == 0) return null; // Not CommunityPatch's scene set.
            bool detects = false;
            // Scans the unpatched IL of Detect for a direct call to HasPrefixFrom; without one,
            // the later rewrite would have nothing to replace.
            foreach (HarmonyLib.CodeInstruction instruction in HarmonyLib.PatchProcessor.GetOriginalInstructions(detect)) {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call && Equals(instruction.operand, nativePredicate)) detects = true;
            }
            if (!detects) throw new System.NotSupportedException("FiresGhettoNetworking's scene detection contract changed.");
            // The four scheduling fixes to be disabled; the unload-recovery fix is checked but
            // left as it is.
            string[] names = { "SceneIdleSkipPatch","SpawnQueueCachePatch","ZoneDiffRemovalPatch","RemoveSweepPacingPatch" };
            // Each expected prefix is resolved by exact parameter list and return type, so a
            // changed signature throws instead of matching loosely.
            System.Reflection.MethodInfo[] expectedSceneGates = {
                Method(community.GetType(Performance+names[0],true), "CreateDestroyObjectsPrefix", typeof(bool), typeof(ZNetScene)),
                Method(community.GetType(Performance+names[1],true), "CreateObjectsSortedPrefix", typeof(bool), typeof(ZNetScene), typeof(System.Collections.Generic.List<ZDO>), typeof(int), typeof(int).MakeByRefType(), typeof(bool)),
                Method(community.GetType(Performance+names[2],true), "RemoveObjectsPrefix", typeof(bool), typeof(ZNetScene), typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.List<ZDO>), typeof(bool)),
                Method(community.GetType(Performance+names[3],true), "RemoveObjectsPrefix", typeof(bool))
            };
            System.Reflection.MethodInfo correctness = Method(community.GetType("ValheimCommunityPatch.Patches.Correctness.RemoveObjectsNrePatch",true), "RemoveObjectsPrefix", typeof(bool), typeof(ZNetScene), typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.List<ZDO>), typeof(bool));
            compatibility.targets.Add(destroy, new System.Collections.Generic.HashSet<System.Reflection.MethodInfo> { expectedSceneGates[0] });
            compatibility.targets.Add(sorted, new System.Collections.Generic.HashSet<System.Reflection.MethodInfo> { expectedSceneGates[1] });
            // RemoveObjects accepts two scheduling prefixes plus the recovery prefix.
            compatibility.targets.Add(remove, new System.Collections.Generic.HashSet<System.Reflection.MethodInfo> { expectedSceneGates[2], expectedSceneGates[3], correctness });
            // Every observed prefix must come from the community assembly and be one of the
            // expected methods for its target. Any other prefix aborts the handover before
            // anything is disabled.
            foreach (System.Collections.Generic.KeyValuePair<System.Reflection.MethodBase, System.Reflection.MethodInfo> patch in expected)
                if (!patch.Value.Module.Assembly.Equals(community) || !compatibility.targets[patch.Key].Contains(patch.Value))
                    throw new System.NotSupportedException("Unknown CommunityPatch scene prefix; FiresGhettoNetworking's safety block remains active.");
            System.Type api = community.GetType("ValheimCommunityPatch.APIReceiver", true);
            var apiVersion = (System.Func<int>)System.Delegate.CreateDelegate(typeof(System.Func<int>), Method(api, "GetApiVersion", typeof(int)));
            var fixState = (System.Func<string,int>)System.Delegate.CreateDelegate(typeof(System.Func<string,int>), Method(api, "GetFixState", typeof(int), typeof(string)));
            var disableable = (System.Func<string,bool>)System.Delegate.CreateDelegate(typeof(System.Func<string,bool>), Method(api, "CanDisableFix", typeof(bool), typeof(string)));
            var disable = (System.Func<string,string,bool>)System.Delegate.CreateDelegate(typeof(System.Func<string,string,bool>), Method(api, "DisableFix", typeof(bool), typeof(string), typeof(string)));
            // API version 1 or higher is required, and each fix must be disableable and report a
            // state from 1 to 4 before any disable call.
            if (apiVersion()<1) throw new System.NotSupportedException("CommunityPatch's fix-control API is unavailable.");
            foreach (string name in names) if (!disableable(name) || !KnownState(fixState(name)))
                throw new System.NotSupportedException("CommunityPatch cannot hand over scene scheduling: "+name);
            if (!KnownState(fixState("RemoveObjectsNrePatch"))) throw new System.NotSupportedException("CommunityPatch's object-unload recovery contract is unavailable.");
            // After each disable, the reported state must be 2, 3 or 4; a state of 1 counts as
            // still active.
            foreach (string name in names) {
                if (!disable(name, "TooManyLags uses FiresGhettoNetworking's dedicated-server scene scheduling; the object-unload crash-recovery setting is preserved."))
                    throw new System.NotSupportedException("CommunityPatch refused the scheduling handover: "+name);
                int state=fixState(name); if (state!=2 && state!=3 && state!=4) throw new System.NotSupportedException("CommunityPatch scene scheduler is not inactive: "+name);
            }
            // Published before patching because RewriteDetection dereferences current while
            // Harmony runs the transpiler. On failure, Dispose clears it again and the exception
            // propagates.
            current=compatibility;
            try {
                // This second native patch touches callback scheduling only after the
                // separately installed CommunityPatch predicate has been observed on
                // exactly its known unloader.
                compatibility.harmony.Patch(detect, transpiler: new HarmonyLib.HarmonyMethod(typeof(CommunityPatchSceneCompatibility), nameof(RewriteDetection)));
                return compatibility;
            } catch { compatibility.Dispose(); throw; }
        }

        /// <summary>
        /// Accepts only states 1 through 4; any other value is an unknown fix state.
        /// </summary>
        private static bool KnownState(int value) { return value>=1 && value<=4; }
        /// <summary>
        /// Resolves a static method declared on type with exactly these parameter types, and throws
        /// unless the return type matches exactly.
        /// </summary>
        private static System.Reflection.MethodInfo Method(System.Type type,string name,System.Type result,params System.Type[] args) {
            var method=type.GetMethod(name,Static,null,args,null);
            if (method==null || method.ReturnType!=result) throw new System.NotSupportedException("CommunityPatch scene compatibility contract changed: "+type.FullName+"."+name);
            return method;
        }

        /// <summary>
        /// Copies each instruction and points every direct call to the stored predicate at
        /// HasActivePrefix, which has the same parameters and return type. Because this is an
        /// iterator, the zero-change check throws only after the whole body has been enumerated,
        /// which makes the Harmony Patch call in Start fail.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> RewriteDetection(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source) {
            int changed=0;
            foreach (HarmonyLib.CodeInstruction original in source) {
                var instruction=new HarmonyLib.CodeInstruction(original);
                if (instruction.opcode==System.Reflection.Emit.OpCodes.Call && Equals(instruction.operand, current.predicate)) {
                    instruction.operand=HarmonyLib.AccessTools.Method(typeof(CommunityPatchSceneCompatibility), nameof(HasActivePrefix));
                    changed++;
                }
                yield return instruction;
            }
            if (changed==0) throw new System.NotSupportedException("FiresGhettoNetworking's scene detection no longer uses the expected predicate.");
        }

        /// <summary>
        /// Starts from the backend's own answer and can only turn a true into false. It keeps the
        /// native result when that result is false, when patchTypeName is not null, and for methods
        /// outside targets. Otherwise it reports true only if some prefix owned by Id comes from
        /// another assembly or is not an expected method. Example: on RemoveObjects with only the
        /// recovery prefix present, native is true but the result is false.
        /// </summary>
        private static bool HasActivePrefix(System.Reflection.MethodBase target,string patchTypeName) {
            var compatibility=current;
            bool native = compatibility.nativePresence(target, patchTypeName);
            System.Collections.Generic.HashSet<System.Reflection.MethodInfo> expected;
            if (!native || patchTypeName!=null || !compatibility.targets.TryGetValue(target, out expected)) return native;
            HarmonyLib.Patches info=HarmonyLib.Harmony.GetPatchInfo(target);
            // Missing patch info keeps the native answer.
            if (info==null) return native;
            foreach (HarmonyLib.Patch patch in info.Prefixes) {
                if (patch.owner==Id && (!patch.PatchMethod.Module.Assembly.Equals(compatibility.community) || !expected.Contains(patch.PatchMethod)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless this is the current instance, so a stale instance cannot remove the
        /// active rewrite.
        /// </summary>
        public void Dispose() {
            if (!ReferenceEquals(current,this)) return;
            harmony.UnpatchSelf();
            current=null;
        }
    }
}
