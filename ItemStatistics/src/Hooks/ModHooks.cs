/*
 * Adds item statistics to the LookingGlass item picker tooltips when that plugin is loaded.
 * LookingGlass_CreateModified builds a copy of CreateToolTip that takes an extra TrackedInventory
 * argument. The copy runs AppendStatistics on the tooltip content just before that content is
 * handed to SetContent. It then hooks PickupPickerPanel so the panel reads the TrackedInventory
 * component next to its inventory and calls the copy instead of the original. The copy is
 * generated before that hook is registered, because the hook writes the copy in as a call target.
 */
using Lanrania;
using ItemStatistics.Components;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using RoR2.UI;
using System;
using System.Linq;
using System.Reflection;

namespace ItemStatistics.Hooks;

// hooks into other mods to show statistics in their tooltips
#pragma warning disable IDE0060 // Remove unused parameter
[Hook]
static class ModHooks
{
    /// <summary>
    /// Set once the copy of CreateToolTip is generated; the PickupPickerPanel hook uses it as the
    /// new call target, so that hook is only registered after this is filled.
    /// </summary>
    static MethodInfo modifiedLGCreateTooltip;

    [Hook]
    static void LookingGlass_CreateModified()
    {
        BepInEx.PluginInfo info;
        // Any failure while reading the loaded plugin table is treated as if LookingGlass were
        // absent, which leaves every tooltip unchanged.
        try
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("droppod.lookingglass", out info))
                return;
        }
        catch { return; } // this should never happen, but just in case

        var commandItemCountType = info.Instance.GetType().Assembly.GetType("LookingGlass.CommandItemCount.CommandItemCountClass");
        using (var dmd = new DynamicMethodDefinition(HookManager.GetMethod(commandItemCountType, "CreateToolTip")))
        {
            // append TrackedInventory to the original methods
            var inventoryParam = new ParameterDefinition("trackedInventory", default, dmd.Module.ImportReference(typeof(TrackedInventory)));
            // The new parameter comes last, so callers push it after all of the original
            // arguments.
            dmd.Definition.Parameters.Add(inventoryParam);

            dmd.RemoveOriginalMethod();

            // apply IL modifier directly as detours can't replace real methods
            using (var il = new ILContext(dmd.Definition))
            {
                var c = new ILCursor(il);

                // At SetContent the tooltip content is on top of the stack. The delegate takes it
                // plus the two values pushed next and returns a content value, so SetContent still
                // sees the same stack shape.
                c.GotoNext(MoveType.AfterLabel, a => a.MatchCallOrCallvirt<TooltipProvider>("SetContent"));
                c.Emit(OpCodes.Ldarg, dmd.Definition.Parameters.First(a => a.ParameterType.Name == "PickupDef")); // pass PickupDef to delegate
                c.Emit(OpCodes.Ldarg, inventoryParam); // pass TrackedInventory to delegate
                c.EmitDelegate<Func<TooltipContent, PickupDef, TrackedInventory, TooltipContent>>(AppendStatistics); // call the delegate

                modifiedLGCreateTooltip = dmd.Generate();
            }
        }

        HookManager.Hook(commandItemCountType, "PickupPickerPanel", InsertInventory_IL_CommandItemCountClass_PickupPickerPanel);
    }
    static void InsertInventory_IL_CommandItemCountClass_PickupPickerPanel(ILContext il)
    {
        var c = new ILCursor(il);

        // First throws if the method has no local of type Inventory.
        var inventoryIndex = il.Body.Variables.First(a => a.VariableType.Name == "Inventory").Index;

        if (!c.TryGotoNext(MoveType.After, a => a.MatchStloc(inventoryIndex)))
        {
            log.LogErrorCaller(c, "inventoryIndex");
            return;
        }

        // add a variable for TrackedInventory
        var trackedInv = c.AddNewVariable<TrackedInventory>();
        // This runs right after the inventory local is stored, so the lookup uses the same
        // inventory the panel uses; AppendStatistics reads the result with ?. and skips the
        // statistics when it is null.
        c.Emit(OpCodes.Ldloc, inventoryIndex); // push inventory
        c.Emit(OpCodes.Call, ILExtensions.MakeGenericGetComponentC<TrackedInventory>()); // call gameObject.GetComponent<TrackedInventory>
        c.Emit(OpCodes.Stloc, trackedInv); // set the new variable's value

        if (!c.TryGotoNext(MoveType.AfterLabel, a => a.MatchCallOrCallvirt("LookingGlass.CommandItemCount.CommandItemCountClass", "CreateToolTip")))
        {
            log.LogErrorCaller(c, "CreateToolTip");
            return;
        }

        // use modified create tooltip method
        c.Emit(OpCodes.Ldloc, trackedInv);
        // The trackedInventory push sits just before the call, matching the extra last parameter,
        // and the call itself is redirected to the generated copy.
        c.Next.Operand = modifiedLGCreateTooltip;
    }

    static TooltipContent AppendStatistics(TooltipContent content, PickupDef pickupDef, TrackedInventory trackedInventory)
    {
        // An item index takes precedence over an equipment index; a pickup with neither returns
        // the content untouched.
        Index indexValue;
        if (pickupDef.itemIndex != ItemIndex.None)
        {
            indexValue = (Index)pickupDef.itemIndex;
        }
        else if (pickupDef.equipmentIndex != EquipmentIndex.None)
        {
            indexValue = (Index)pickupDef.equipmentIndex;
        }
        else
        {
            return content;
        }
        var tooltip = trackedInventory?.GetTrackerTooltip(indexValue);
        if(!string.IsNullOrEmpty(tooltip))
        {
            // When no override text is set, the localized body is copied in first, so appending
            // keeps the normal description instead of showing only the statistics.
            if (string.IsNullOrEmpty(content.overrideBodyText) && content.bodyToken != null)
                content.overrideBodyText = Language.GetString(content.bodyToken);

            content.overrideBodyText += "\n\n" + tooltip;
        }

        return content;
    }
}
#pragma warning restore IDE0060 // Remove unused parameter
