/*
 * Stops the player from ducking while the current level's area SID equals Cold_SID. Load installs
 * four hooks that all use IsCold: Duck does nothing, DuckFreeAt reports false, the Ducking setter
 * is forced to false, and NormalUpdate's IL skips the code after each set_Ducking(true). Unload
 * removes the same hooks.
 */
using Celeste;
using Celeste.Mod;
using Monocle;
using Mono.Cecil.Cil;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.LORRITIA.ColdCode
{
    public class ColdCodeModule : EverestModule
    {
        private delegate void orig_Player_set_Ducking(Player self, bool value);
        
        /// <summary>
        /// Holds the manual detour from Load so Unload can dispose it.
        /// </summary>
        private static Hook hook_Player_set_Ducking;
        public static readonly string Cold_SID = "LORRITIA/Cold/Cold";

        public static ColdCodeModule Instance { get; private set; }

        public ColdCodeModule()
        {
            Instance = this;

            Logger.SetLogLevel("ColdCodeModule", LogLevel.Verbose);
        }

        /// <summary>
        /// Outside a Level, SceneAs gives null and the ?. yields a null SID, so the check is false
        /// and every hook keeps the original behaviour.
        /// </summary>
        private static bool IsCold(Player self) =>
            self.SceneAs<Level>()?.Session.Area.SID == Cold_SID;

        public override void Load()
        {
            On.Celeste.Player.Duck += Player_Duck;
            On.Celeste.Player.DuckFreeAt += Player_DuckFreeAt;

            IL.Celeste.Player.NormalUpdate += Player_NormalUpdate;

            // The Ducking setter is found by reflection and detoured with a Hook, unlike the
            // On./IL. events above.
            PropertyInfo propInfo = typeof(Player).GetProperty("Ducking", BindingFlags.Public | BindingFlags.Instance);
            hook_Player_set_Ducking = new Hook(propInfo.GetSetMethod(), Player_set_Ducking);


        }

        public override void Unload()
        {
            On.Celeste.Player.Duck -= Player_Duck;
            On.Celeste.Player.DuckFreeAt -= Player_DuckFreeAt;

            IL.Celeste.Player.NormalUpdate -= Player_NormalUpdate;

            hook_Player_set_Ducking.Dispose();
        }

        private static void Player_Duck(On.Celeste.Player.orig_Duck orig, Player self)
        {
            if (IsCold(self))
            {
                return;
            }

            orig(self);
        }

        private static bool Player_DuckFreeAt(On.Celeste.Player.orig_DuckFreeAt orig, Player self, Vector2 at)
        {
            if (IsCold(self))
            {
                return false;
            }

            return orig(self, at);
        }

        private static void Player_set_Ducking(orig_Player_set_Ducking orig, Player self, bool value)
        {
            // Every write becomes false in the cold level, so paths that bypass Duck still cannot
            // leave the player ducked.
            if (IsCold(self))
            {
                orig(self, false);
            }
            else
            {
                orig(self, value);
            }
        }

        private void Player_NormalUpdate(ILContext context)
        {
            ILCursor cursor = new ILCursor(context);

            // Each match leaves the cursor just after a set_Ducking(true) call. In the cold level,
            // the inserted check jumps to a label after the next store to a GraphicsComponent's
            // Scale, skipping everything in between.
            while(cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchLdcI4(1),
                instr => instr.MatchCallOrCallvirt<Player>("set_Ducking"))) {
                ILLabel skip = cursor.DefineLabel();

                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<System.Func<Player, bool>>(IsCold);
                cursor.Emit(OpCodes.Brtrue, skip);

                // Moving past the skipped block also means the next TryGotoNext starts searching
                // after it.
                cursor.GotoNext(MoveType.After,
                instr => instr.MatchStfld<GraphicsComponent>("Scale"));

                cursor.MarkLabel(skip);
            }
        }
    }
}
