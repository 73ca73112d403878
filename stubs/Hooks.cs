// Stands in for MMHOOK's On. and IL. hooks of the game's methods.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using GameDrainingItems = EntityStates.HallowedCauldron.DrainingItems;
using GameWakeDonationController = RoR2.WakeDonationController;
using RoR2;

namespace On.RoR2
{
    public static class WakeDonationController
    {
        public delegate void orig_DonatePeaceFlowersServer(GameWakeDonationController self, Interactor donator);
        public delegate void hook_DonatePeaceFlowersServer(orig_DonatePeaceFlowersServer orig, GameWakeDonationController self, Interactor donator);

        public static hook_DonatePeaceFlowersServer DonatePeaceFlowersServer;

        internal static void Call(orig_DonatePeaceFlowersServer orig, GameWakeDonationController self, Interactor donator) =>
            (DonatePeaceFlowersServer?.GetInvocationList() ?? []).Cast<hook_DonatePeaceFlowersServer>().Aggregate(orig, (inner, hook) => (s, d) => hook(inner, s, d))(self, donator);
    }
}

namespace On.EntityStates.HallowedCauldron
{
    public static class DrainingItems
    {
        public delegate void orig_OnExit(GameDrainingItems self);
        public delegate void hook_OnExit(orig_OnExit orig, GameDrainingItems self);

        public static hook_OnExit OnExit;

        internal static void Call(orig_OnExit orig, GameDrainingItems self) =>
            (OnExit?.GetInvocationList() ?? []).Cast<hook_OnExit>().Aggregate(orig, (inner, hook) => s => hook(inner, s))(self);
    }
}

namespace IL.RoR2
{
    public static class TrialGongInteraction
    {
        static ILContext.Manipulator manipulator;

        public static event ILContext.Manipulator OnIncomingDamageServer
        {
            add
            {
                manipulator = value;
                new Harmony("IL").Patch(typeof(global::RoR2.TrialGongInteraction).GetMethod(nameof(OnIncomingDamageServer)),
                    transpiler: new HarmonyMethod(typeof(TrialGongInteraction), nameof(Transpiler)));
            }
            // Remove does nothing here, and each add replaces the one stored manipulator and
            // patches again. With MonoMod's generated IL hooks, several manipulators can stack,
            // and removing one undoes its edit.
            remove { }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var context = new ILContext(instructions.ToList(), generator);
            manipulator(context);
            return context.Instrs;
        }
    }
}
