/*
 * Harmony support for the building ownership loop. CyclePatch polls the controller before each
 * ZDOMan.ReleaseZDOS. Rewrite copies the IL, redirects ZDO.Persistent reads to a supplied
 * bool(ZDO) method, and routes the owner of the second SetOwner call through NativeOwnerTarget.
 */
using System; using System.Collections.Generic; using HarmonyLib; using UnityEngine;

namespace TooManyLags {
 [HarmonyPatch(typeof(ZDOMan),"ReleaseZDOS")] static class CyclePatch {
  [HarmonyPrefix] static void Prefix(){if(Plugin.Controller!=null)Plugin.Controller.Poll(Time.unscaledTime);}}

 static class OwnershipTranspiler { internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source,System.Reflection.MethodInfo replacement){
  System.Reflection.MethodInfo persistent=AccessTools.PropertyGetter(typeof(ZDO),"Persistent"),setOwner=AccessTools.Method(typeof(ZDO),"SetOwner",new[]{typeof(long)});
  System.Reflection.MethodInfo nativeTarget=replacement==null?null:AccessTools.Method(replacement.DeclaringType,"NativeOwnerTarget",new[]{typeof(ZDO),typeof(long)});
  // The combat owner setter is optional; when its type is absent, only ZDO.SetOwner calls are
  // counted.
  Type combatType=typeof(OwnershipTranspiler).Assembly.GetType(typeof(OwnershipTranspiler).Namespace+".ObberioCombatOwnership",false);
  System.Reflection.MethodInfo combatOwner=combatType==null?null:AccessTools.Method(combatType,"NativeSetOwner",new[]{typeof(ZDO),typeof(long)});
  List<CodeInstruction> result=new List<CodeInstruction>();int persistentReads=0,setOwnerReads=0,activeChecks=0;
  foreach(CodeInstruction sourceInstruction in source){
   CodeInstruction instruction=new CodeInstruction(sourceInstruction);System.Reflection.MethodInfo called=instruction.operand as System.Reflection.MethodInfo;
   if(called!=null&&(instruction.opcode==System.Reflection.Emit.OpCodes.Call||instruction.opcode==System.Reflection.Emit.OpCodes.Callvirt)){
    if(called.Equals(persistent)){persistentReads++;instruction.opcode=System.Reflection.Emit.OpCodes.Call;instruction.operand=replacement;}
    if(called.Equals(setOwner)||called.Equals(combatOwner)){
     setOwnerReads++;if(setOwnerReads==2){
      // The second owner assignment must load its owner with ldarg.2. Example: with the ZDO on the
      // stack, the inserted dup, then ldarg.2, then the NativeOwnerTarget call leave the ZDO and
      // the returned owner for SetOwner. Labels and blocks move to dup so jumps still land at the
      // start of that sequence.
      if(result.Count==0||result[result.Count-1].opcode!=System.Reflection.Emit.OpCodes.Ldarg_2||nativeTarget==null||nativeTarget.ReturnType!=typeof(long))throw new NotSupportedException("Native initial owner assignment changed.");
      CodeInstruction target=result[result.Count-1],dup=new CodeInstruction(System.Reflection.Emit.OpCodes.Dup);
      dup.labels.AddRange(target.labels);dup.blocks.AddRange(target.blocks);target.labels.Clear();target.blocks.Clear();
      result.Insert(result.Count-1,dup);
      result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,nativeTarget));
     }
    }
    if(called.DeclaringType==typeof(ZNetScene)&&called.Name=="InActiveArea")activeChecks++;
   }
   result.Add(instruction);
  }
  // Any change in the game method shows up here: it needs exactly one Persistent read, two owner
  // assignments and two InActiveArea checks, or the install fails with NotSupportedException.
  if(persistentReads!=1||setOwnerReads!=2||activeChecks!=2||replacement==null||replacement.ReturnType!=typeof(bool)||replacement.GetParameters().Length!=1||replacement.GetParameters()[0].ParameterType!=typeof(ZDO))throw new NotSupportedException("Native building ownership loop changed; feature not installed.");
  return result;}
}}
