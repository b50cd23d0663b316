/*
 * Reports an object's category as a number: 8 for tamed and 16 for untamed near non-player
 * creatures, 32 for loose items, 2 for static buildings, 4 for physics objects, 1 for other
 * classified kinds, and 0 otherwise; Phase always returns -1.
 */
using System; using HarmonyLib; using UnityEngine;

namespace TooManyLags {
 public static class OwnerDebugApi {
  public static int Category(ZNetView view){
   if(!view||!view.IsValid())return 0;Character character=view.GetComponent<Character>();
   if(character)return !(character is Player)&&!view.m_distant?(character.IsTamed()?8:16):0;
   Kinds kind=ObjectCatalog.Classify(view.gameObject);if(kind==Kinds.None||kind==Kinds.WorldMarkers)return 0;
   if(kind==Kinds.LooseItems)return 32;if(kind==Kinds.StaticBuildings)return 2;if(kind==Kinds.PhysicsObjects)return 4;return 1;}
  public static int Phase(ZDO data){return -1;}}
}
