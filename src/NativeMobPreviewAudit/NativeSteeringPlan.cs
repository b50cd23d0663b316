/*
 * Builds a ForkPolicy that maps selected game methods and field reads to NativeSteeringAdapters.
 * It then walks the IL of MonsterAI.UpdateAI and three BaseAI checks (seeing, hearing and attack
 * use), pulling each called AI or character method into the copy set. Every copied method is
 * vetted: each field store, indirect store and call must be replaced, whitelisted as a read, or
 * itself copyable, or construction throws NotSupportedException. Once the work queue is empty, the
 * policy goes to NativeAiFork and the four entry points are bound as delegates. The instance
 * fields written by copied code, plus a fixed list of extra fields, are split into AI-side and
 * character-side arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace NativeMobPreviewAudit {
  /// <summary>
  /// Does all its work in the constructor, so any gap between the game's IL and the adapter or
  /// whitelist tables fails at construction, not while the forked AI runs.
  /// </summary>
  internal sealed class NativeSteeringPlan {
    internal readonly NativeAiFork Fork;
    /// <summary>
    /// Forked MonsterAI.UpdateAI, called with the AI instance and delta time; the same method seeds
    /// the audit.
    /// </summary>
    internal readonly Func<MonsterAI,float,bool> Step;
    /// <summary>
    /// Instance fields declared on BaseAI or MonsterAI that copied code writes, plus the forced
    /// extras added at the end of the constructor.
    /// </summary>
    internal readonly FieldInfo[] AiFields;
    /// <summary>
    /// Same as AiFields, but for fields declared on Character or Humanoid.
    /// </summary>
    internal readonly FieldInfo[] ControlFields;
    internal readonly Func<BaseAI,Character,bool> See;
    internal readonly Func<BaseAI,Character,bool> Hear;
    internal readonly Func<BaseAI,ItemDrop.ItemData,bool> CanAttack;
    private readonly ForkPolicy policy = new ForkPolicy();
    /// <summary>
    /// Methods accepted into Copies but not yet audited; Audit can enqueue more while the loop
    /// drains it.
    /// </summary>
    private readonly Queue<MethodInfo> queue = new Queue<MethodInfo>();
    /// <summary>
    /// Instance fields hit by stfld in copied code, excluding Vector3 component fields.
    /// </summary>
    private readonly HashSet<FieldInfo> state = new HashSet<FieldInfo>();
    /// <summary>
    /// These counters and sequences expose the finished policy, for example for reporting.
    /// </summary>
    internal int Copies {
      get { return policy.Copies.Count; }
    }
    internal int FieldReads {
      get { return policy.FieldReads.Count; }
    }
    internal int ReadCalls {
      get { return policy.Reads.Count; }
    }
    internal IEnumerable<MethodInfo> CopiedMethods {
      get { return policy.Copies; }
    }
    internal IEnumerable<MethodBase> ReadDependencies {
      get { return policy.Reads; }
    }
    /// <summary>
    /// Replacements must be registered before any Audit runs, because Audit skips callees found in
    /// policy.Replacements. Transform.get_position, for example, is not in the ReadOnly list and
    /// would otherwise throw.
    /// </summary>
    internal NativeSteeringPlan() {
      Replace(typeof(BaseAI),"UpdateRegeneration","IgnoreBaseTick",typeof(float));
      Replace(typeof(BaseAI),"UpdateTakeoffLanding","CheckFlight",typeof(float));
      Replace(typeof(MonsterAI),"UpdateSleep","CheckAwake",typeof(float));
      // With no argument types, the lookup matches the parameterless overload.
      Replace(typeof(BaseAI),"IsSleeping","ReadSleeping");
      Replace(typeof(MonsterAI),"UpdateTarget","KeepTarget",typeof(Humanoid),typeof(float),typeof(bool).MakeByRefType(),typeof(bool).MakeByRefType());
      Replace(typeof(Humanoid),"GetCurrentWeapon","CurrentWeapon");
      Replace(typeof(Humanoid),"EquipItem","EquipWeapon",typeof(ItemDrop.ItemData),typeof(bool));
      Replace(typeof(Humanoid),"UnequipItem","UnequipWeapon",typeof(ItemDrop.ItemData),typeof(bool));
      Replace(typeof(Inventory),"GetAllItems","InventoryWeapons");
      Replace(typeof(BaseAI),"HaveFriendsInRange","Friends",typeof(float),typeof(Character).MakeByRefType(),typeof(Character).MakeByRefType());
      Replace(typeof(MonsterAI),"DoAttack","IgnoreAttack",typeof(Character),typeof(bool));
      Replace(typeof(MonsterAI),"UpdateConsumeItem","RejectConsume",typeof(Humanoid),typeof(float));
      Replace(typeof(Sadle),"UpdateRiding","RejectRiding",typeof(float));
      Replace(typeof(BaseAI),"MoveAwayAndDespawn","RejectDespawn",typeof(float),typeof(bool));
      Replace(typeof(Character),"Jump","RejectJump",typeof(bool));
      Replace(typeof(BaseAI),"SetAlerted","Alert",typeof(bool));
      Replace(typeof(MonsterAI),"SetAlerted","MonsterAlert",typeof(bool));
      Replace(typeof(BaseAI),"SetTargetInfo","IgnoreTargetInfo",typeof(ZDOID));
      Replace(typeof(BaseAI),"SetHuntPlayer","Hunt",typeof(bool));
      Replace(typeof(BaseAI),"HuntPlayer","ReadHunt");
      Replace(typeof(MonsterAI),"HuntPlayer","ReadMonsterHunt");
      Replace(typeof(BaseAI),"HaveFriendInRange","Friend",typeof(float));
      Replace(typeof(BaseAI),"HaveHurtFriendInRange","HurtFriend",typeof(float));
      Replace(typeof(BaseAI),"ChargeStart","Charge",typeof(string));
      Replace(typeof(BaseAI),"ChargeStop","Uncharge");
      Replace(typeof(Character),"OnTargeted","IgnoreTargeted",typeof(bool),typeof(bool));
      Replace(typeof(ZNetView),"IsOwner","ViewOwner");
      Replace(typeof(Character),"IsTamed","Tamed");
      // IsTamed is registered twice because its parameterless and float overloads are separate
      // MethodInfos.
      Replace(typeof(Character),"IsTamed","TamedAt",typeof(float));
      Replace(typeof(BaseAI),"IsAggravated","Aggravated");
      Replace(typeof(Character),"GetVelocity","Velocity");
      Replace(typeof(Character),"IsCrouching","Crouching");
      Replace(typeof(Character),"IsFlying","Flying");
      Replace(typeof(Character),"IsSwimming","Swimming");
      Replace(typeof(Character),"InAttack","InAttack");
      Replace(typeof(Humanoid),"InAttack","HumanoidInAttack");
      Replace(typeof(Character),"GetCenterPoint","CenterPoint");
      Replace(typeof(Transform),"get_position","Position");
      Replace(typeof(Time),"get_time","NativeTime");
      Replace(typeof(Transform),"get_forward","Forward");
      Replace(typeof(Transform),"get_right","Right");
      Replace(typeof(Transform),"get_up","Up");
      Replace(typeof(Transform),"TransformPoint","TransformPoint",typeof(Vector3));
      // Both logging calls map to one adapter.
      Replace(typeof(ZLog),"Log","IgnoreLog",typeof(object));
      Replace(typeof(ZLog),"LogError","IgnoreLog",typeof(object));
      // Loads of this field inside copied code go through the adapter instead of reading the item
      // directly.
      ReplaceRead(typeof(ItemDrop.ItemData),"m_lastAttackTime","WeaponAttackTime");
      // BaseAI's static scratch buffers are mapped to adapter-owned buffers by name:
      // s_tempRaycastHits goes to RayBuffer and s_tempSphereOverlap goes to ColliderBuffer.
      foreach(string f in new[]{"s_tempRaycastHits","s_tempSphereOverlap"})
        policy.StaticReads.Add(AccessTools.Field(typeof(BaseAI),f),AccessTools.Method(typeof(NativeSteeringAdapters),f=="s_tempRaycastHits"?"RayBuffer":"ColliderBuffer"));
      // Humanoid's static weapon lists are mapped the same way, one adapter per list.
      foreach(string f in new[]{"optimalWeapons","outofRangeWeapons","allWeapons"})
        policy.StaticReads.Add(AccessTools.Field(typeof(Humanoid),f),AccessTools.Method(typeof(NativeSteeringAdapters),f=="optimalWeapons"?"OptimalWeapons":(f=="outofRangeWeapons"?"OutOfRangeWeapons":"AllWeapons")));
      // Seeds of the copy set; DeclaredMethod finds only the UpdateAI declared on MonsterAI
      // itself.
      Add(AccessTools.DeclaredMethod(typeof(MonsterAI),"UpdateAI",new Type[]{typeof(float)}));
      Add(AccessTools.Method(typeof(BaseAI),"CanSeeTarget",new Type[]{typeof(Character)}));
      Add(AccessTools.Method(typeof(BaseAI),"CanHearTarget",new Type[]{typeof(Character)}));
      Add(AccessTools.Method(typeof(BaseAI),"CanUseAttack",new Type[]{typeof(ItemDrop.ItemData)}));
      // Breadth-first closure: auditing a method can enqueue callees, and the loop ends because
      // Add enqueues each method once.
      while(queue.Count!=0)
        Audit(queue.Dequeue());
      // The fork is created only after the audit, so it sees the complete policy.
      Fork=new NativeAiFork(policy);
      Step=Fork.Bind<Func<MonsterAI,float,bool>>(AccessTools.DeclaredMethod(typeof(MonsterAI),"UpdateAI",new Type[]{typeof(float)}));
      See=Fork.Bind<Func<BaseAI,Character,bool>>(AccessTools.Method(typeof(BaseAI),"CanSeeTarget",new Type[]{typeof(Character)}));
      Hear=Fork.Bind<Func<BaseAI,Character,bool>>(AccessTools.Method(typeof(BaseAI),"CanHearTarget",new Type[]{typeof(Character)}));
      CanAttack=Fork.Bind<Func<BaseAI,ItemDrop.ItemData,bool>>(AccessTools.Method(typeof(BaseAI),"CanUseAttack",new Type[]{typeof(ItemDrop.ItemData)}));
      // Every field in state is declared on one of the four AI or character types, because Audit
      // throws on other declaring types and leaves out Vector3. Each field therefore lands in one
      // list.
      var a=new List<FieldInfo>();
      var c=new List<FieldInfo>();
      foreach(FieldInfo f in state)
        if(f.DeclaringType==typeof(BaseAI) || f.DeclaringType==typeof(MonsterAI)) a.Add(f);
        else if(f.DeclaringType==typeof(Character) || f.DeclaringType==typeof(Humanoid)) c.Add(f);
      // These fields are kept even if no audited stfld touches them; Include throws if a name no
      // longer resolves.
      foreach(string n in new[]{"m_alerted","m_huntPlayer","m_charging","m_randomFlyTimer"}) Include(a,typeof(BaseAI),n);
      Include(a,typeof(MonsterAI),"m_timeSinceSensedTargetCreature");
      Include(a,typeof(MonsterAI),"m_timeSinceAttacking");
      Include(a,typeof(MonsterAI),"m_updateTargetTimer");
      Include(a,typeof(MonsterAI),"m_updateWeaponTimer");
      Include(a,typeof(MonsterAI),"m_unableToAttackTargetTimer");
      Include(a,typeof(BaseAI),"m_path");
      Include(c,typeof(Character),"m_flying");
      Include(c,typeof(Character),"m_swimTimer");
      Include(c,typeof(Character),"m_lavaTimer");
      Include(c,typeof(Character),"m_aboveOrInLavaTimer");
      Include(c,typeof(Humanoid),"m_timeSinceLastAttack");
      AiFields=a.ToArray();
      ControlFields=c.ToArray();
    }
    /// <summary>
    /// Appends the named field once; a missing field fails with a message naming it.
    /// </summary>
    private static void Include(List<FieldInfo> list,Type type,string name) {
      FieldInfo f=AccessTools.Field(type,name);
      if(f==null) throw new NotSupportedException("Missing state: "+name);
      if(!list.Contains(f)) list.Add(f);
    }
    /// <summary>
    /// Matches the game method by declared name and exact argument types, but finds the adapter by
    /// name only. Either lookup failing throws, naming the game member.
    /// </summary>
    private void Replace(Type type,string name,string adapter,params Type[] arguments) {
      MethodInfo source=AccessTools.DeclaredMethod(type,name,arguments);
      MethodInfo target=AccessTools.Method(typeof(NativeSteeringAdapters),adapter);
      if(source==null || target==null) throw new NotSupportedException("Missing adapter contract: "+type.Name+"."+name);
      policy.Replacements.Add(source,target);
    }
    private void ReplaceRead(Type type,string name,string adapter) {
      FieldInfo source=AccessTools.Field(type,name);
      MethodInfo target=AccessTools.Method(typeof(NativeSteeringAdapters),adapter);
      if(source==null || target==null) throw new NotSupportedException("Missing field-read contract: "+type.Name+"."+name);
      policy.FieldReads.Add(source,target);
    }
    /// <summary>
    /// A null MethodInfo means a lookup failed. The method is queued only when Copies.Add reports
    /// it as new, so each method is audited once and call cycles terminate.
    /// </summary>
    private void Add(MethodInfo method) {
      if(method==null) throw new NotSupportedException("Missing native method.");
      if(policy.Copies.Add(method)) queue.Enqueue(method);
    }
    /// <summary>
    /// Checks each IL instruction of the unmodified method, recording writes and reads in the
    /// policy and queuing copyable callees.
    /// </summary>
    private void Audit(MethodInfo method) {
      foreach(CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(method)) {
        FieldInfo f=instruction.operand as FieldInfo;
        // A field store must target a field declared on an AI, character or Vector3 type; anything
        // else aborts construction.
        if(instruction.opcode==OpCodes.Stfld) {
          if(f.DeclaringType!=typeof(BaseAI) && f.DeclaringType!=typeof(MonsterAI) && f.DeclaringType!=typeof(Character) && f.DeclaringType!=typeof(Humanoid) && f.DeclaringType!=typeof(Vector3)) throw new NotSupportedException("Foreign native state write: "+f);
          policy.Writes.Add(f);
          // Vector3 stores act on struct locals, so they are recorded as writes but not kept as AI
          // or character state.
          if(f.DeclaringType!=typeof(Vector3)) state.Add(f);
        }
        string opcode=instruction.opcode.Name;
        // Covers every stind.* variant plus initobj and stobj. These are allowed only in methods
        // declared by BaseAI or Character, so such a store in a MonsterAI or Humanoid method
        // throws.
        if(opcode.StartsWith("stind.",StringComparison.Ordinal) || instruction.opcode==OpCodes.Initobj || instruction.opcode==OpCodes.Stobj) {
          if(method.DeclaringType!=typeof(BaseAI) && method.DeclaringType!=typeof(Character)) throw new NotSupportedException("Unaudited indirect write: "+method);
          policy.IndirectWrites.Add(method);
        }
        // Only instructions whose operand is a method (calls, newobj and similar) go on to the
        // dependency checks.
        MethodBase callee=instruction.operand as MethodBase;
        if(callee==null) continue;
        MethodInfo closed=callee as MethodInfo;
        // A replaced callee needs no review, since the adapter will be called instead.
        if(closed!=null && policy.Replacements.ContainsKey(closed)) continue;
        // Whitelisted reads are checked before copying, so MonsterAI.PheromoneFleeCheck and the
        // listed Character queries are recorded as reads, not copied.
        if(ReadOnly(callee)) {
          policy.Reads.Add(callee);
          continue;
        }
        // Any other method declared directly on these four types is pulled into the copy set.
        // Constructors are not MethodInfo and cannot take this path.
        if(closed!=null && (closed.DeclaringType==typeof(BaseAI) || closed.DeclaringType==typeof(MonsterAI) || closed.DeclaringType==typeof(Character) || closed.DeclaringType==typeof(Humanoid))) {
          Add(closed);
          continue;
        }
        // Every other callee, including constructors of non-whitelisted types, fails with the
        // calling method and the callee in the message.
        throw new NotSupportedException("Unreviewed native dependency: "+method.DeclaringType.Name+"."+method.Name+" -> "+callee.DeclaringType.FullName+"."+callee);
      }
    }
    /// <summary>
    /// Whitelist of calls copied code may make unchanged, decided by declaring type and name alone,
    /// so it admits every overload of a listed name.
    /// </summary>
    private static bool ReadOnly(MethodBase method) {
      Type type=method.DeclaringType; string name=method.Name;
      // All members of these math types are accepted, constructors included.
      if(type==typeof(Vector3) || type==typeof(Quaternion) || type==typeof(Mathf)) return true;
      if(type==typeof(Object)) return name=="op_Implicit" || name=="op_Equality" || name=="op_Inequality" || name=="get_name";
      if(type==typeof(Time)) return name=="get_time" || name=="get_fixedDeltaTime";
      if(type==typeof(UnityEngine.Random)) return name=="Range" || name=="get_value";
      if(type==typeof(Physics)) return name=="Raycast" || name=="SphereCast" || name=="RaycastNonAlloc" || name=="OverlapSphereNonAlloc";
      if(type==typeof(Component)) return name=="get_transform" || name=="GetComponentInParent";
      if(type==typeof(GameObject)) return name=="get_transform" || name=="GetComponent";
      if(type==typeof(Transform)) return name=="get_localScale";
      if(type==typeof(CapsuleCollider)) return name=="get_height" || name=="get_radius" || name=="get_center";
      if(type==typeof(Collider)) return name=="get_bounds";
      if(type==typeof(Bounds)) return name=="get_center";
      if(type==typeof(RaycastHit)) return name=="get_point" || name=="get_distance" || name=="get_collider";
      if(type==typeof(Rigidbody)) return name=="get_linearVelocity";
      if(type==typeof(ZNetView)) return name=="IsValid" || name=="GetZDO";
      if(type==typeof(ZDO)) return name=="GetBool" || name=="GetFloat" || name=="GetVec3" || name=="IsOwner";
      if(type==typeof(ZDOID)) return name=="IsNone";
      if(type==typeof(Pathfinding)) return name=="get_instance" || name=="GetPath" || name=="HavePath";
      if(type==typeof(ZoneSystem)) return name=="get_instance" || name=="GetGlobalKey" || name=="GetSolidHeight" || name=="IsLava";
      if(type==typeof(Game)) return name=="get_instance";
      if(type==typeof(EffectArea)) return name=="IsPointInsideNoMonsterArea" || name=="IsPointCloseToNoMonsterArea" || name=="IsPointInsideArea" || name=="GetRadius";
      if(type==typeof(EnvMan)) return name=="IsDay";
      if(type==typeof(RandEventSystem)) return name=="HaveActiveEvent" || name=="InEvent";
      if(type==typeof(ParticleMist)) return name=="IsMistBlocked" || name=="IsInMist";
      if(type==typeof(StaticTarget)) return name=="GetAllColliders" || name=="GetCenter" || name=="FindClosestPoint" || name=="IsPriorityTarget" || name=="IsRandomTarget";
      if(type==typeof(Player)) return name=="InCrownMode" || name=="InDebugFlyMode" || name=="InGhostMode";
      if(type==typeof(Attack)) return name=="IsDone";
      if(type==typeof(ItemDrop.ItemData)) return name=="IsWeapon";
      if(type==typeof(MonsterAI) && name=="PheromoneFleeCheck") return true;
      if(type==typeof(Character)) return name=="IsPlayer" || name=="IsDead" || name=="InGhostMode" || name=="GetStealthFactor" || name=="IsCrouching" || name=="InAttack" || name=="IsStaggering" || name=="IsSwimming" || name=="GetNoiseRange" || name=="GetTimeSinceLastAttack" || name=="InInterior" || name=="InLava" || name=="AboveOrInLava";
      if(type==typeof(string)) return name=="IsNullOrEmpty" || name=="op_Equality" || name=="get_Length" || name=="Concat" || name=="Format";
      if(type==typeof(Utils)) return name=="DistanceXZ" || name=="LengthXZ";
      // Matches any closed Dictionary type, but only its ContainsKey.
      if(type.IsGenericType && type.GetGenericTypeDefinition()==typeof(Dictionary<,>)) return name=="ContainsKey";
      if(type==typeof(List<Vector3>)) return name=="get_Count" || name=="get_Item" || name=="RemoveAt";
      if(type==typeof(List<Collider>)) return name=="Contains";
      // Clear and Add appear here for the item-data list type, alongside its read members.
      if(type==typeof(List<ItemDrop.ItemData>)) return name=="Clear" || name=="Add" || name=="get_Count" || name=="get_Item" || name=="GetEnumerator";
      if(type==typeof(List<ItemDrop.ItemData>.Enumerator)) return name=="get_Current" || name=="MoveNext";
      if(type==typeof(IDisposable)) return name=="Dispose";
      return false;
    }
  }
}
