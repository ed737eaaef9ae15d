// Stand-in for the InternalRevenueStorage add-on: a player's stored items, and their drop as one
// money bag at the player's feet.
using System.Collections.Generic;
using UnityEngine;

namespace InternalRevenueStorage.Components
{
    /// Sits on the local PlayerController.
    public class StorageComponent : MonoBehaviour
    {
        public Managers.StorageManager StorageManager = new Managers.StorageManager();
    }
}

namespace InternalRevenueStorage.Managers
{
    public class StorageManager
    {
        /// The values of the stored items.
        public List<int> Stored = new List<int>();

        public int GetTotalStorageValue()
        {
            int total = 0;
            foreach (var v in Stored) total += v;
            return total;
        }

        /// The whole storage becomes one money bag at the local player's feet; the storage is emptied.
        public void DropAllAsMoneyBag()
        {
            int total = GetTotalStorageValue();
            if (total <= 0 || !PlayerAvatar.instance) return;
            Stored.Clear();
            var t = PlayerAvatar.instance.transform;
            MoneyBagManager.Bags.Add(ValuableObject.Create("Money Bag", total, t.position + t.forward * 0.4f + Vector3.up * 0.2f));
        }
    }

    public static class MoneyBagManager
    {
        internal static readonly HashSet<ValuableObject> Bags = new HashSet<ValuableObject>();
        public static bool IsMoneyBag(ValuableObject valuable) => Bags.Contains(valuable);
    }
}
