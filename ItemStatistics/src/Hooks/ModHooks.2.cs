/*
 * Adds statistics from this mod's tracked inventory to another plugin's item-picker tooltips.
 * LookingGlass_CreateModified copies that plugin's CreateToolTip with an extra TrackedInventory
 * parameter, splices AppendStatistics in before SetContent, and stores the copy. It then hooks
 * PickupPickerPanel so the panel fetches the TrackedInventory beside its Inventory and calls the
 * copy instead. The copy is generated before that hook is registered, because the hook writes it
 * in as the call target.
 */
#pragma warning disable HAA0603
using BepInEx;
using BepInEx.Bootstrap;
using Lanrania;
using ItemStatistics.Components;
using ItemStatistics.Utilities;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Mono.Cecil;
using MonoMod.Utils;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using RoR2.UI;

namespace ItemStatistics.Hooks
{
    [Hook]
    static class ModHooks
    {
        /// <summary>
        /// Holds the generated copy of CreateToolTip. It stays null when the plugin is absent, and
        /// then the panel hook is never registered.
        /// </summary>
        static MethodInfo modifiedLGCreateToolip;

        [Hook]
        static void LookingGlass_CreateModified()
        {
            PluginInfo plugin;
            try
            {
                // If the plugin is missing, or reading the plugin table throws, setup ends and
                // tooltips are left unchanged.
                if (!Chainloader.PluginInfos.TryGetValue("droppod.lookingglass", out plugin))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            var lookingGlassCommandItemCountClass = plugin.Instance.GetType().Assembly.GetType("LookingGlass.CommandItemCount.CommandItemCountClass");

            using (var dmd = new DynamicMethodDefinition(HookManager.GetMethod(lookingGlassCommandItemCountClass, "CreateToolTip")))
            {
                var paramTrackedInventory = new ParameterDefinition("trackedInventory", Mono.Cecil.ParameterAttributes.None, dmd.Module.ImportReference(typeof(TrackedInventory)));

                // The new parameter comes last, so callers push the TrackedInventory after all the
                // original arguments.
                dmd.Definition.Parameters.Add(paramTrackedInventory);
                dmd.RemoveOriginalMethod();

                using var il = new ILContext(dmd.Definition);
                var c = new ILCursor(il);

                // At SetContent the TooltipContent is on top of the stack. The delegate takes it
                // and the two values pushed next, then returns a content value, so SetContent sees
                // the same stack shape.
                _ = c.GotoNext(MoveType.AfterLabel,
                    a => a.MatchCallOrCallvirt<TooltipProvider>(nameof(TooltipProvider.SetContent)));

                // First throws if no original parameter has a type named PickupDef.
                c.Emit(OpCodes.Ldarg, dmd.Definition.Parameters.First(a => a.ParameterType.Name == "PickupDef"));
                c.Emit(OpCodes.Ldarg, paramTrackedInventory);
                c.EmitDelegate<Func<TooltipContent, PickupDef, TrackedInventory, TooltipContent>>(AppendStatistics);

                modifiedLGCreateToolip = dmd.Generate();
            }

            HookManager.Hook(lookingGlassCommandItemCountClass, "PickupPickerPanel", InsertInventory_IL_CommandItemCountClass_PickupPickerPanel);
        }

        static void InsertInventory_IL_CommandItemCountClass_PickupPickerPanel(ILContext il)
        {
            var c = new ILCursor(il);

            var inventoryIndex = il.Body.Variables.First(a => a.VariableType.Name == "Inventory").Index;

            if (c.TryGotoNext(MoveType.After,
                a => a.MatchStloc(inventoryIndex)))
            {
                // This runs right after the Inventory local is stored, so the TrackedInventory
                // component is looked up on the same inventory the panel uses.
                var numToken = c.AddNewVariable<TrackedInventory>();
                c.Emit(OpCodes.Ldloc, inventoryIndex);
                c.Emit(OpCodes.Call, ILExtensions.MakeGenericGetComponentC<TrackedInventory>());
                c.Emit(OpCodes.Stloc, numToken);

                if (c.TryGotoNext(MoveType.AfterLabel,
                    a => a.MatchCallOrCallvirt("LookingGlass.CommandItemCount.CommandItemCountClass", "CreateToolTip")))
                {
                    // The push sits just before the call, which fills the extra last parameter,
                    // and the call is then redirected to the copy.
                    c.Emit(OpCodes.Ldloc, numToken);
                    c.Next.Operand = modifiedLGCreateToolip;
                }
                else
                {
                    log.LogErrorCaller(c, "CreateToolTip");
                }
            }
            else
            {
                log.LogErrorCaller(c, nameof(inventoryIndex));
            }
        }

        static TooltipContent AppendStatistics(TooltipContent content, PickupDef pickupDef, TrackedInventory trackedInventory)
        {
            Index index;
            // An item index takes precedence over an equipment index, and a pickup with neither
            // returns the content untouched.
            if (pickupDef.itemIndex != ItemIndex.None)
            {
                index = (Index)pickupDef.itemIndex;
            }
            else if (pickupDef.equipmentIndex != EquipmentIndex.None)
            {
                index = (Index)pickupDef.equipmentIndex;
            }
            else
            {
                return content;
            }

            // A null trackedInventory gives a null tooltip, so nothing is appended.
            var tooltip = trackedInventory?.GetTrackerTooltip(index);
            if (!string.IsNullOrEmpty(tooltip))
            {
                // With no override text set, the localized body is copied in first, so the
                // statistics follow the normal description instead of replacing it.
                if (string.IsNullOrEmpty(content.overrideBodyText) && content.bodyToken != null)
                {
                    content.overrideBodyText = Language.GetString(content.bodyToken);
                }

                content.overrideBodyText += $"\n\n{tooltip}";
            }

            return content;
        }
    }
}
