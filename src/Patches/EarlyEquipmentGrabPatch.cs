using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SimpleLobby.Patches
{
    /// <summary>
    /// Whitelist perk: a whitelisted player may grab equipment before the game
    /// starts.
    ///
    /// The grab request (BeginGrabObject) and the hover tooltip
    /// (SetHoverTipAndCurrentInteractTrigger) both read
    /// Item.canBeGrabbedBeforeGameStart; every such read is redirected to
    /// WhitelistPerks.CanGrabBeforeStart, which receives the same Item.
    /// </summary>
    [HarmonyPatch]
    internal static class EarlyEquipmentGrabPatch
    {
        /// <summary>
        /// If the field or method is not found these are null, LoadsField matches nothing, and the
        /// transpiler logs that nothing was redirected.
        /// </summary>
        static readonly FieldInfo Flag = AccessTools.Field(typeof(Item), "canBeGrabbedBeforeGameStart");
        static readonly MethodInfo Check = AccessTools.Method(
            typeof(SimpleLobby.Features.WhitelistPerks),
            nameof(SimpleLobby.Features.WhitelistPerks.CanGrabBeforeStart));

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(GameNetcodeStuff.PlayerControllerB), "BeginGrabObject");
            yield return AccessTools.Method(
                typeof(GameNetcodeStuff.PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
        }

        // every canBeGrabbedBeforeGameStart load becomes a call that takes the
        // same Item off the stack
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // counts REDIRECTED READS, not matches
            int hits = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.LoadsField(Flag))
                {
                    // CanGrabBeforeStart has to take an Item and return a bool, because it
                    // replaces an ldfld that popped the Item and pushed the flag.
                    CodeInstruction redirect = new CodeInstruction(OpCodes.Call, Check);

                    // labels and exception blocks move onto the call, so jumps
                    // that landed on the load still land here
                    redirect.labels.AddRange(instruction.labels);
                    redirect.blocks.AddRange(instruction.blocks);

                    hits++;
                    yield return redirect;
                    continue;
                }

                yield return instruction;
            }

            // Harmony accepts a transpiler that changed nothing, so say so
            if (hits == 0)
            {
                Plugin.Logger.LogWarning(
                    "[EarlyEquipmentGrabPatch] no canBeGrabbedBeforeGameStart read in "
                    + $"{original?.Name}; pre-start equipment allowance inactive there.");
                // The instructions were all yielded already, so yield break only skips the debug
                // line.
                yield break;
            }

            Plugin.Logger.LogDebug(
                $"[EarlyEquipmentGrabPatch] {original?.Name}: {hits} read(s) redirected.");
        }
    }
}
