/*
 * Gives expedition cargo containers a panel layout that shows all their rows, and lets a player
 * open that cargo only once AllowInteraction permits it. One shared ContainerGridLayout, built
 * around NomadLongship.IsCargo, runs before and after each container update. It is cleared when
 * the inventory panel is shown, hidden or its container closed, so the layout does not carry over
 * to other containers.
 */
using System.Collections.Generic;
using System.Reflection;
using Solrenia.FieldArtillery;
using HarmonyLib;

namespace DvergrQuartermaster
{
    internal static class ExpeditionCargoLayout
    {
        private static readonly ContainerGridLayout Layout = new ContainerGridLayout(NomadLongship.IsCargo, true);

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class ResizeCargoPanel
        {
            private static void Prefix(InventoryGui __instance, Container ___m_currentContainer) => Layout.BeforeUpdate(__instance, ___m_currentContainer);
            private static void Postfix(InventoryGui __instance, Container ___m_currentContainer) => Layout.ShowAllRows(__instance, ___m_currentContainer);
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class RestorePanel
        {
            private static void Prefix(InventoryGui __instance) => Layout.Clear(__instance);
        }

        [HarmonyPatch]
        private static class CloseCargoPanel
        {
            /// <summary>
            /// Both Hide and CloseContainer get the same clearing postfix.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InventoryGui), "Hide");
                yield return AccessTools.Method(typeof(InventoryGui), "CloseContainer");
            }

            private static void Postfix(InventoryGui __instance) => Layout.Clear(__instance);
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class RequirePaidShip
        {
            /// <summary>
            /// Returning false cancels Interact. Non-players and non-cargo containers always pass;
            /// only a player opening cargo is checked.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character) => !(character is Player player) ||
                                                                                    !NomadLongship.IsCargo(__instance) ||
                                                                                    DvergrBuildInvestment.AllowInteraction(__instance.gameObject, player);
        }
    }
}
