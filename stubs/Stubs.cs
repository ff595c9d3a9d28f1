// Stand-ins for the host that loads the mod: the game, its engine, its mod loader and the hook events
// it generates, the loader's detour library (laid with Harmony) and the other mod's zip mover.
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Monocle
{
    public class GraphicsComponent
    {
        public Vector2 Scale = Vector2.One;
    }

    public class Entity(Vector2 position)
    {
        public Vector2 Position = position;
        public Scene Scene;

        public float X => Position.X;

        public T SceneAs<T>() where T : Scene => Scene as T;

        public virtual void Awake(Scene scene) { }

        public void RemoveSelf() => Scene.Entities.Remove(this);
    }

    public class Scene
    {
        public List<Entity> Entities = [];

        public Tracker Tracker => new(this);

        /// <summary>
        /// Sets each entity's scene and calls Awake at once, where Monocle queues added entities
        /// until the scene's lists update.
        /// </summary>
        public void Add(params Entity[] entities)
        {
            foreach (Entity entity in entities)
            {
                entity.Scene = this;
                Entities.Add(entity);
            }
            foreach (Entity entity in entities)
                entity.Awake(this);
        }
    }

    public class Tracker(Scene scene)
    {
        /// <summary>
        /// Groups every entity by its exact type and is rebuilt on each read, while Monocle's
        /// tracker holds only types marked as tracked.
        /// </summary>
        public ILookup<Type, Entity> Entities => scene.Entities.ToLookup(entity => entity.GetType());
    }
}

namespace Celeste
{
    public record AreaKey(string SID);

    public record Session(AreaKey Area, HashSet<string> Flags)
    {
        public bool GetFlag(string flag) => Flags.Contains(flag);
    }

    public class Level(Session session) : Monocle.Scene
    {
        public Session Session = session;
        public Rectangle Bounds = new(0, 0, 320, 180);
    }

    public class Player(Vector2 position) : Monocle.Entity(position)
    {
        public Monocle.GraphicsComponent Sprite = new();

        public bool Ducking { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Always true here, where the game checks for solids at that spot.
        /// </summary>
        public bool DuckFreeAt(Vector2 at) => true;

        public void Duck()
        {
            if (DuckFreeAt(Position))
                Ducking = true;
        }

        /// <summary>
        /// Only sets ducking and the squash scale, not the game's full movement update.
        /// </summary>
        public void NormalUpdate()
        {
            Ducking = true;
            Sprite.Scale = new Vector2(0.8f, 1.2f);
        }
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();
        public abstract void Unload();
    }

    public enum LogLevel { Verbose }

    public static class Logger
    {
        /// <summary>
        /// Empty here, so log levels never change, unlike Everest's logger.
        /// </summary>
        public static void SetLogLevel(string tag, LogLevel level) { }
    }

    public struct EntityID;

    public class EntityData : Dictionary<string, string>
    {
        public Vector2 Position;

        public string Attr(string key, string defaultValue) => this.GetValueOrDefault(key, defaultValue);
    }
}

namespace Celeste.Mod.Entities
{
    public class CustomEntityAttribute(string id) : Attribute
    {
        public string ID = id;
    }
}

namespace Celeste.Mod.Helpers
{
    public static class FakeAssembly
    {
        public static Assembly GetFakeEntryAssembly() => typeof(FakeAssembly).Assembly;
    }
}

namespace FrostHelper
{
    public class CustomZipMover(Vector2 position) : Monocle.Entity(position);
}

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_Duck(global::Celeste.Player self);
        public delegate bool orig_DuckFreeAt(global::Celeste.Player self, Vector2 at);

        private static readonly Dictionary<Delegate, Hook> hooks = [];

        private static void On(Delegate to, [CallerMemberName] string name = "") =>
            hooks[to] = new Hook(typeof(global::Celeste.Player).GetMethod(name), to);

