// Stand-in for MMHOOK_RoR2, MonoMod's generated hook events. An On.* hook wraps the stand-in
// game method's own body, the newest hook outermost; an IL.* manipulator rewrites the game
// method through a Harmony transpiler. Removing either undoes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using MonoMod.Cil;

namespace MMHOOK
{
    internal sealed class HookChain<TOrig, THook> where TOrig : Delegate where THook : Delegate
    {
        private readonly TOrig body;
        private readonly List<THook> hooks = new List<THook>();

        internal TOrig Call { get; private set; }

        internal HookChain(TOrig body)
        {
            this.body = body;
            Call = body;
        }

        internal void Add(THook hook)
        {
            hooks.Add(hook);
            Rebuild();
        }

        internal void Remove(THook hook)
        {
            hooks.Remove(hook);
            Rebuild();
        }

        // Each hook gets the chain so far as its orig.
        private void Rebuild()
        {
            ParameterExpression[] args = typeof(TOrig).GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Call = body;
            foreach (THook hook in hooks)
            {
                Call = Expression.Lambda<TOrig>(
                    Expression.Invoke(Expression.Constant(hook), args.Prepend<Expression>(Expression.Constant(Call))), args).Compile();
            }
        }
    }

    internal sealed class ILHookPoint
    {
        private static readonly Harmony harmony = new Harmony("stubs.mmhook");
        private static readonly Dictionary<MethodBase, ILHookPoint> points = new Dictionary<MethodBase, ILHookPoint>();

        private readonly MethodBase method;
        private readonly List<ILContext.Manipulator> manipulators = new List<ILContext.Manipulator>();

        internal ILHookPoint(Type type, string methodName)
        {
            method = AccessTools.Method(type, methodName);
            points[method] = this;
        }

        internal void Add(ILContext.Manipulator manipulator)
        {
            manipulators.Add(manipulator);
            Repatch();
        }

        internal void Remove(ILContext.Manipulator manipulator)
        {
            manipulators.Remove(manipulator);
            Repatch();
        }

        private void Repatch()
        {
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if (manipulators.Count > 0)
            {
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHookPoint), nameof(Transpile)));
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Manipulators here edit Harmony's instruction list, where MonoMod hands them a Cecil
            // method body.
            ILContext il = new ILContext(instructions.ToList());
            foreach (ILContext.Manipulator manipulator in points[original].manipulators)
            {
                manipulator(il);
            }
            return il.Instrs;
        }
    }
}

namespace On.RoR2
{
    using Game = global::RoR2;

    public static class GlobalEventManager
    {
        public delegate void orig_OnCharacterDeath(Game.GlobalEventManager self, Game.DamageReport damageReport);
        public delegate void hook_OnCharacterDeath(orig_OnCharacterDeath orig, Game.GlobalEventManager self, Game.DamageReport damageReport);
        internal static readonly MMHOOK.HookChain<orig_OnCharacterDeath, hook_OnCharacterDeath> onCharacterDeath =
            new((self, damageReport) => self.orig_OnCharacterDeath(damageReport));
        public static event hook_OnCharacterDeath OnCharacterDeath { add => onCharacterDeath.Add(value); remove => onCharacterDeath.Remove(value); }
    }

    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(Game.ShrineChanceBehavior self, Game.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, Game.ShrineChanceBehavior self, Game.Interactor activator);
        internal static readonly MMHOOK.HookChain<orig_AddShrineStack, hook_AddShrineStack> addShrineStack =
            new((self, activator) => self.orig_AddShrineStack(activator));
        public static event hook_AddShrineStack AddShrineStack { add => addShrineStack.Add(value); remove => addShrineStack.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_OnOutOfDangerChanged(Game.CharacterBody self);
        public delegate void hook_OnOutOfDangerChanged(orig_OnOutOfDangerChanged orig, Game.CharacterBody self);
        internal static readonly MMHOOK.HookChain<orig_OnOutOfDangerChanged, hook_OnOutOfDangerChanged> onOutOfDangerChanged =
            new(self => self.orig_OnOutOfDangerChanged());
        public static event hook_OnOutOfDangerChanged OnOutOfDangerChanged { add => onOutOfDangerChanged.Add(value); remove => onOutOfDangerChanged.Remove(value); }

        public delegate void orig_AddTimedBuff_BuffDef_float(Game.CharacterBody self, Game.BuffDef buffDef, float duration);
        public delegate void hook_AddTimedBuff_BuffDef_float(orig_AddTimedBuff_BuffDef_float orig, Game.CharacterBody self, Game.BuffDef buffDef, float duration);
        internal static readonly MMHOOK.HookChain<orig_AddTimedBuff_BuffDef_float, hook_AddTimedBuff_BuffDef_float> addTimedBuff =
            new((self, buffDef, duration) => self.orig_AddTimedBuff(buffDef, duration));
        public static event hook_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float { add => addTimedBuff.Add(value); remove => addTimedBuff.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    using Self = global::RoR2.Projectile.ProjectileManager;
    using Info = global::RoR2.Projectile.FireProjectileInfo;

    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(Self self, Info fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, Self self, Info fireProjectileInfo);
        internal static readonly MMHOOK.HookChain<orig_FireProjectile_FireProjectileInfo, hook_FireProjectile_FireProjectileInfo> fireProjectile =
            new((self, info) => self.orig_FireProjectile(info));
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo { add => fireProjectile.Add(value); remove => fireProjectile.Remove(value); }
    }
}

namespace On.EntityStates.Commando
{
    using Self = global::EntityStates.Commando.DodgeState;

    public static class DodgeState
    {
        public delegate void orig_OnEnter(Self self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Self self);
        internal static readonly MMHOOK.HookChain<orig_OnEnter, hook_OnEnter> onEnter = new(self => self.orig_OnEnter());
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace IL.RoR2
{
    using Self = global::RoR2.GlobalEventManager;

    public static class GlobalEventManager
    {
        private static readonly MMHOOK.ILHookPoint onCharacterHitGroundServer = new(typeof(Self), nameof(Self.OnCharacterHitGroundServer));
        private static readonly MMHOOK.ILHookPoint onInteractionBegin = new(typeof(Self), nameof(Self.OnInteractionBegin));

        public static event ILContext.Manipulator OnCharacterHitGroundServer { add => onCharacterHitGroundServer.Add(value); remove => onCharacterHitGroundServer.Remove(value); }
        public static event ILContext.Manipulator OnInteractionBegin { add => onInteractionBegin.Add(value); remove => onInteractionBegin.Remove(value); }
    }

    public static class HealthComponent
    {
        private static readonly MMHOOK.ILHookPoint serverFixedUpdate =
            new(typeof(global::RoR2.HealthComponent), nameof(global::RoR2.HealthComponent.ServerFixedUpdate));

        public static event ILContext.Manipulator ServerFixedUpdate { add => serverFixedUpdate.Add(value); remove => serverFixedUpdate.Remove(value); }
    }
}
