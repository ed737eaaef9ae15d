/*
 * Links to an optional storage assembly entirely through reflection. Resolve looks up one
 * component type, a storage field and three methods, and the public members use them to read or
 * empty the local player's storage and to test whether an item is a money bag. Every public member
 * returns 0 or false instead of throwing when a piece is missing or a reflected call fails, so
 * callers never need to check for the assembly first.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Huissier
{
    // Soft dependency on InternalRevenueStorage (its archives / money bag).
    // Everything is resolved by reflection here, so the mod loads and works
    // perfectly well without it installed.
    internal static class IRSBridge
    {
        /// <summary>
        /// Set before the lookup starts, so Resolve runs at most once per session and a failed or
        /// partial lookup stays cached.
        /// </summary>
        private static bool resolved;
        private static Type compType;
        private static FieldInfo storageField;     // StorageComponent.StorageManager
        private static MethodInfo totalValue;      // StorageManager.GetTotalStorageValue()
        private static MethodInfo dropAll;         // StorageManager.DropAllAsMoneyBag()
        private static MethodInfo isMoneyBag;      // MoneyBagManager.IsMoneyBag(ValuableObject)

        /// <summary>
        /// Needs only the type, the field and the value method; dropAll and isMoneyBag are checked
        /// separately by the members that use them.
        /// </summary>
        public static bool Available { get { Resolve(); return compType != null && storageField != null && totalValue != null; } }

        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            try
            {
                // Matches assemblies by simple name, and each type or member found is null-checked
                // before the next lookup uses it.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "InternalRevenueStorage") continue;
                    compType = a.GetType("InternalRevenueStorage.Components.StorageComponent");
                    var smType = a.GetType("InternalRevenueStorage.Managers.StorageManager");
                    var mbType = a.GetType("InternalRevenueStorage.Managers.MoneyBagManager");
                    if (compType != null) storageField = compType.GetField("StorageManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (smType != null)
                    {
                        totalValue = smType.GetMethod("GetTotalStorageValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        dropAll = smType.GetMethod("DropAllAsMoneyBag", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                    if (mbType != null)
                        isMoneyBag = mbType.GetMethod("IsMoneyBag", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("IRS bridge: " + e.Message); compType = null; }
        }

        /// <summary>
        /// Returns the storage object held by the component on the local PlayerController. Returns
        /// null when the bridge is unavailable, there is no local player, or the player has no such
        /// component.
        /// </summary>
        private static object LocalStorage()
        {
            if (!Available || PlayerController.instance == null) return null;
            var comp = PlayerController.instance.GetComponent(compType);
            if (!comp) return null;
            return storageField.GetValue(comp);
        }

        public static int LocalBagValue()
        {
            try { var sm = LocalStorage(); return sm == null ? 0 : (int)totalValue.Invoke(sm, null); }
            catch { return 0; }
        }

        // "Saisie de sac" - whole storage -> one IRS money bag dumped at your feet.
        public static bool DropLocalBag()
        {
            try
            {
                var sm = LocalStorage();
                if (sm == null || dropAll == null) return false;
                // An empty storage counts as nothing to seize, so a value of 0 or less returns
                // false without dropping a bag.
                if ((int)totalValue.Invoke(sm, null) <= 0) return false;
                dropAll.Invoke(sm, null);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("IRS bag drop failed: " + e.Message);
                return false;
            }
        }

        public static bool IsMoneyBag(ValuableObject v)
        {
            if (!v || isMoneyBag == null) return false;
            // Any failure, including an exception from the reflected call, reads as not a money
            // bag.
            try { return (bool)isMoneyBag.Invoke(null, new object[] { v }); } catch { return false; }
        }
    }
}
