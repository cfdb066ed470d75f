/*
 * Removes items that ItemRules blocks. Harmony postfixes strip them from the shop's candidate
 * lists and from the purchased items. A prefix on ItemSpawnApply skips spawning a blocked prefab.
 * A prefix on ItemAttributes.Start deactivates a blocked item that is already present and, on the
 * master client or in single player, destroys it one frame later.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoPvp;

[HarmonyPatch]
internal static class EquipmentPolicy
{
    /// <summary>
    /// A null or destroyed item is never blocked.
    /// </summary>
    internal static bool Blocked(Item item) => item && ItemRules.Blocked(
        item.itemType.ToString(), item.name, item.prefab?.ResourcePath);

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    [HarmonyPostfix]
    private static void Shop(ShopManager __instance)
    {
        Filter(__instance.potentialItems);
        Filter(__instance.potentialItemConsumables);
        Filter(__instance.potentialItemUpgrades);
        Filter(__instance.potentialItemHealthPacks);
        // Secret items are kept per key, so each list in the dictionary is filtered.
        foreach (var secret in __instance.potentialSecretItems.Values) Filter(secret);
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
    [HarmonyPostfix]
    private static void Truck(ItemManager __instance) => Filter(__instance.purchasedItems);

    private static void Filter(List<Item> items) => items.RemoveAll(Blocked);

    [HarmonyPatch(typeof(PunManager), "ItemSpawnApply")]
    [HarmonyPrefix]
    private static bool Spawn(object __0)
    {
        var prefab = NativeActions.Read<PrefabRef>(__0, "prefab", null);
        // If the prefab cannot be read or is invalid, the native spawn runs unchanged.
        if (prefab == null || !prefab.IsValid()) return true;
        var root = prefab.Prefab;
        var attributes = root ? root.GetComponentInChildren<ItemAttributes>(true) : null;
        // Returning false skips the native spawn. Prefabs without ItemAttributes are always
        // spawned.
        return !attributes || !Blocked(attributes.item);
    }

    [HarmonyPatch(typeof(ItemAttributes), "Start")]
    [HarmonyPrefix]
    private static bool Existing(ItemAttributes __instance)
    {
        if (!Blocked(__instance.item)) return true;
        __instance.gameObject.SetActive(false);
        if (SemiFunc.IsMasterClientOrSingleplayer() && Plugin.Instance)
            Plugin.Instance.StartCoroutine(Remove(__instance.gameObject));
        // Returning false skips the native Start for the deactivated item.
        return false;
    }

    private static IEnumerator Remove(GameObject item)
    {
        // Removal waits one frame instead of destroying the object inside Start.
        yield return null;
        if (!item) yield break;
        var view = item.GetComponent<PhotonView>();
        // Networked objects are destroyed through Photon, and only by the master client. Objects
        // that are not networked are destroyed locally.
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
        {
            if (PhotonNetwork.IsMasterClient)
                PhotonNetwork.Destroy(view.gameObject);
        }
        else
            UnityEngine.Object.Destroy(item);
    }
}
