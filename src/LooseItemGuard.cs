/*
 * Decides whether a dropped item may be mid-pickup locally: a pending pickup or eat invocation
 * counts, and so does an auto-pickup item in the local player's pickup range while native
 * auto-pickup is on, read through delegates built in Native.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class LooseItemGuard
    {
        internal static bool Busy(ItemDrop item)
        {
            if (!item) return false;
            if (item.IsInvoking("PickupUpdate") || item.IsInvoking("EatUpdate")) return true;
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || !item.m_autoPickup || item.IsPiece() || !Native.Enabled()) return false;
            float range = Native.Range(player);
            // A NaN, infinite or negative range cannot be compared, so the item is treated as
            // busy.
            if (float.IsNaN(range) || float.IsInfinity(range) || range < 0) return true;
            Vector3 eye = player.transform.position; eye.y += 1f;
            // Distance is measured from one unit above the player's position; with range 2 an item
            // counts when its squared distance is at most 4.
            return (item.transform.position - eye).sqrMagnitude <= range * range;
        }
        internal static bool Busy(ZNetView view) { return view && Busy(view.GetComponent<ItemDrop>()); }
        private static class Native
        {
            private static Func<bool> EnableReader()
            {
                FieldInfo field = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
                // Throwing here fails Native's static initializer, so the first Busy call that
                // reaches Native.Enabled throws instead.
                if (field == null || !field.IsStatic || field.FieldType != typeof(bool)) throw new NotSupportedException("Native automatic item pickup setting changed.");
                DynamicMethod method = new DynamicMethod("TML_AutoPickupEnabled",typeof(bool),Type.EmptyTypes,typeof(LooseItemGuard).Module,true);
                ILGenerator il = method.GetILGenerator(); il.Emit(OpCodes.Ldsfld,field); il.Emit(OpCodes.Ret);
                return (Func<bool>)method.CreateDelegate(typeof(Func<bool>));
            }
            internal static readonly Func<Player,float> Range = FieldReader.Create<Player,float>(AccessTools.Field(typeof(Player), "m_autoPickupRange"));
            internal static readonly Func<bool> Enabled = EnableReader();
        }
    }
}
