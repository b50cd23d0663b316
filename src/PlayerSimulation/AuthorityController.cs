/*
 * Decides which connected peer should own each tracked world object on the server, using a grid of
 * fine cells laid over the zones the players currently share. Poll runs on a cadence. It rebuilds
 * the sorted player list, updates the region gate, builds one grid peer per shared player, then
 * ticks the world index, mob policy, handoffs and request router. The index calls back into
 * SyncInterest, which scans newly interesting zones and drops retired ones. Changed, Destroyed,
 * Wake and Rejected keep the node table, its per-sector buckets and the index in step. Any
 * exception in Poll calls Stop, which clears all state and leaves Active false from then on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PlayerSimulation
{
    internal sealed class AuthorityController
    {
        /// <summary>
        /// Optional hooks set from outside. When they are null, nodes get no text owner, count as
        /// unlocked, and no owner or destroy notice is sent.
        /// </summary>
        internal static Func<ZDO, long> TextEditTarget;
        internal static Func<ZDO, bool> TextEditLocked;
        internal static Action<ZDO> TextEditOwnerObserved;
        internal static Action<ZDOID> TextEditDestroyed;

        private readonly Settings settings;
        private readonly OwnershipCadence cadence;
        private readonly ObjectCatalog catalog;
        private readonly AuthorityWorld index;
        /// <summary>
        /// Open-instance delegate to ZDOMan.FindObjects, resolved once through Harmony's
        /// AccessTools. The first argument is the manager, then the zone, the output list and a
        /// visited-sector set; callers clear both buffers before each call.
        /// </summary>
        private readonly Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> find =
            (Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>)
                AccessTools.Method(typeof(ZDOMan), "FindObjects").CreateDelegate(
                    typeof(Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>));
        internal readonly Handoffs Handoffs;
        internal readonly MobPolicy Mobs;
        /// <summary>
        /// Nodes parked until the grid renews their cell, keyed by the cell stored in Node.TextCell
        /// when they were parked.
        /// </summary>
        private readonly Dictionary<Cell, HashSet<Node>> textWaiting = new Dictionary<Cell, HashSet<Node>>();
        private readonly CameraWake cameras = new CameraWake();
        private readonly RegionContentionGate regions = new RegionContentionGate();
        private readonly List<GridPeer> gridPeers = new List<GridPeer>(12);
        private readonly List<RegionPeer> regionPeers = new List<RegionPeer>(12);
        internal readonly List<PlayerPeer> Players = new List<PlayerPeer>(12);
        /// <summary>
        /// Every tracked node by object id. A node whose stored ZDO instance differs from the one
        /// passed in is treated as stale.
        /// </summary>
        private readonly Dictionary<ZDOID, Node> nodes = new Dictionary<ZDOID, Node>();
        /// <summary>
        /// Reverse index from zone sector to its nodes. SyncInterest uses it to find the nodes to
        /// drop when a zone leaves interest.
        /// </summary>
        private readonly Dictionary<Cell, HashSet<Node>> sectors =
            new Dictionary<Cell, HashSet<Node>>();
        /// <summary>
        /// Zones already scanned into the node table. Changed keeps an object only while its sector
        /// is in this set, unless a text edit holds it.
        /// </summary>
        private readonly HashSet<Cell> interest = new HashSet<Cell>();
        private readonly List<Cell> retiring = new List<Cell>();
        /// <summary>
        /// Reused buffers for FindObjects, cleared before each scan and again afterwards, so they
        /// hold nothing between calls.
        /// </summary>
        private readonly List<ZDO> scan = new List<ZDO>();
        private readonly HashSet<ZoneSystem.SectorIndex> visited =
            new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// Last Network.RankVersion seen by Poll. A difference triggers a rank refresh in both the
        /// grid and the mob policy.
        /// </summary>
        private int ranks;
        /// <summary>
        /// Number of mob-capable peers counted in the latest Poll. WatchMobs needs at least two.
        /// </summary>
        private int mobPeers;
        private bool failed;
        /// <summary>
        /// Set when the region gate reports a change and consumed by SyncInterest, so interest is
        /// rebuilt only after region changes.
        /// </summary>
        private bool interestDirty;

        internal AuthorityController(Settings settings)
        {
            this.settings = settings;
            // Poll runs only when this cadence reports Due. Changed and PrepareTextEdit call
            // Request on it.
            cadence = new OwnershipCadence(settings.Interval, 0.05f);
            catalog = new ObjectCatalog(settings.Categories);
            index = new AuthorityWorld(0,
                settings.Full, settings.Pattern, settings.Keep,
                settings.Directional, settings.Inner, settings.Outer,
                settings.CellSize == 4f,
                settings.Forward,
                Plugin.Network.Latency,
                settings.Margin);
            Handoffs = new Handoffs(this);
            Mobs = new MobPolicy(this);
            // SyncInterest runs whenever the index raises AfterGridUpdate. Poll sets interestDirty
            // before it calls index.Tick.
            index.AfterGridUpdate = SyncInterest;
        }

        /// <summary>
        /// False after Stop, on clients, or before the network and object manager exist. Almost
        /// every entry point checks it first.
        /// </summary>
        internal bool Active
        {
            get
            {
                return !failed && ZNet.instance && ZNet.instance.IsServer() &&
                    ZDOMan.instance != null;
            }
        }

        internal void ConfigureInterval(float interval)
        {
            cadence.Configure(interval, 0.05f);
        }

        internal void ConfigureDelays(float full, float inner, float forward, float outer)
        {
            index.Grid.ConfigureDelays(full, inner, forward, outer);
        }

        internal bool Shared(long uid)
        {
            return Active && regions.Shared(uid);
        }

        /// <summary>
        /// True only when at least two peers are mob-capable and the given peer is in a shared
        /// region.
        /// </summary>
        internal bool WatchMobs(long uid)
        {
            return mobPeers > 1 && Shared(uid);
        }

        internal bool NativeTransferSafe(ZDO data)
        {
            return catalog.NativeTransferSafe(data.GetPrefab());
        }

        /// <summary>
        /// A peer can take an object only if it is present on the network and a player from the
        /// last Poll with that uid has a valid, living character (missing health counts as 1). That
        /// player's finite reference point must also have the point in its active area. Returns
        /// false for uid 0 or a non-finite point.
        /// </summary>
        internal bool Available(long uid, Vector3 point)
        {
            if (!Active || uid == 0 || !Plugin.Network.Present(uid) || !Finite(point))
                return false;
            foreach (PlayerPeer player in Players)
            {
                if (player.Uid == uid && player.Character != null &&
                    player.Character.IsValid() &&
                    player.Character.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                    Finite(player.Reference) &&
                    ZNetScene.InActiveArea(point, player.Reference))
                    return true;
            }
            return false;
        }

        internal void Poll(float now)
        {
            if (!Active || !cadence.Due(now) ||
                !ZoneSystem.instance || !ZNetScene.instance)
                return;
            try
            {
                Plugin.Network.Players(Players);
                // Sorting by uid builds regionPeers and gridPeers in a stable order, whatever
                // order the network returned.
                Players.Sort(delegate(PlayerPeer a, PlayerPeer b) { return a.Uid.CompareTo(b.Uid); });
                regionPeers.Clear();
                gridPeers.Clear();
                cameras.Clear();
                mobPeers = 0;
                foreach (PlayerPeer player in Players)
                {
                    if (settings.Mobs && Plugin.Network.MobCapable(player.Uid))
                        mobPeers++;
                    // Each player contributes two zones, one from its reference point and one from
                    // its character position. Each is flagged by whether its source vector is
                    // finite.
                    Vector3 position = player.Character.GetPosition();
                    Vector2s logical = ZoneSystem.GetZone(player.Reference);
                    Vector2s sector = ZoneSystem.GetZone(position);
                    regionPeers.Add(new RegionPeer(player.Uid,
                        new Cell(logical.x, logical.y),
                        Finite(player.Reference),
                        new Cell(sector.x, sector.y),
                        Finite(position)));
                }
                // A change in the shared regions marks interest for rebuild and resets mob ranks.
                if (regions.Update(regionPeers))
                {
                    interestDirty = true;
                    Mobs.RanksChanged();
                }
                // Only players in a shared region whose position falls in the cell range become
                // grid peers. With Directional off their coverage argument is 0.
                foreach (PlayerPeer player in Players)
                {
                    if (!regions.Shared(player.Uid)) continue;
                    Cell cell;
                    Vector3 position = player.Character.GetPosition();
                    if (Cell.At(position.x, position.z, settings.CellSize, out cell))
                        gridPeers.Add(GridPeer.Covered(
                            player.Uid,
                            cell,
                            settings.Directional ?
                                CameraHeading.Read(player.Character, player.Uid,
                                    Plugin.Network.Capable(player.Uid), cameras) : 0));
                }
                if (ranks != Plugin.Network.RankVersion)
                {
                    ranks = Plugin.Network.RankVersion;
                    index.Grid.RanksChanged();
                    Mobs.RanksChanged();
                }
                // Order matters: the index ticks first and may run SyncInterest, then mobs and
                // handoffs act on the updated state, and network traffic is flushed last.
                index.Tick(gridPeers, now);
                Mobs.Tick(now);
                Handoffs.Tick(now);
                RequestRouter.Flush(now);
                // On a non-dedicated server, the host's own mob watch follows WatchMobs for its
                // session id.
                if (Plugin.Local != null && !ZNet.instance.IsDedicated())
                    Plugin.Local.SetMobWatch(settings.Mobs &&
                        WatchMobs(ZDOMan.GetSessionID()));
                Plugin.Network.FlushAll();
            }
            catch (Exception error)
            {
                // Any failure disables the controller: Stop clears state and sets failed, so
                // Active stays false afterwards.
                Stop();
                Plugin.Fault(error);
            }
        }

        /// <summary>
        /// Brings the interest set in line with the region gate's zone keys. It does nothing unless
        /// interestDirty is set.
        /// </summary>
        private void SyncInterest()
        {
            if (!interestDirty) return;
            interestDirty = false;
            retiring.Clear();
            // Retired cells are collected first because interest cannot be changed while it is
            // enumerated.
            foreach (Cell cell in interest)
                if (!regions.ZoneKeys.Contains(cell))
                    retiring.Add(cell);
            foreach (Cell cell in retiring)
            {
                interest.Remove(cell);
                HashSet<Node> owned;
                if (!sectors.TryGetValue(cell, out owned)) continue;
                // Copied because Remove edits this same set through RemoveSector. Nodes with a
                // text owner or a text lock are kept.
                List<Node> remove = new List<Node>(owned);
                foreach (Node node in remove)
                    if (!node.TextHeld && node.TextOwner == 0) Remove(node);
            }
            foreach (Cell key in regions.ZoneKeys)
            {
                // Adding before scanning matters, because Changed drops objects whose sector is
                // not in interest. Add returns false for zones already present, so a zone is
                // scanned only once each time it enters interest.
                if (!interest.Add(key)) continue;
                scan.Clear();
                visited.Clear();
                // Zone coordinates are narrowed to short for Vector2s.
                find(ZDOMan.instance, new Vector2s((short)key.X, (short)key.Z), scan, visited);
                foreach (ZDO data in scan) Changed(data);
            }
            scan.Clear();
            visited.Clear();
            retiring.Clear();
        }

        /// <summary>
        /// Re-evaluates after a peer's capability changes. Objects it owns in interested zones pass
        /// through Changed again, which may now admit or drop them on native-transfer safety. Then
        /// every node it owns, or whose grid cell it owns, is re-queued in the index.
        /// </summary>
        internal void CapabilityChanged(long uid)
        {
            if (!Active || !ZNetScene.instance || !ZoneSystem.instance)
                return;
            foreach (Cell cell in interest)
            {
                scan.Clear();
                visited.Clear();
                find(ZDOMan.instance, new Vector2s((short)cell.X, (short)cell.Z), scan, visited);
                foreach (ZDO data in scan)
                    if (data.GetOwner() == uid) Changed(data);
            }
            scan.Clear();
            visited.Clear();
            foreach (Node node in nodes.Values)
                if (node.Data.GetOwner() == uid || index.Grid.Owner(node.Cell) == uid)
                    index.Received(node, Time.unscaledTime);
        }

        internal void Changed(ZDO data)
        {
            if (!Active || data == null || !data.IsValid()) return;
            if (cameras.Changed(data)) cadence.Request();
            Handoffs.Observe(data);
            Mobs.Changed(data);
            Node existing;
            Vector2s raw = data.GetSector();
            Cell sector = new Cell(raw.x, raw.y);
            // Outside interest, only a node with a text owner or a text lock stays. Any other node
            // is removed and the event is ignored.
            if (!interest.Contains(sector))
            {
                if (!nodes.TryGetValue(data.m_uid, out existing) ||
                    (existing.TextOwner == 0 && !existing.TextHeld))
                {
                    if (nodes.TryGetValue(data.m_uid, out existing)) Remove(existing);
                    return;
                }
            }
            Kinds kind = catalog.Prefab(data.GetPrefab());
            // Untracked kinds and incinerators are never managed. Tamed-animal prefabs are not
            // managed either when they are untamed or are friendly prefabs.
            if (kind == Kinds.None ||
                kind == Kinds.Incinerators ||
                (kind == Kinds.TamedAnimals && (!data.GetBool(ZDOVars.s_tamed, false) ||
                    MobPolicy.FriendlyPrefab(data.GetPrefab()))))
            {
                if (nodes.TryGetValue(data.m_uid, out existing))
                    Remove(existing);
                return;
            }
            // If the current owner is not capable, only prefabs the catalog marks safe for native
            // transfer stay managed.
            if (!Plugin.Network.Capable(data.GetOwner()) &&
                !catalog.NativeTransferSafe(data.GetPrefab()))
            {
                if (nodes.TryGetValue(data.m_uid, out existing)) Remove(existing);
                return;
            }
            Cell cell;
            Vector3 position = data.GetPosition();
            // A non-finite position, or one outside zones -256 to 255, leaves any existing node
            // unchanged.
            if (!Finite(position) || !Cell.At(position.x, position.z,
                settings.CellSize, out cell)) return;
            if (!nodes.TryGetValue(data.m_uid, out existing))
            {
                existing = new Node(this, data, kind, cell, sector);
                nodes.Add(data.m_uid, existing);
                AddSector(existing);
                index.Add(existing, Time.unscaledTime, true);
                return;
            }
            // A reused id with a different ZDO instance, or a kind change, rebuilds the node. The
            // recursive call finds no node and takes the creation branch.
            if (!ReferenceEquals(existing.Data, data) || existing.Kind != kind)
            {
                Remove(existing);
                Changed(data);
                return;
            }
            if (!existing.Sector.Equals(sector))
            {
                RemoveSector(existing);
                existing.Sector = sector;
                AddSector(existing);
            }
            // A parked node is unparked before a cell move, because its wait bucket is keyed by
            // the old cell.
            if (!existing.Cell.Equals(cell))
            {
                ForgetTextWait(existing);
                index.Move(existing, cell, Time.unscaledTime, true);
            }
            long owner = data.GetOwner();
            ushort revision = data.OwnerRevision;
            // Both owner id and owner revision are compared, so any ownership change re-queues the
            // node, even one back to the same owner.
            if (owner != existing.SeenOwner || revision != existing.SeenRevision)
            {
                if (existing.TextHeld && TextEditOwnerObserved != null)
                    TextEditOwnerObserved(data);
                existing.SeenOwner = owner;
                existing.SeenRevision = revision;
                index.Received(existing, Time.unscaledTime);
            }
            // An object counts as in use when a user id is set, the attach flag is true, or a
            // tamed animal has a non-empty follow target. Apply refuses to move objects in use, so
            // a change re-queues the node.
            bool used = data.GetLong(ZDOVars.s_user, 0) != 0 ||
                data.GetBool(ZDOVars.s_attachJointHash, false) ||
                (kind == Kinds.TamedAnimals && !string.IsNullOrEmpty(
                    data.GetString(ZDOVars.s_follow, "")));
            if (used != existing.SeenUse)
            {
                existing.SeenUse = used;
                index.Received(existing, Time.unscaledTime);
            }
        }

        internal void Destroyed(ZDOID id)
        {
            // The text-edit hook is told about every destroyed id, tracked or not, before the
            // node, handoff and mob state are dropped.
            if (TextEditDestroyed != null) TextEditDestroyed(id);
            Node node;
            if (nodes.TryGetValue(id, out node)) Remove(node);
            Handoffs.Forget(id);
            Mobs.Forget(id);
        }

        private void AddSector(Node node)
        {
            HashSet<Node> nodes;
            if (!sectors.TryGetValue(node.Sector, out nodes))
            {
                nodes = new HashSet<Node>();
                sectors.Add(node.Sector, nodes);
            }
            nodes.Add(node);
        }

        private void RemoveSector(Node node)
        {
            HashSet<Node> nodes;
            if (!sectors.TryGetValue(node.Sector, out nodes)) return;
            nodes.Remove(node);
            // Empty buckets are deleted, so sectors only holds sectors that still have nodes.
            if (nodes.Count == 0) sectors.Remove(node.Sector);
        }

        /// <summary>
        /// Detaches a node from every structure. If the node had a text owner or a text lock, the
        /// text-edit hook is told first.
        /// </summary>
        private void Remove(Node node)
        {
            if (node.TextHeld || node.TextOwner != 0)
            {
                if (TextEditDestroyed != null) TextEditDestroyed(node.Id);
            }
            ForgetTextWait(node);
            index.Remove(node);
            nodes.Remove(node.Id);
            RemoveSector(node);
            Handoffs.Cancel(node.Id, false);
        }

        /// <summary>
        /// Priority order: an active text owner wins, then a text lock keeps the current owner,
        /// otherwise the grid owner of the node's cell. Zero means no preference: inactive,
        /// untracked or a stale instance. The zero value of Kinds sends the query to the mob
        /// policy.
        /// </summary>
        internal long Desired(ZDO data, Kinds kind, ZDOID target)
        {
            if (!Active || data == null || !data.IsValid()) return 0;
            if (kind == default(Kinds)) return Mobs.Desired(data, target);
            Node node;
            if (!nodes.TryGetValue(data.m_uid, out node) || !ReferenceEquals(node.Data, data))
                return 0;
            return node.TextOwner != 0 ? node.TextOwner :
                (node.TextHeld ? data.GetOwner() : index.Grid.Owner(node.Cell));
        }

        internal bool IsManaged(ZDO data, int method)
        {
            if (!Active || data == null) return false;
            Node node;
            // Parsed as (tracked node and its kind allows the method) or (mob policy manages the
            // id), so mobs are checked even when no node exists.
            return nodes.TryGetValue(data.m_uid, out node) &&
                ObjectCatalog.OwnerRequest(node.Kind, method) ||
                Mobs.Managed(data.m_uid, method);
        }

        internal void Wake(ZDOID id)
        {
            Node node;
            if (nodes.TryGetValue(id, out node))
                index.Received(node, Time.unscaledTime);
            Mobs.Wake(id);
        }

        /// <summary>
        /// A rejected request parks the node until the grid renews its cell, and any mob state for
        /// the id is dropped.
        /// </summary>
        internal void Rejected(ZDOID id)
        {
            Node node;
            if (nodes.TryGetValue(id, out node))
            {
                index.Dismiss(node);
                WaitForCoverage(node);
            }
            Mobs.Forget(id);
        }

        /// <summary>
        /// Sets failed first so Active turns false, then empties every table and unhooks Renewed.
        /// Nothing in this class clears failed again.
        /// </summary>
        internal void Stop()
        {
            failed = true;
            Handoffs.Clear();
            Mobs.Clear();
            nodes.Clear();
            textWaiting.Clear();
            index.Grid.Renewed = null;
            sectors.Clear();
            interest.Clear();
            regions.Clear();
            cameras.Clear();
            Players.Clear();
            gridPeers.Clear();
            regionPeers.Clear();
        }


        /// <summary>
        /// Creates a node for a sign or portal even when its zone is not in interest, then points
        /// it at the owner from TextEditTarget. Returns false for other kinds, positions outside
        /// the cell range, or a stale ZDO instance.
        /// </summary>
        internal bool PrepareTextEdit(ZDO data)
        {
            if (!Active || data == null || !data.IsValid()) return false;
            Node node;
            if (!nodes.TryGetValue(data.m_uid, out node))
            {
                Kinds kind = catalog.Prefab(data.GetPrefab());
                Cell cell;
                Vector3 position = data.GetPosition();
                Vector2s logical = data.GetSector();
                if ((kind != Kinds.Signs && kind != Kinds.Portals) ||
                    !Cell.At(position.x, position.z, settings.CellSize, out cell)) return false;
                node = new Node(this, data, kind, cell, new Cell(logical.x, logical.y));
                nodes.Add(data.m_uid, node);
                AddSector(node);
                index.Add(node, Time.unscaledTime, true);
            }
            if (!ReferenceEquals(node.Data, data) ||
                (node.Kind != Kinds.Signs && node.Kind != Kinds.Portals)) return false;
            // TextHeld and any parked wait are cleared so that Apply reaches the handoff path
            // instead of returning Done early.
            node.TextOwner = TextEditTarget == null ? 0 : TextEditTarget(data);
            node.TextHeld = false;
            ForgetTextWait(node);
            node.NotBefore = Time.unscaledTime;
            index.Received(node, Time.unscaledTime);
            cadence.Request();
            return true;
        }

        /// <summary>
        /// Drops the override and lets TextEditLocked decide whether the node keeps its current
        /// owner. An unlocked node outside interest is removed; otherwise the node waits for
        /// coverage. Both text fields are cleared before Remove, so Remove sends no destroy notice
        /// here.
        /// </summary>
        internal void EndTextEdit(ZDO data)
        {
            Node node;
            if (data == null || !nodes.TryGetValue(data.m_uid, out node) ||
                !ReferenceEquals(node.Data, data)) return;
            node.TextOwner = 0;
            node.TextHeld = TextEditLocked != null && TextEditLocked(data);
            Handoffs.Cancel(data.m_uid, false);
            index.Dismiss(node);
            if (!node.TextHeld && !interest.Contains(node.Sector)) Remove(node);
            else WaitForCoverage(node);
        }

        /// <summary>
        /// Checks the prefab kind only. It does not need a tracked node.
        /// </summary>
        internal bool ManagesText(ZDO data)
        {
            if (!Active || data == null) return false;
            Kinds kind = catalog.Prefab(data.GetPrefab());
            return kind == Kinds.Signs || kind == Kinds.Portals;
        }

        /// <summary>
        /// Only loose items are parked; any other id is ignored.
        /// </summary>
        internal void PickupBlocked(ZDOID id)
        {
            Node node;
            if (!nodes.TryGetValue(id, out node) || node.Kind != Kinds.LooseItems) return;
            index.Dismiss(node);
            WaitForCoverage(node);
        }

        /// <summary>
        /// Does nothing while TextWait is already set. TextCell records the bucket key so
        /// ForgetTextWait can find it after Cell has moved. Renewed stays hooked only while some
        /// node waits.
        /// </summary>
        private void WaitForCoverage(Node node)
        {
            if (node.TextWait) return;
            node.TextWait = true;
            node.TextCell = node.Cell;
            HashSet<Node> nodes;
            if (!textWaiting.TryGetValue(node.Cell, out nodes))
            {
                nodes = new HashSet<Node>();
                textWaiting.Add(node.Cell, nodes);
            }
            nodes.Add(node);
            index.Grid.Renewed = RenewTextWait;
        }

        private void ForgetTextWait(Node node)
        {
            if (!node.TextWait) return;
            node.TextWait = false;
            HashSet<Node> nodes;
            if (textWaiting.TryGetValue(node.TextCell, out nodes))
            {
                nodes.Remove(node);
                if (nodes.Count == 0) textWaiting.Remove(node.TextCell);
            }
            if (textWaiting.Count == 0) index.Grid.Renewed = null;
        }

        /// <summary>
        /// The grid calls this for a renewed cell. The whole bucket is released at once, and each
        /// node has its flag cleared and is re-queued.
        /// </summary>
        private void RenewTextWait(Cell cell)
        {
            HashSet<Node> nodes;
            if (!textWaiting.TryGetValue(cell, out nodes)) return;
            textWaiting.Remove(cell);
            foreach (Node node in nodes)
            {
                node.TextWait = false;
                index.Received(node, Time.unscaledTime);
            }
            if (textWaiting.Count == 0) index.Grid.Renewed = null;
        }

        internal static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
                !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Per-object state. The Seen fields hold the last owner, revision and use seen by Changed.
        /// The Text fields hold the edit override, the lock and the parked-cell key.
        /// </summary>
        private sealed class Node : AuthorityNode
        {
            private readonly AuthorityController owner;
            internal readonly ZDO Data;
            internal readonly ZDOID Id;
            internal readonly Kinds Kind;
            internal Cell Sector;
            internal long SeenOwner;
            internal ushort SeenRevision;
            internal bool SeenUse;
            internal bool TextWait;
            internal long TextOwner;
            internal bool TextHeld;
            internal Cell TextCell;

            internal Node(AuthorityController owner, ZDO data, Kinds kind, Cell cell, Cell sector)
            {
                this.owner = owner;
                Data = data;
                Id = data.m_uid;
                Kind = kind;
                Cell = cell;
                Sector = sector;
                // Seeded from the ZDO so the first Changed after creation does not count as an
                // ownership change.
                SeenOwner = data.GetOwner();
                SeenRevision = data.OwnerRevision;
                TextOwner = TextEditTarget == null ? 0 : TextEditTarget(data);
                TextHeld = TextEditLocked != null && TextEditLocked(data);
            }

            internal override long CurrentOwner { get { return Data.GetOwner(); } }

            /// <summary>
            /// Returns Dropped when the node should leave processing, Done when nothing should
            /// happen now, and Pending only after a handoff request.
            /// </summary>
            internal override ApplyResult Apply(long target)
            {
                // Dropped if the ZDO is invalid or ZDOMan now holds a different instance under
                // this id.
                if (!Data.IsValid() ||
                    !ReferenceEquals(ZDOMan.instance.GetZDO(Data.m_uid), Data))
                    return ApplyResult.Dropped;
                if (TextWait)
                {
                    Managed = false;
                    return ApplyResult.Done;
                }
                if (TextHeld)
                {
                    Managed = false;
                    return ApplyResult.Done;
                }
                if (TextOwner != 0)
                    target = TextOwner;
                // A zero target, after the text override, means no owner is wanted, and the object
                // is left as it is.
                if (target == 0)
                    return ApplyResult.Done;
                if (Data.OwnerRevision == ushort.MaxValue)
                    return ApplyResult.Dropped;
                if (!owner.Available(target, Data.GetPosition()))
                    return ApplyResult.Done;
                // When the target already owns the object and no handoff is pending, the node is
                // marked managed, which CanRemember relies on.
                if (Data.GetOwner() == target && !owner.Handoffs.Pending(Data.m_uid))
                {
                    Managed = true;
                    ManagedOwner = target;
                    return ApplyResult.Done;
                }
                // The current owner must also be available near the object; otherwise the handoff
                // waits.
                if (!owner.Available(Data.GetOwner(), Data.GetPosition()))
                    return ApplyResult.Done;
                // && binds tighter than ||. Objects with a user or attachment are not moved, and
                // neither are tamed animals that are untamed or following.
                if (Data.GetLong(ZDOVars.s_user, 0) != 0 ||
                    Data.GetBool(ZDOVars.s_attachJointHash, false) ||
                    Kind == Kinds.TamedAnimals &&
                        (!Data.GetBool(ZDOVars.s_tamed, false) ||
                        !string.IsNullOrEmpty(
                            Data.GetString(ZDOVars.s_follow, ""))))
                    return ApplyResult.Done;
                // If either side is not capable, only native-transfer-safe prefabs move. Loose
                // items also need loose-item support on both sides.
                if (!Plugin.Network.Capable(Data.GetOwner()) ||
                    !Plugin.Network.Capable(target))
                {
                    if (!owner.NativeTransferSafe(Data))
                        return ApplyResult.Done;
                }
                if (Kind == Kinds.LooseItems &&
                    (!Plugin.Network.SupportsLooseItems(Data.GetOwner()) ||
                    !Plugin.Network.SupportsLooseItems(target)))
                    return ApplyResult.Done;
                owner.Handoffs.Request(Data, target, Kind, ZDOID.None);
                // TextWait is read again because the request may have parked the node, in which
                // case Done is returned instead of Pending.
                return TextWait ? ApplyResult.Done : ApplyResult.Pending;
            }
        }
    }

    internal abstract class AuthorityNode
    {
        internal Cell Cell;
        internal bool Managed;
        internal bool Removed;
        internal long ManagedOwner;
        internal long ConfirmedFieldOwner;
        internal AuthorityWorld.ObjectBucket IndexedBucket;
        internal float NotBefore;

        internal abstract long CurrentOwner { get; }

        internal abstract ApplyResult Apply(long target);

        /// <summary>
        /// True only when the node is managed and both the managed owner and the live owner equal
        /// fieldOwner.
        /// </summary>
        internal virtual bool CanRemember(long fieldOwner)
        {
            return Managed && ManagedOwner == fieldOwner && CurrentOwner == fieldOwner;
        }
    }

    /// <summary>
    /// Fine grid cell index. Zone 0 spans world -32 to 32, so cell indices are offset by half a
    /// zone.
    /// </summary>
    internal struct Cell : IEquatable<Cell>
    {
        internal int X;
        internal int Z;

        internal Cell(int x, int z)
        {
            X = x;
            Z = z;
        }

        internal static bool At(float x, float z, out Cell cell)
        {
            return At(x, z, 8f, out cell);
        }

        /// <summary>
        /// Example with size 8: 8 subdivisions give a scale of 0.125, so x = 0 maps to floor(32 ×
        /// 0.125) = 4 and x = -33 maps to floor(-0.125) = -1. Returns false for unsupported sizes,
        /// non-finite input, or cells outside zones -256 to 255.
        /// </summary>
        internal static bool At(float x, float z, float size, out Cell cell)
        {
            cell = new Cell();
            int subdivisions = Subdivisions(size);
            if (subdivisions == 0) return false;
            if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return false;
            double scale = subdivisions / 64d;
            double xc = Math.Floor((x + 32d) * scale);
            double zc = Math.Floor((z + 32d) * scale);
            int limit = 256 * subdivisions;
            if (xc < -limit || xc >= limit || zc < -limit || zc >= limit) return false;
            cell = new Cell((int)xc, (int)zc);
            return true;
        }

        /// <summary>
        /// Cells per 64-unit zone side for the four supported sizes, compared by exact float
        /// equality. Any other size returns 0, which At treats as failure.
        /// </summary>
        internal static int Subdivisions(float size)
        {
            if (size == 4f)
                return 16;
            if (size == 6.4f)
                return 10;
            if (size == 8f)
                return 8;
            return size == 16f ? 4 : 0;
        }

        /// <summary>
        /// Lower world edge of a cell. For example, coordinate 4 with 8 subdivisions gives 4 × 8 −
        /// 32 = 0.
        /// </summary>
        internal static double Edge(int coordinate, int subdivisions)
        {
            return coordinate * 64d / subdivisions - 32d;
        }

        /// <summary>
        /// Maps a fine cell to its zone by floor division by the subdivision count. Sizes 4, 8 and
        /// 16 use shifts of 4, 3 and 2; an arithmetic shift floors negatives, so -1 &gt;&gt; 3 =
        /// -1. Size 6.4 uses Floor10, and any unsupported size falls through to a shift of 3.
        /// </summary>
        internal static Cell Zone(Cell fine, float size)
        {
            if (size == 6.4f)
                return new Cell(Floor10(fine.X), Floor10(fine.Z));
            int shift = size == 4f ?
                4 :
                (size == 16f ?
                    2 : 3);
            return new Cell(fine.X >> shift, fine.Z >> shift);
        }

        /// <summary>
        /// Floor division by 10, corrected for C# truncation on negatives. For example, -1 gives
        /// 0/10 − 1 = -1, -10 gives -9/10 − 1 = -1, and -11 gives -2.
        /// </summary>
        private static int Floor10(int value)
        {
            if (value < 0) return (value + 1) / 10 - 1;
            return value / 10;
        }

        public bool Equals(Cell other) { return X == other.X && Z == other.Z; }
        public override bool Equals(object other) { return other is Cell && Equals((Cell)other); }
        public override int GetHashCode() { return X * 397 ^ Z; }
    }

    /// <summary>
    /// Yaw defaults to 0 and Coverage to -1. Covered instead sets Yaw to NaN with an explicit
    /// coverage, the form Poll builds.
    /// </summary>
    internal struct GridPeer
    {
        internal long Uid;
        internal Cell Cell;
        internal float Yaw;
        internal int Coverage;

        internal GridPeer(long uid, Cell cell, float yaw = 0f, int coverage = -1)
        {
            Uid = uid;
            Cell = cell;
            Yaw = yaw;
            Coverage = coverage;
        }

        internal static GridPeer Covered(long uid, Cell cell, int coverage)
        {
            return new GridPeer(uid, cell, float.NaN, coverage);
        }
    }
}