        public static event Action<orig_Duck, global::Celeste.Player> Duck { add => On(value); remove => hooks[value].Dispose(); }
        public static event Func<orig_DuckFreeAt, global::Celeste.Player, Vector2, bool> DuckFreeAt { add => On(value); remove => hooks[value].Dispose(); }
    }
}

namespace IL.Celeste
{
    public static class Player
    {
        private static readonly MethodInfo method = typeof(global::Celeste.Player).GetMethod(nameof(NormalUpdate));
        private static ILContext.Manipulator manipulator;

        public static event ILContext.Manipulator NormalUpdate
        {
            add
            {
                manipulator = value;
                Hook.Harmony.Patch(method, transpiler: new HarmonyMethod(Transpiler));
            }
            remove => Hook.Harmony.Unpatch(method, HarmonyPatchType.Transpiler, Hook.Harmony.Id);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            ILContext context = new([.. instructions], generator);
            manipulator(context);
            return context.Instrs;
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        internal static readonly Harmony Harmony = new("ColdCode.Stubs");
        private static readonly Dictionary<MethodBase, Hook> hooks = [];

        private readonly MethodBase from;
        private readonly Delegate to, orig;
        private bool running;

        /// <summary>
        /// Keeps one hook per method, so a later hook on the same method replaces the earlier one,
        /// while MonoMod chains them.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            (this.from, this.to) = (from, to);
            orig = Delegate.CreateDelegate(to.Method.GetParameters()[0].ParameterType, (MethodInfo)from);
            hooks[from] = this;
            Harmony.Patch(from, prefix: ((MethodInfo)from).ReturnType == typeof(void) ? new(VoidPrefix) : new HarmonyMethod(Prefix));
        }

        /// <summary>
        /// Removes every prefix of this Harmony id from the method, not just this hook's.
        /// </summary>
        public void Dispose() => Harmony.Unpatch(from, HarmonyPatchType.Prefix, Harmony.Id);

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }

        // Runs the hook in place of the method; while it runs, its calls of orig go through to the body.
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (!hooks.TryGetValue(__originalMethod, out Hook hook) || hook.running)
                return true;
            hook.running = true;
            __result = hook.to.DynamicInvoke([hook.orig, __instance, .. __args]);
            hook.running = false;
            return false;
        }
    }
}

namespace MonoMod.Cil
{
    public record ILContext(List<CodeInstruction> Instrs, ILGenerator Generator)
    {
        public delegate void Manipulator(ILContext il);
    }

    public record ILLabel(Label Target);

    public enum MoveType { Before, After }

    public class ILCursor(ILContext context)
    {
        public int Index;

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            for (int start = Index; start + predicates.Length <= context.Instrs.Count; start++)
                if (Enumerable.Range(0, predicates.Length).All(i => predicates[i](context.Instrs[start + i])))
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            return false;
        }

        public void GotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates))
                throw new InvalidOperationException("No match found");
        }

        public ILLabel DefineLabel() => new(context.Generator.DefineLabel());

        public void MarkLabel(ILLabel label) => context.Instrs[Index].labels.Add(label.Target);

        public void Emit(Mono.Cecil.Cil.OpCode opCode, ILLabel label = null) =>
            context.Instrs.Insert(Index++, new CodeInstruction((OpCode)typeof(OpCodes).GetField(opCode.Code.ToString()).GetValue(null), label?.Target));

        /// <summary>
        /// Emits a plain call to the delegate's method and drops its target object, where MonoMod
        /// keeps the delegate instance.
        /// </summary>
        public void EmitDelegate<T>(T del) where T : Delegate =>
            context.Instrs.Insert(Index++, new CodeInstruction(OpCodes.Call, del.Method));
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdcI4(this CodeInstruction instr, int value) => instr.LoadsConstant(value);

        public static bool MatchCallOrCallvirt<T>(this CodeInstruction instr, string name) => instr.Calls(AccessTools.Method(typeof(T), name));

        public static bool MatchStfld<T>(this CodeInstruction instr, string name) => instr.StoresField(AccessTools.Field(typeof(T), name));
    }
}
