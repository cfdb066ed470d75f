/*
 * Decides from an item's type, asset name and prefab path whether the PvP item filter removes it.
 * Grenades are always allowed, staff launchers are exempt, and guns, launchers, cart cannons, cart
 * lasers and non-inflatable melee hammers are blocked.
 */
using System;

namespace RepoPvp;

internal static class ItemRules
{
    internal static bool Blocked(string type, string asset, string prefab)
    {
        if (type == "grenade") return false;
        // Spaces, underscores and hyphens are removed before matching, so "Cart Cannon" and
        // "cart_cannon" both match "cartcannon", ignoring case.
        var compact = (asset + " " + prefab).Replace(" ", "").Replace("_", "").Replace("-", "");
        if (type == "launcher" && compact.IndexOf("staff", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return type == "gun" || type == "launcher" ||
               compact.IndexOf("cartcannon", StringComparison.OrdinalIgnoreCase) >= 0 ||
               compact.IndexOf("cartlaser", StringComparison.OrdinalIgnoreCase) >= 0 ||
               (type == "melee" && compact.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0 && compact.IndexOf("inflatablehammer", StringComparison.OrdinalIgnoreCase) < 0);
    }
}
