/*
 * Works out which Toolbot weapon slot a hit came from by adding a DamageSource flag to its damage.
 * The component is attached to the Toolbot body prefab, and DoSetup must run first so the retool
 * skill definition is loaded. With the retool special equipped, the slot comes from the current
 * stance. Otherwise, the primary state's hand or the Secondary flag decides whether Special is
 * added.
 */
using Lanrania;

using UnityEngine;

namespace ItemStatistics.Components
{
    /// <summary>
    /// Track whether the current stance state is Left or Right
    /// </summary>
    public class ToolbotStance : MonoBehaviour
    {
        /// <summary>
        /// Null until the addressable load completes. Until then, no special skill matches it.
        /// </summary>
        static RoR2.Skills.SkillDef retoolDef;

        RoR2.EntityStateMachine stanceStateMachine;

        internal static void DoSetup()
        {
            Utilities.AddressableAddComp<ToolbotStance>("RoR2/Base/Toolbot/ToolbotBody.prefab");
            Utilities.DoAddressable<RoR2.Skills.SkillDef>("RoR2/Base/Toolbot/ToolbotBodySwap.asset",
                a =>
                {
                    retoolDef = a;
                });
        }

        public static RoR2.DamageTypeCombo ModifyDamageCombo(RoR2.DamageTypeCombo combo,
            EntityStates.BaseState state)
        {
            combo.damageSource = ModifyDamageSource(combo.damageSource, state);
            return combo;
        }

        /// <summary>
        /// Flags are only ever added with OR, never removed. Without retool, any hit that already
        /// has Secondary also gets Special.
        /// </summary>
        public static RoR2.DamageSource ModifyDamageSource(RoR2.DamageSource damageSource, 
            EntityStates.BaseState state)
        {
            if (state.skillLocator.special.skillDef == retoolDef)
                return damageSource | state.GetComponent<ToolbotStance>().GetRetoolSlot();

            if ((damageSource & RoR2.DamageSource.Secondary) > 0)
                return damageSource | RoR2.DamageSource.Special;

            return damageSource;
        }

        /// <summary>
        /// Without retool, the state must implement IToolbotPrimarySkillState. Hand 1 maps to
        /// Special, -1 and 0 map to NoneSpecified, and any other value is logged.
        /// </summary>
        public static RoR2.DamageSource GetDamageSource(EntityStates.BaseState state)
        {
            if(state.skillLocator.special.skillDef == retoolDef)
                return state.GetComponent<ToolbotStance>().GetRetoolSlot();

            return ((EntityStates.Toolbot.IToolbotPrimarySkillState)state).currentHand switch
            {
                -1 => RoR2.DamageSource.NoneSpecified,
                0 => RoR2.DamageSource.NoneSpecified,
                1 => RoR2.DamageSource.Special,
                { } hand => LogReturn(hand),
            };

            RoR2.DamageSource LogReturn(int hand)
            {
                log.warning("Unknown special skill hand state for ToolBot: " + hand);
                return RoR2.DamageSource.NoneSpecified;
            }
        }

        /// <summary>
        /// The "Stance" state machine is found by name once and then cached. If it cannot be found
        /// or its state matches no case, a warning is logged and NoneSpecified is returned.
        /// </summary>
        public RoR2.DamageSource GetRetoolSlot()
        {
            if (stanceStateMachine || RoR2.EntityStateMachine.TryFindByCustomName(gameObject, "Stance", out stanceStateMachine))
            {
                switch (stanceStateMachine.state)
                {
                    // In a settled stance, a swap target of B returns NoneSpecified and a swap
                    // target of A returns Special.
                    case EntityStates.Toolbot.ToolbotStanceBase { swapStateType: var type } when type == typeof(EntityStates.Toolbot.ToolbotStanceB):
                        return RoR2.DamageSource.NoneSpecified;
                    case EntityStates.Toolbot.ToolbotStanceBase { swapStateType: var type } when type == typeof(EntityStates.Toolbot.ToolbotStanceA):
                        return RoR2.DamageSource.Special;
                    
                    // During a swap, the result follows the stance being left. Leaving A gives
                    // NoneSpecified, and any other previous stance gives Special.
                    case EntityStates.Toolbot.ToolbotStanceSwap { previousStanceState: var type } when type == typeof(EntityStates.Toolbot.ToolbotStanceA):
                        return RoR2.DamageSource.NoneSpecified;
                    case EntityStates.Toolbot.ToolbotStanceSwap:
                        return RoR2.DamageSource.Special;
                    default:
                        break;
                }
            }
            log.warning("Unknown or null stance state for ToolBot: " + stanceStateMachine?.state);
            return RoR2.DamageSource.NoneSpecified;
        }
    }
}
