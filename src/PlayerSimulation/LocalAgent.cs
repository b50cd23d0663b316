/*
 * Runs this peer's side of a server-coordinated ownership handoff for networked objects, and keeps
 * the local bookkeeping that decides when a handoff may go ahead. Receive dispatches server
 * messages. As target, it checks a Prepare and stores a ticket. As source, it runs Check on a
 * Commit and then transfers ownership, parks the request as blocked, or refuses, and replies with
 * a numeric result. Observe, Instance, Response and UseEnded are driven by ZDO updates, spawns and
 * container replies; they finish pending activations and retry blocked commits. Tick retries waits
 * that are due and expires the timed tables. Hostile mobs also get their current player target
 * written into the ZDO and sent to the server.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using static Functions;
using static TooManyLags.GameplayDomains;
using static TooManyLags.PlayerSimulation.Schema;

namespace TooManyLags.PlayerSimulation
{
  internal sealed class LocalAgent
  {
    /// <summary>
    /// One handoff request read from a packet. Source is the current owner, Target is the receiving
    /// peer, and Revision is the owner revision the request was issued against. Until is a local
    /// expiry 8 seconds after receipt. Adopted records that the mob target has already been applied
    /// once.
    /// </summary>
    private sealed class Ticket
    {
      internal long Token,Source,Target;internal ZDOID Id,MobTarget;internal ushort Revision;internal Kinds Kind;internal float Until;internal bool Adopted;
    }
    private sealed class Lease { internal ushort Revision;internal float Until; }
    /// <summary>
    /// A Commit that got result 2. Check is the unscaled time of its next retry; it stays at
    /// infinity when only an external callback can end the wait.
    /// </summary>
    private sealed class Busy { internal Ticket Ticket;internal float Check; }
    /// <summary>
    /// Written after this peer hands an object off, so that RPCs arriving for a few seconds can be
    /// routed to the new owner at the recorded revision.
    /// </summary>
    private sealed class Forward { internal long Owner;internal ushort Revision;internal float Until;internal Kinds Kind; }
    /// <summary>
    /// Remembers the result sent for a token, so a repeated Commit gets the same answer without
    /// running Check again.
    /// </summary>
    private sealed class Replay { internal int Result;internal float Until; }
    /// <summary>
    /// Last owner and revision for which this mob's target was published.
    /// </summary>
    private sealed class Published { internal long Owner;internal ushort Revision; }
    /// <summary>
    /// Components looked up once per view. Container is set only when exactly one container exists
    /// in the children; Inventories counts all of them.
    /// </summary>
    private sealed class ViewState { internal Kinds Kind;internal Character Actor;internal MonsterAI Ai;internal Tameable Animal;internal Vagon Cart;internal Container Container;internal int Inventories; }
    private readonly Dictionary<ZDOID,Ticket> prepared=new Dictionary<ZDOID,Ticket>();
    private readonly Dictionary<ZDOID,Busy> blocked=new Dictionary<ZDOID,Busy>();
    private readonly Dictionary<ZDOID,Lease> refill=new Dictionary<ZDOID,Lease>();
    private readonly Dictionary<ZDOID,float> opening=new Dictionary<ZDOID,float>();
    private readonly Dictionary<ZDOID,Forward> forward=new Dictionary<ZDOID,Forward>();
    private readonly Dictionary<long,Replay> replay=new Dictionary<long,Replay>();
    private readonly List<ZDOID> ids=new List<ZDOID>();
    private readonly List<long> tokens=new List<long>();
    private readonly ConditionalWeakTable<ZNetView,ViewState> views=new ConditionalWeakTable<ZNetView,ViewState>();
    /// <summary>
    /// Static, so it is shared by every LocalAgent and is not cleared by Reset.
    /// </summary>
    private static readonly ConditionalWeakTable<ZNetView,Published> published=new ConditionalWeakTable<ZNetView,Published>();
    private static readonly Action<MonsterAI,float> sensed=FloatSetter();
    private static readonly Func<BaseAI,ZNetView> aiView=FieldReader.Create<BaseAI,ZNetView>(AccessTools.Field(typeof(BaseAI),"m_nview"));
    private static readonly Func<MonsterAI,Character> aiTarget=FieldReader.Create<MonsterAI,Character>(AccessTools.Field(typeof(MonsterAI),"m_targetCreature"));
    private static readonly Action<BaseAI,bool> alerted=AccessTools.MethodDelegate<Action<BaseAI,bool>>(AccessTools.Method(typeof(BaseAI),"SetAlerted"));
    private static readonly Func<InventoryGui,Container> currentInventory=FieldReader.Create<InventoryGui,Container>(AccessTools.Field(typeof(InventoryGui),"m_currentContainer"));
    private readonly OwnershipCadence cadence=new OwnershipCadence(0.1f,0.05f);
    private float nextSweep;
    internal bool MobsEnabled=true;
    private bool mobWatch;
    /// <summary>
    /// Counts only the timed tables; the view caches never keep the agent busy.
    /// </summary>
    internal bool HasWork{get{return prepared.Count+blocked.Count+refill.Count+opening.Count+forward.Count+replay.Count!=0;}}
    /// <summary>
    /// Optional hooks set from elsewhere; each call site tests for null and falls back when a hook
    /// is absent.
    /// </summary>
    internal static Func<ZDO,bool> TextEditBusy;
    internal static Func<ZDO,long,object> VisualCapture;
    internal static Action<ZDO,long> FlightTransfer;
    internal static Func<ZDO,bool> CombatForward;
    internal static Action<object> VisualCommitted;
    /// <summary>
    /// Emits a small method that stores into a non-public float field; skipVisibility lets it
    /// bypass access checks. If the field is missing or is not a float, it throws during static
    /// initialization, so the type cannot load.
    /// </summary>
    private static Action<MonsterAI,float> FloatSetter()
    {
      FieldInfo field=AccessTools.Field(typeof(MonsterAI),"m_timeSinceSensedTargetCreature");
      if(field==null||field.FieldType!=typeof(float))throw new NotSupportedException("Native monster target timer unavailable.");
      DynamicMethod method=new DynamicMethod("TMLS_ResetSensedTarget",typeof(void),new Type[]{typeof(MonsterAI),typeof(float)},typeof(LocalAgent).Module,true);
      ILGenerator ilg=method.GetILGenerator();
      ilg.Emit(OpCodes.Ldarg_0);ilg.Emit(OpCodes.Ldarg_1);ilg.Emit(OpCodes.Stfld,field);ilg.Emit(OpCodes.Ret);
      return (Action<MonsterAI,float>)method.CreateDelegate(typeof(Action<MonsterAI,float>));
    }
    /// <summary>
    /// Classifies and caches per view on first use, so components added or removed later are not
    /// seen.
    /// </summary>
    private ViewState State(ZNetView view)
    {
      return views.GetValue(view,delegate(ZNetView value){Container[] containers=value.GetComponentsInChildren<Container>(true);return new ViewState{Kind=ObjectCatalog.Classify(value.gameObject),Actor=value.GetComponent<Character>(),Ai=value.GetComponent<MonsterAI>(),Animal=value.GetComponent<Tameable>(),Cart=value.GetComponent<Vagon>(),Container=containers.Length==1?containers[0]:null,Inventories=containers.Length};});
    }
    /// <summary>
    /// The field order must match the order the sender writes.
    /// </summary>
    private static Ticket Read(ZPackage p){return new Ticket{Token=p.ReadLong(),Id=p.ReadZDOID(),Source=p.ReadLong(),Target=p.ReadLong(),Revision=p.ReadUShort(),Kind=(Kinds)p.ReadInt(),MobTarget=p.ReadZDOID(),Until=Time.unscaledTime+8f};}
    internal void Receive(Message message,ZPackage packet)
    {
      if(ZDOMan.instance==null||!ZNetScene.instance)return;
      if(message==Message.Cancel)
      {
        long token=packet.ReadLong();
        ZDOID id=packet.ReadZDOID();
        Ticket expectedPrepared;
        // A cancel does not drop the prepared ticket at once. It caps the remaining life at 2
        // seconds, so a late ownership update can still complete.
        if(prepared.TryGetValue(id,out expectedPrepared)&&expectedPrepared.Token==token)expectedPrepared.Until=Math.Min(expectedPrepared.Until,Time.unscaledTime+2f);
        Replay past;
        // Records refusal unless a successful commit was already recorded. A later Commit with
        // this token then replies 0, while a cancel after success leaves the 1 in place.
        if(!replay.TryGetValue(token,out past)||past.Result!=1)replay[token]=new Replay{Result=0,Until=Time.unscaledTime+15f};
        Busy expected;
        // Removes the wait only when the token matches, so a newer ticket for the same object
        // survives.
        if(blocked.TryGetValue(id,out expected)&&expected.Ticket.Token==token)blocked.Remove(id);
        return;
      }
      Ticket ticket=Read(packet);long session=ZDOMan.GetSessionID();
      // Rejecting ushort.MaxValue keeps the Revision+1 comparisons below within the range
      // OwnerRevision can take.
      if(ticket.Token<=0||ticket.Source==0||ticket.Target==0||ticket.Source==ticket.Target||ticket.Revision==ushort.MaxValue)return;
      // The server asks whether the target has taken over. With ticket revision 7: if this peer
      // owns the object at 8, activation is reported; if the source still owns it at 7, the ticket
      // is stored again to wait for Observe. Any other state gets no reply.
      if(message==Message.ActivationCheck)
      {
        if(ticket.Target!=session)return;
        ZDO data=ZDOMan.instance.GetZDO(ticket.Id);ZNetView view=data==null?null:ZNetScene.instance.FindInstance(data);
        if(data==null||view==null||!view.IsValid()||!object.ReferenceEquals(view.GetZDO(),data)||!view.gameObject.activeInHierarchy)return;
        if(data.GetOwner()==session&&data.OwnerRevision==ticket.Revision+1)
        {
          // Applies the carried target only when the ZDO's writer key does not already name this
          // peer.
          if(ticket.Kind==Kinds.Mobs&&data.GetLong(MobPolicy.WriterKey,0L)!=session)Adopt(data,ticket.MobTarget);
          PublishOwned(data);
          Activation(ticket,data.OwnerRevision);
        }else if(data.GetOwner()==ticket.Source&&data.OwnerRevision==ticket.Revision&&prepared.Count<4096)prepared[ticket.Id]=ticket;
        return;
      }
      if(message==Message.Prepare)
      {
        if(ticket.Target!=session)return;
        ZDO data=ZDOMan.instance.GetZDO(ticket.Id);
        ZNetView view=data==null?null:ZNetScene.instance.FindInstance(data);
        bool ready=data!=null&&data.IsValid()&&data.GetOwner()==ticket.Source&&data.OwnerRevision==ticket.Revision;
        // Mobs also need a live local AI, mob support switched on, and a living player as the
        // carried target.
        if(ready&&ticket.Kind==Kinds.Mobs)
        {
          Character target=TargetInstance(ticket.MobTarget);
          ready=view!=null&&view.IsValid()&&view.gameObject.activeInHierarchy&&MobsEnabled&&State(view).Ai!=null&&MobPolicy.Eligible(data)&&target is Player&&!target.IsDead();
        }
        // Once 4096 tickets are pending, new ones are answered with false.
        if(ready&&prepared.Count<4096)prepared[ticket.Id]=ticket;else ready=false;
        Reply(Message.Prepared,ticket,delegate(ZPackage p){p.Write(ready);});
        return;
      }
      // Only the current owner named as Source acts on a Commit.
      if(message!=Message.Commit||ticket.Source!=session)return;
      Replay existing;if(replay.TryGetValue(ticket.Token,out existing)){ReplyResult(ticket,existing.Result);return;}
      ZDO holder=ZDOMan.instance.GetZDO(ticket.Id);ZNetView current=holder==null?null:ZNetScene.instance.FindInstance(holder);
      // Result codes: 0 refuse, 1 transfer now, 2 wait and retry, 3 kind or state not
      // transferable, 4 loose item busy.
      float next;int result=Check(ticket,holder,current,out next);
      if(result==2&&blocked.Count<4096)blocked[ticket.Id]=new Busy{Ticket=ticket,Check=next};
      if(result==1)
      {
        // Capture before ZDO ownership changes so the prior owner still runs
        // the native simulation that computes the final visual mutation fields.
        object playback=(ticket.Kind==Kinds.Mobs||ticket.Kind==Kinds.TamedAnimals)&&VisualCapture!=null?VisualCapture(holder,ticket.Target):null;
        // Sends the ZDO before the owner changes.
        ZDOMan.instance.ForceSendZDO(ticket.Id);
        // Mobs and tamed animals go through the flight hook when it is set; everything else
        // changes owner directly.
        if((ticket.Kind==Kinds.Mobs||ticket.Kind==Kinds.TamedAnimals)&&FlightTransfer!=null)FlightTransfer(holder,ticket.Target);else holder.SetOwner(ticket.Target);
        // Stores the revision after the change, so forwarding stops as soon as ownership moves
        // again.
        forward[ticket.Id]=new Forward{Owner=ticket.Target,Revision=holder.OwnerRevision,Until=Time.unscaledTime+5f,Kind=ticket.Kind};
        blocked.Remove(ticket.Id);
        replay[ticket.Token]=new Replay{Result=1,Until=Time.unscaledTime+10f};
        if(playback!=null&&VisualCommitted!=null)VisualCommitted(playback);
      }
      ReplyResult(ticket,result);
    }
    /// <summary>
    /// The checks run in order. A stale or invalid request returns 0 before any busy state is
    /// considered, and each busy case sets until for its retry time.
    /// </summary>
    private int Check(Ticket ticket,ZDO data,ZNetView view,out float until)
    {
      until=float.PositiveInfinity;
      // An object already at ushort.MaxValue cannot take another revision, so it is refused.
      if(data==null||!data.IsValid()||data.GetOwner()!=ticket.Source||data.OwnerRevision!=ticket.Revision||view==null||!view.IsValid()||!object.ReferenceEquals(view.GetZDO(),data)||!view.gameObject.activeInHierarchy||data.OwnerRevision==ushort.MaxValue)return 0;
      if(TextEditBusy!=null&&TextEditBusy(data))return 0;
      if(ticket.Kind==Kinds.LooseItems&&LooseItemGuard.Busy(view))return 4;
      ViewState state=State(view);
      Character expectedTarget;
      if(ticket.Kind==Kinds.Mobs)
      {
        expectedTarget=state.Ai==null?null:TargetEvents.Read(state.Ai);
        // A mob moves only while its AI's current target is the same living player carried in the
        // ticket; bosses and dead mobs are refused.
        if(!MobsEnabled||state.Ai==null||state.Actor==null||!MobPolicy.Eligible(data)||state.Actor.IsDead()||state.Actor.IsBoss()||!(expectedTarget is Player)||expectedTarget.IsDead()||expectedTarget.GetZDOID()!=ticket.MobTarget)return 0;
      }
      else if(state.Kind!=ticket.Kind||state.Kind==Kinds.Incinerators||state.Inventories>1)return 3;
      // Short-lived states are retried after 0.1 seconds.
      if(state.Actor!=null&&(state.Actor.InAttack()||state.Actor.IsStaggering()||(ticket.Kind==Kinds.TamedAnimals&&state.Ai!=null&&aiTarget(state.Ai)!=null))){until=Time.unscaledTime+.1f;return 2;}
      // Use by a player or cart leaves until at infinity, so only UseEnded can retry it.
      if(data.GetLong(ZDOVars.s_user,0L)!=0||(state.Cart!=null&&state.Cart.InUse()))return 2;
      if(state.Animal!=null&&ObjectCatalog.IsSummoned(state.Animal))return 3;
      if(state.Animal!=null&&(state.Animal.HaveRider()||(state.Animal.m_commandable&&!string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow,"")))))
      {until=Time.unscaledTime+.1f;return 2;}
      if(state.Actor!=null&&(FriendlyCreatures.IsFriendly(state.Actor)||state.Actor.IsDead()))return 3;
      if(state.Actor!=null&&(state.Actor.IsAttached()||state.Actor.IsRiding())){until=Time.unscaledTime+.1f;return 2;}
      // Busy while an open request sent within the last 5 seconds is pending, or while the
      // container is in use or shown in the local inventory GUI.
      float entry;if((opening.TryGetValue(ticket.Id,out entry)&&entry>Time.unscaledTime)||(state.Container!=null&&(state.Container.IsInUse()||data.GetInt(ZDOVars.s_inUse,0)!=0||(InventoryGui.instance!=null&&currentInventory(InventoryGui.instance)==state.Container))))return 2;
      // Waits until a refill lease taken at the current revision runs out.
      Lease lease;if(refill.TryGetValue(ticket.Id,out lease)&&lease.Revision==data.OwnerRevision&&lease.Until>Time.unscaledTime){until=lease.Until;return 2;}
      return 1;
    }
    private static Character TargetInstance(ZDOID id){GameObject instance=id.IsNone()||!ZNetScene.instance?null:ZNetScene.instance.FindInstance(id);return instance==null?null:instance.GetComponent<Character>();}
    /// <summary>
    /// With final false, adoption still runs but activation is deferred to a later final update.
    /// </summary>
    internal void Observe(ZDO data,bool final=true)
    {
      if(data==null||!data.IsValid()||ZDOMan.instance==null)return;
      Ticket ticket;if(prepared.TryGetValue(data.m_uid,out ticket)&&data.GetOwner()==ZDOMan.GetSessionID())
      {
        // Accepting both revisions lets the mob target be adopted before the ownership increment
        // arrives.
        if(data.OwnerRevision==ticket.Revision||data.OwnerRevision==ticket.Revision+1)
        {
          if(!ticket.Adopted&&ticket.Kind==Kinds.Mobs){Adopt(data,ticket.MobTarget);ticket.Adopted=true;}
          if(final&&data.OwnerRevision==ticket.Revision+1)
          {
            ZNetView view=ZNetScene.instance?ZNetScene.instance.FindInstance(data):null;
            // The view must be live and bound to this ZDO before the ticket is consumed; otherwise
            // the ticket stays for a later update.
            if(view!=null&&view.IsValid()&&object.ReferenceEquals(view.GetZDO(),data)&&view.gameObject.activeInHierarchy)
            {prepared.Remove(data.m_uid);PublishOwned(data);Activation(ticket,data.OwnerRevision);}
          }
        }
      }
      // Any update to a blocked object triggers a recheck.
      if(blocked.ContainsKey(data.m_uid))UseEnded(data.m_uid);
      if(final&&data.GetOwner()==ZDOMan.GetSessionID()&&MobsEnabled&&mobWatch&&MobPolicy.HostilePrefab(data.GetPrefab()))
      {
        ZNetView view=ZNetScene.instance?ZNetScene.instance.FindInstance(data):null;MonsterAI ai=view==null?null:view.GetComponent<MonsterAI>();
        if(ai!=null&&Watched(ai))
        {if(data.GetLong(MobPolicy.WriterKey,0L)!=ZDOMan.GetSessionID())Adopt(data,data.GetZDOID(MobPolicy.TargetKey));PublishOwned(data);}
      }
    }
    private void Adopt(ZDO data,ZDOID targetId)
    {
      ZNetView view=ZNetScene.instance?ZNetScene.instance.FindInstance(data):null;MonsterAI ai=view==null?null:view.GetComponent<MonsterAI>();Character target=TargetInstance(targetId);Character self=view==null?null:view.GetComponent<Character>();
      // 3600 is a squared distance, so targets more than 60 units away are ignored.
      if(!MobsEnabled||ai==null||self==null||self.IsTamed()||target==null||target.IsDead()||!BaseAI.IsEnemy(self,target)||(target.transform.position-ai.transform.position).sqrMagnitude>3600f)return;
      // Resetting the sensed timer and setting alerted make the AI treat the target as freshly
      // seen.
      TargetEvents.Adopt(ai,target);sensed(ai,0f);alerted(ai,true);
    }
    internal bool Watched(BaseAI ai)
    {
      if(!MobsEnabled||!mobWatch||!(ai is MonsterAI))return false;
      ZNetView view=aiView(ai);if(view==null||!view.IsValid()||!view.IsOwner())return false;
      Character self=ai.GetComponent<Character>();return self!=null&&!self.IsBoss()&&!self.IsDead()&&!FriendlyCreatures.IsFriendly(self)&&!self.IsTamed();
    }
    internal void TargetChanged(BaseAI ai)
    {
      if(!Watched(ai))return;ZDO data=aiView(ai).GetZDO();Character target=TargetEvents.Read((MonsterAI)ai);
      // Only a living player counts as a target; anything else is published as None.
      ZDOID targetId=target is Player&&!target.IsDead()?target.GetZDOID():ZDOID.None;long owner=data.GetOwner();ushort revision=data.OwnerRevision;
      // The ZDO is written only when a key differs, but the Target message is sent on every call.
      if(data.GetZDOID(MobPolicy.TargetKey)!=targetId||data.GetLong(MobPolicy.WriterKey,0L)!=owner||data.GetLong(MobPolicy.RevisionKey,-1L)!=revision){data.Set(MobPolicy.TargetKey,targetId);data.Set(MobPolicy.WriterKey,owner);data.Set(MobPolicy.RevisionKey,(long)revision);}
      Published cache=published.GetOrCreateValue(aiView(ai));cache.Owner=owner;cache.Revision=revision;
      Plugin.Network.ToServer(Message.Target,delegate(ZPackage p){p.Write(data.m_uid);p.Write(revision);p.Write(targetId);});
    }
    private void PublishOwned(ZDO data)
    {
      if(data.GetOwner()!=ZDOMan.GetSessionID()||!ZNetScene.instance)return;
      ZNetView view=ZNetScene.instance.FindInstance(data);MonsterAI ai=view==null?null:view.GetComponent<MonsterAI>();
      if(ai==null||!Watched(ai))return;
      // Publishes at most once per owner and revision pair.
      Published cache=published.GetOrCreateValue(view);
      if(cache.Owner!=data.GetOwner()||cache.Revision!=data.OwnerRevision)TargetChanged(ai);
    }
    internal void SetMobWatch(bool value)
    {
      // Watching cannot be enabled while mobs are disabled. Enabling it publishes every mob that
      // is already watched.
      value&=MobsEnabled;if(mobWatch==value)return;mobWatch=value;if(!value)return;
      foreach(BaseAI ai in BaseAI.GetAllInstances())if(Watched(ai))TargetChanged(ai);
    }
    internal void Instance(ZNetView view)
    {
      if(view==null||!view.IsValid())return;ZDO data=view.GetZDO();Observe(data);
      if(MobsEnabled&&MobPolicy.HostilePrefab(data.GetPrefab())){if(data.IsOwner()&&data.GetLong(MobPolicy.WriterKey,0L)!=ZDOMan.GetSessionID())Adopt(data,data.GetZDOID(MobPolicy.TargetKey));PublishOwned(data);}
    }
    internal void Outgoing(ZDOID id,int method)
    {
      if(ZNet.IsSinglePlayer)return;
      // Compares the stable hashes of the open, stack and take-all request names with the outgoing
      // method.
      int rpc=StringExtensionMethods.GetStableHashCode("RPC_RequestOpen"),stack=StringExtensionMethods.GetStableHashCode("RPC_RequestStack"),all=StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll");
      if(method==rpc||method==stack||method==all)opening[id]=Time.unscaledTime+5;
    }
    internal void Response(Container container)
    {
      if(container==null)return;
      // Containers with a root override are keyed by the root object's view.
      ZNetView view=container.m_rootObjectOverride!=null?container.m_rootObjectOverride.GetComponent<ZNetView>():container.GetComponent<ZNetView>();
      // Clearing the open window first lets UseEnded's recheck pass.
      if(view==null||!view.IsValid())return;opening.Remove(view.GetZDO().m_uid);UseEnded(view.GetZDO().m_uid);
    }
    internal void Refilling(ZDO data,int method)
    {
      if(ZNet.IsSinglePlayer||!ObjectCatalog.IsRefillMethod(method)||data==null||!data.IsOwner()||!ZNetScene.instance)return;
      ZNetView view=ZNetScene.instance.FindInstance(data);if(view==null)return;
      // Blocks handoff for 1 second, and only while the owner revision stays the same.
      if(ObjectCatalog.RefillRequest(State(view).Kind,method))refill[data.m_uid]=new Lease{Revision=data.OwnerRevision,Until=Time.unscaledTime+1};
    }
    internal bool MayForward(ZDO data,int method)
    {
      // False once the lease expires or the owner or revision has changed since the handoff.
      Forward lease;if(data==null||!forward.TryGetValue(data.m_uid,out lease)||Time.unscaledTime>lease.Until||data.GetOwner()!=lease.Owner||data.OwnerRevision!=lease.Revision)return false;
      if(lease.Kind!=Kinds.Mobs)return ObjectCatalog.OwnerRequest(lease.Kind,method);
      // Mobs forward only damage.
      int damage=StringExtensionMethods.GetStableHashCode("RPC_Damage");return method==damage;
    }
    internal bool Prepared(ZDOID id){return prepared.ContainsKey(id);}
    internal bool NeedsFinalImport(ZDO data)
    {
      if(prepared.ContainsKey(data.m_uid))return true;if(!MobsEnabled||!mobWatch||data.GetOwner()!=ZDOMan.GetSessionID()||!MobPolicy.HostilePrefab(data.GetPrefab()))return false;
      ZNetView view=ZNetScene.instance?ZNetScene.instance.FindInstance(data):null;if(view==null||view.GetComponent<MonsterAI>()==null)return false;
      Published cache=published.GetOrCreateValue(view);
      // A watched mob needs a final import while its publish cache is stale or the writer key does
      // not name the current owner.
      return cache.Owner!=data.GetOwner()||cache.Revision!=data.OwnerRevision||data.GetLong(MobPolicy.WriterKey,0L)!=data.GetOwner();
    }
    internal bool ForwardDestination(ZDOID id,ZDO data,int method,out long owner,out ushort revision)
    {
      // A damage call claimed by CombatForward is never forwarded. When data is null, only the
      // lease time and method are checked.
      owner=0;revision=0;int damage=StringExtensionMethods.GetStableHashCode("RPC_Damage");if(method==damage&&CombatForward!=null&&CombatForward(data))return false;Forward lease;if(!forward.TryGetValue(id,out lease)||Time.unscaledTime>lease.Until||(data!=null&&(data.GetOwner()!=lease.Owner||data.OwnerRevision!=lease.Revision)))return false;
      if(!(lease.Kind!=Kinds.Mobs?ObjectCatalog.OwnerRequest(lease.Kind,method):method==damage))return false;
      owner=lease.Owner;revision=lease.Revision;return true;
    }
    internal void UseEnded(ZDOID id)
    {
      Busy busy;if(!blocked.TryGetValue(id,out busy))return;
      ZDO data=ZDOMan.instance==null?null:ZDOMan.instance.GetZDO(id);ZNetView view=data==null||!ZNetScene.instance?null:ZNetScene.instance.FindInstance(data);
      // Still busy only moves the retry time. Any other result, including refusal, ends the wait
      // and sends Wake.
      float until;int result=Check(busy.Ticket,data,view,out until);
      if(result==2){busy.Check=until;return;}
      blocked.Remove(id);Reply(Message.Wake,busy.Ticket,delegate(ZPackage p){});
    }
    internal void Tick(float now)
    {
      if(!cadence.Due(now))return;
      ids.Clear();foreach(KeyValuePair<ZDOID,Busy> pair in blocked)if(now>=pair.Value.Check)ids.Add(pair.Key);
      foreach(ZDOID id in ids)UseEnded(id);ids.Clear();
      // Expiry sweeps run at most every 2 seconds; blocked retries run on each due cadence step.
      if(now<nextSweep)return;nextSweep=now+2;
      Sweep(prepared,delegate(Ticket t){return now>=t.Until;});Sweep(refill,delegate(Lease t){return now>=t.Until;});Sweep(opening,delegate(float t){return now>=t;});Sweep(forward,delegate(Forward t){return now>=t.Until;});
      tokens.Clear();foreach(KeyValuePair<long,Replay> pair in replay)if(now>=pair.Value.Until)tokens.Add(pair.Key);
      foreach(long token in tokens)replay.Remove(token);tokens.Clear();
      // A server-side destruction leaves no local callback. Reclaim a wait
      // after its response window.
      ids.Clear();foreach(KeyValuePair<ZDOID,Busy> pair in blocked)if(ZDOMan.instance==null||ZDOMan.instance.GetZDO(pair.Key)==null||now-pair.Value.Ticket.Until>10f)ids.Add(pair.Key);
      foreach(ZDOID id in ids)blocked.Remove(id);ids.Clear();
    }
    /// <summary>
    /// Uses the shared ids list, so it must not run while that list is being iterated.
    /// </summary>
    private void Sweep<T>(Dictionary<ZDOID,T> source,Predicate<T> expired)
    {
      ids.Clear();foreach(KeyValuePair<ZDOID,T> pair in source)if(expired(pair.Value))ids.Add(pair.Key);
      foreach(ZDOID id in ids)source.Remove(id);ids.Clear();
    }
    /// <summary>
    /// Every reply starts with the token and object id, followed by the message payload.
    /// </summary>
    private static void Reply(Message message,Ticket ticket,Action<ZPackage> write)
    {Plugin.Network.ToServer(message,delegate(ZPackage p){p.Write(ticket.Token);p.Write(ticket.Id);write(p);});}
    private static void ReplyResult(Ticket ticket,int result){Reply(Message.Result,ticket,delegate(ZPackage p){p.Write(result);});}
    private static void Activation(Ticket ticket,ushort revision){Reply(Message.Activated,ticket,delegate(ZPackage p){p.Write(revision);});}
    /// <summary>
    /// The per-view caches are left as they are; only the timed tables and mob watching are reset.
    /// </summary>
    internal void Reset()
    {
      prepared.Clear();blocked.Clear();refill.Clear();opening.Clear();forward.Clear();replay.Clear();mobWatch=false;
    }
  }
}
