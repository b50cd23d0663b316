using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags;
