using System.Collections.Generic;
using System.Reflection;
using Solrenia.FieldArtillery;
using HarmonyLib;

namespace DvergrQuartermaster;

/// <summary>Cargo slots with the exact command-strip rhythm; pick-until-empty is free.</summary>
internal static class ExpeditionCargoLayout
{
    /// <summary>
    /// Only containers that NomadLongship.IsCargo accepts get this layout.
    /// </summary>
    private static readonly ContainerGridLayout Layout = new(NomadLongship.IsCargo, true);

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class ResizeCargoPanel
    {
        private static void Prefix(InventoryGui __instance, Container ___m_currentContainer) =>
            Layout.BeforeUpdate(__instance, ___m_currentContainer);
        private static void Postfix(InventoryGui __instance, Container ___m_currentContainer) =>
            Layout.ShowAllRows(__instance, ___m_currentContainer);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static class RestorePanel
    {
        /// <summary>
        /// Reset on every open, so a cargo layout never carries over to another container.
        /// </summary>
        private static void Prefix(InventoryGui __instance) => Layout.Clear(__instance);
    }

    [HarmonyPatch]
    private static class CloseCargoPanel
    {
        /// <summary>
        /// Both ways of closing the panel reset the layout.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.CloseContainer));
        }

        private static void Postfix(InventoryGui __instance) => Layout.Clear(__instance);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class RequirePaidShip
    {
        /// <summary>
        /// Returning false skips the stock Interact. Non-players and non-cargo containers always
        /// pass; a player opening cargo must pass AllowInteraction.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character) =>
            character is not Player player || !NomadLongship.IsCargo(__instance) ||
            DvergrBuildInvestment.AllowInteraction(__instance.gameObject, player);
    }
}
