/*
 * Throttles a repeating check to one run per Interval seconds, with the interval clamped between a
 * minimum and 5 seconds and NaN or infinite values replaced by 0.05.
 */
using System; using BepInEx.Configuration;
namespace TooManyLags {
 internal sealed class OwnershipCadence {
  float next,previous;bool started;
  internal float Interval{get;private set;}
  internal OwnershipCadence(float interval,float minimum=0.05f){Configure(interval,minimum);}
  internal void Configure(float interval,float minimum=0.05f){Interval=float.IsNaN(interval)||float.IsInfinity(interval)?.05f:Math.Max(minimum,Math.Min(5f,interval));started=false;}
  internal void Request(){next=float.NegativeInfinity;}
  internal bool Due(float now){
   if(float.IsNaN(now)||float.IsInfinity(now))return false;
   // A clock that runs backwards counts as due, and Request makes the next check due.
   bool due=!started||now<previous||now>=next;previous=now;
   if(due){started=true;next=now+Interval;}
   return due;}
 }
}
