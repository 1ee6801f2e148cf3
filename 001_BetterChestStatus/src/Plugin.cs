/*
 * Adds a fullness status to container hover text by rewriting Container.GetHoverText when the
 * plugin loads. Awake applies the Harmony patches. The transpiler finds where the method stores
 * this.m_name into local 0 and splices in a call to AddStatus, so that local holds the name plus a
 * suffix. OnDestroy removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace BetterChestStatus
{
    [BepInPlugin(PluginId, "Better Chest Status", "0.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "local.bettercheststatus";

        private Harmony harmony;

        private void Awake()
        {
            // Hover text runs for every container inspected. Patch defensively so a
            // Unity/Valheim update only breaks hover text, not Plugin.Awake.
            harmony = new Harmony(PluginId);
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Better Chest Status loaded.");
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Logger.LogError("Better Chest Status disabled: incompatible hover text IL. " + exception);
            }
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class HoverText
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>();
                foreach (CodeInstruction instruction in instructions) code.Add(new CodeInstruction(instruction));

                FieldInfo name = AccessTools.Field(typeof(Container), "m_name");
                MethodInfo addStatus = AccessTools.Method(typeof(Plugin), "AddStatus");
                int assignment = -1;
                int hits = 0;
                int empty = 0;

                for (int i = 0; i < code.Count; i++)
                {
                    if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, " ( $piece_container_empty )")) empty++;

                    // This matches ldarg_0, ldfld m_name, stloc_0. The bounds check keeps both
                    // neighbouring instructions in range.
                    if (i > 0 && i + 1 < code.Count
                        && code[i - 1].opcode == OpCodes.Ldarg_0
                        && code[i].LoadsField(name, false)
                        && code[i + 1].opcode == OpCodes.Stloc_0)
                    {
                        assignment = i;
                        hits++;
                    }
                }

                // Any count other than one of each means the IL has an unexpected shape. The throw
                // lands in Awake's catch, which unpatches.
                if (hits != 1 || empty != 1)
                    throw new InvalidOperationException("Expected one nonempty name assignment and one vanilla EMPTY marker.");

                // After the ldfld, the stack holds the name and then the container, matching
                // AddStatus(name, container). Its returned string is what stloc_0 stores.
                code.InsertRange(assignment + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, addStatus)
                });
                return code;
            }
        }

        private static string AddStatus(string name, Container container)
        {
            Inventory inventory = container.GetInventory();
            // A null inventory or any free slot keeps the plain name, so a status appears only
            // when every slot is taken.
            if (inventory == null || inventory.HaveEmptySlot()) return name;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items.Count == 0) return name;

            // With no free slot, one stack below its max (e.g. 30 of 50) gives NO SLOTS. FULL
            // needs every stack at max.
            foreach (ItemDrop.ItemData item in items)
                if (item.m_stack < item.m_shared.m_maxStackSize) return name + " ( NO SLOTS )";

            return name + " ( FULL )";
        }
    }
}
