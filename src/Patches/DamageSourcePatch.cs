/*
 * Attributes each hit to a source label and an owning unit for the post-battle recap. One Harmony
 * patch covers every method listed in Build. Its prefix looks up the running method and finds the
 * component behind it, which for coroutines is the iterated object. It picks a label and an owner,
 * then pushes that context with BattleStats.Enter. The finalizer restores the previous context
 * with Exit even when the method throws, so nested sources unwind in order. The smaller patches
 * below tag dark hands, melee-added effects and shattered pieces with an owner, which the owner
 * resolvers later read back through BattleStats.OwnerOf.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    [HarmonyPatch]
    internal static class DamageSourcePatch
    {
        /// <summary>
        /// Per-method entry. Label names the source in the recap, and AlwaysLabel and Discard are
        /// handed straight to BattleStats.Enter. Owner resolves the responsible unit from the
        /// component. Coroutine marks that the key is a state type's MoveNext, so the component
        /// must be read out of that state object.
        /// </summary>
        private sealed class Source
        {
            public string Label;
            public bool AlwaysLabel;
            public Func<Component, Unit> Owner; // null -> belongs to nobody
            public bool Coroutine;
            public bool Discard;
        }

        /// <summary>
        /// Keyed by the method Harmony actually patches, which for coroutines is MoveNext. Prefix
        /// looks up __originalMethod here, so the key must match that exact method.
        /// </summary>
        private static readonly Dictionary<MethodBase, Source> sources = new Dictionary<MethodBase, Source>();
        /// <summary>
        /// Caches, per state type, the accessor for its captured instance. A null is cached when
        /// the type has no such field, so the reflection lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<Type, AccessTools.FieldRef<object, object>> coroutineThis = new Dictionary<Type, AccessTools.FieldRef<object, object>>();

        /// <summary>
        /// A missing method or coroutine body is logged and skipped rather than thrown, so one
        /// unresolved game method doesn't stop the rest from being patched. A second Add for the
        /// same target replaces the first entry.
        /// </summary>
        private static void Add(Type type, string method, string label, bool alwaysLabel,
            Func<Component, Unit> owner = null, bool coroutine = false, bool discard = false)
        {
            MethodInfo direct = AccessTools.Method(type, method);
            if (direct == null)
            {
                Log.Warn($"Recap: damage source {type.Name}.{method} not found; its hits count as Unknown.");
                return;
            }
            MethodBase target = direct;
            if (coroutine)
            {
                target = null;
                // Iterator methods only carry [DebuggerHidden] wrappers; the
                // state machine's MoveNext is where the hits really happen.
                foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // The nested state type's name begins with the method name in angle brackets.
                    // If several types match, the last one found is used.
                    if (nested.Name.StartsWith("<" + method + ">", StringComparison.Ordinal))
                        target = AccessTools.Method(nested, "MoveNext");
                }
                if (target == null)
                {
                    Log.Warn($"Recap: damage source {type.Name}.{method} has no coroutine body; its hits count as Unknown.");
                    return;
                }
            }
            sources[target] = new Source
            {
                Label = label, AlwaysLabel = alwaysLabel, Owner = owner,
                Coroutine = coroutine, Discard = discard,
            };
        }

        private static void Build()
        {
            // Returns as soon as any entry exists, so TargetMethods can call this repeatedly
            // without resolving the table again.
            if (sources.Count > 0) return;

            // Anything without a line falls to Unknown.
            Add(typeof(DataHandler), "TouchGround", "Fall", true);
            Add(typeof(CollisionDamage), "OnCollisionEnter", "Impact", true);
            Add(typeof(Water), "OnTriggerStay", "Water", true);
            Add(typeof(DamageOverTimeEffect), "Update", "Damage Over Time", true);
            Add(typeof(HealthHandler), "Update", "Out of Bounds", true);
            Add(typeof(Effect_IceArrow), "OptimizedDeath", "Frozen", true);
            Add(typeof(Effect_IceArrow), "StandardDeath", "Frozen", true);
            Add(typeof(KillAfterSeconds), "Update", "Expired", true);
            // No label and discard set: hits made while a mount dies are passed to Enter as
            // discarded rather than counted under a source.
            Add(typeof(Mount), "DoDeath", null, true, discard: true);
            Add(typeof(DamageTrigger), "OnTriggerStay", "Hazard", false,
                owner: BattleStats.OwnerOf);
            Add(typeof(BlackHole), "FixedUpdate", "Spell", false, owner: BattleStats.OwnerOf);
            Add(typeof(Telekanesis), "Pull", "Spell", false, owner: BattleStats.OwnerOf);
            Add(typeof(DealDamageToParentUnit), "Go", "Spell", false, owner: BattleStats.OwnerOf);
            Add(typeof(ParentSpell), "DoEffect", "Spell", false,
                owner: BattleStats.OwnerOf, coroutine: true);
            Add(typeof(StunEffect), "DoStun", "Stun", false,
                owner: BattleStats.OwnerOf, coroutine: true);
            Add(typeof(AssassEffect), "Ping", "Assassin Mark", false, owner: BattleStats.OwnerOf);
            // Owner resolvers try the most specific source first: here the projectile's own unit
            // field, then any tag set on the projectile. If every step gives null, the hit has no
            // owner.
            Add(typeof(ProjectileHit), "DoGameplayEffects", "Projectile", false,
                owner: c => ProjectileOwner((ProjectileHit)c) ?? BattleStats.OwnerOf(c));
            Add(typeof(ProjectileStickDamage), "DealDamage", "Projectile", false,
                owner: BattleStats.OwnerOf);
            Add(typeof(Explosion), "Explode", "Explosion", false,
                owner: c => ExplosionOwner((Explosion)c) ?? BattleStats.OwnerOf(c) ??
                    c.GetComponentInParent<Unit>());
            Add(typeof(CollisionWeapon), "OnCollisionEnter", "Weapon", false,
                owner: c => WeaponOwner((CollisionWeapon)c) ?? BattleStats.OwnerOf(c) ??
                    c.GetComponentInParent<Unit>());
            // The bite prefers a tag over its data holder's unit, the reverse of the order used by
            // the projectile, explosion and weapon resolvers.
            Add(typeof(VapireBite), "DoAttack", "Bite", false,
                owner: c =>
                {
                    DataHandler b = BiteOwner((VapireBite)c);
                    Unit o = BattleStats.OwnerOf(c);
                    return o ?? (b != null ? b.unit : null);
                });
            Add(typeof(ReaperWings), "Hold", "Reaper", false,
                owner: c => ReaperOwner((ReaperWings)c));
            // Dark hands take their owner from the root object. Hands created meanwhile are tagged
            // by DarkHandOwnerPatch, and DoThrowFixed and DoThrowAwayFixed read that tag back
            // through OwnerOf.
            Add(typeof(DarkPHands), "Target", "Dark Hands", false, owner: RootUnit);
            Add(typeof(DarkPHands), "OnTriggerEnter", "Dark Hands", false, owner: RootUnit);
            Add(typeof(DarkPHand), "DoThrowFixed", "Dark Hands", false, owner: BattleStats.OwnerOf);
            Add(typeof(DarkPHand), "DoThrowAwayFixed", "Dark Hands", false, owner: BattleStats.OwnerOf);
            Add(typeof(MeleeWeaponAddEffect), "DoEffect", "Weapon", false, owner: RootUnit);
        }

        /// <summary>
        /// Harmony calls this to get the patch targets, so Build must run first. Only methods that
        /// resolved in Add are patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Build();
            return sources.Keys;
        }

        private static Unit RootUnit(Component c) => c.transform.root.GetComponent<Unit>();

        private static readonly AccessTools.FieldRef<ProjectileHit, Unit> ProjectileOwner = AccessTools.FieldRefAccess<ProjectileHit, Unit>("ownUnit");
        private static readonly AccessTools.FieldRef<Explosion, Unit> ExplosionOwner = AccessTools.FieldRefAccess<Explosion, Unit>("ownUnit");
        private static readonly AccessTools.FieldRef<CollisionWeapon, Unit> WeaponOwner = AccessTools.FieldRefAccess<CollisionWeapon, Unit>("ownUnit");
        private static readonly AccessTools.FieldRef<VapireBite, DataHandler> BiteOwner = AccessTools.FieldRefAccess<VapireBite, DataHandler>("data");
        private static readonly AccessTools.FieldRef<ReaperWings, Unit> ReaperOwner = AccessTools.FieldRefAccess<ReaperWings, Unit>("unit");

        /// <summary>
        /// __state captures the context active before this method, so the finalizer can restore it.
        /// It is captured even when attribution is off, which keeps every Exit paired with a
        /// matching saved context.
        /// </summary>
        private static void Prefix(object __instance, MethodBase __originalMethod, out BattleStats.SourceContext __state)
        {
            __state = BattleStats.Current;
            if (!BattleStats.Attributing) return;
            try
            {
                if (!sources.TryGetValue(__originalMethod, out Source s)) return;
                // For a coroutine, __instance is the state object, so the component comes from its
                // captured instance. A non-Component instance gives null, which leaves the owner
                // null.
                Component c = s.Coroutine ? CoroutineOwner(__instance) : __instance as Component;
                string label = s.Label;
                // Damage-over-time hits are split into Poison, Fire or the generic label, based on
                // the effect's object name.
                if (label == "Damage Over Time" && c != null) label = DotLabel(c);
                Unit owner = s.Owner != null && c != null ? s.Owner(c) : null;
                BattleStats.Enter(label, owner, s.AlwaysLabel, s.Discard);
            }
            catch (Exception e) { PatchGuard.Report("DamageSource", e); }
        }

        /// <summary>
        /// Running as a finalizer, this restores the context even when the patched method throws,
        /// so an exception can't leave a source active for later hits.
        /// </summary>
        private static void Finalizer(BattleStats.SourceContext __state) => BattleStats.Exit(__state);

        // The state machine keeps the iterated object in <>4__this.
        private static Component CoroutineOwner(object enumerator)
        {
            if (enumerator == null) return null;
            Type t = enumerator.GetType();
            if (!coroutineThis.TryGetValue(t, out AccessTools.FieldRef<object, object> r))
            {
                // The instance field exists only when the iterator uses its instance. Without it,
                // the null accessor is cached and every later lookup for that type returns null.
                r = AccessTools.Field(t, "<>4__this") != null ? AccessTools.FieldRefAccess<object>(t, "<>4__this") : null;
                coroutineThis[t] = r;
            }
            return r?.Invoke(enumerator) as Component;
        }

        /// <summary>
        /// Keyed by Unity instance ID, so each effect's name is classified only once while it stays
        /// cached.
        /// </summary>
        private static readonly Dictionary<int, string> dotLabels = new Dictionary<int, string>();

        private static string DotLabel(Component effect)
        {
            int id = effect.GetInstanceID();
            if (dotLabels.TryGetValue(id, out string cached)) return cached;
            string label = GameEffectPrefabs.KindOf(effect.gameObject.name) switch
            {
                DotKind.Poison => "Poison",
                DotKind.Fire => "Fire",
                _ => "Damage Over Time",
            };
            // The cache is dropped wholesale once it exceeds 512 entries. With 513 cached, the
            // next new effect clears it and becomes the only entry.
            if (dotLabels.Count > 512) dotLabels.Clear();
            dotLabels[id] = label;
            return label;
        }
    }

    /// <summary>
    /// Tags each hand with the owner of the damage source active when it was made.
    /// </summary>
    [HarmonyPatch]
    internal static class DarkHandOwnerPatch
    {
        /// <summary>
        /// A missing method is logged and skipped, so hands made through it get no owner tag and
        /// count under the plain Dark Hands label.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Target", "GrabProjectile" })
            {
                MethodInfo m = AccessTools.Method(typeof(DarkPHand), name);
                if (m != null) yield return m;
                else Log.Warn($"Recap: DarkPHand.{name} not found; its hands count as Dark Hands.");
            }
        }

        private static void Postfix(DarkPHand __instance)
        {
            if (!BattleStats.Attributing) return;
            // The hand gets whatever owner DamageSourcePatch has on the current context while
            // Target or GrabProjectile runs. The throw methods later resolve their owner from this
            // tag through OwnerOf.
            try { BattleStats.Tag(__instance.gameObject, BattleStats.Current.Owner); }
            catch (Exception e) { PatchGuard.Report("DarkHandOwner", e); }
        }
    }

    /// <summary>
    /// The effect a melee hit adds to its target is tagged with the unit
    /// holding the weapon.
    /// </summary>
    [HarmonyPatch(typeof(MeleeWeaponAddEffect), nameof(MeleeWeaponAddEffect.DoEffect))]
    internal static class MeleeEffectOwnerPatch
    {
        private static void Postfix(MeleeWeaponAddEffect __instance, Transform hitTransform)
        {
            if (!BattleStats.Attributing || hitTransform == null || __instance.EffectPrefab == null) return;
            try
            {
                // The spawned effect is found by the prefab's component type anywhere under the
                // hit unit's root, and the first match is the one tagged.
                Component spawned = hitTransform.root.GetComponentInChildren(__instance.EffectPrefab.GetType());
                if (spawned != null)
                    BattleStats.Tag(spawned.gameObject, __instance.transform.root.GetComponent<Unit>());
            }
            catch (Exception e) { PatchGuard.Report("MeleeEffectOwner", e); }
        }
    }

    /// <summary>
    /// Shattered pieces are tagged with the owner of the shattering effect;
    /// without one, an existing tag on a piece is cleared.
    /// </summary>
    [HarmonyPatch(typeof(CollisionShatter), nameof(CollisionShatter.DoEffect))]
    internal static class ShatterPieceOwnerPatch
    {
        private static void Prefix(CollisionShatter __instance)
        {
            if (!BattleStats.Attributing || __instance.pieceParent == null) return;
            try
            {
                // An owner tag on the shatter effect wins; otherwise the owner of the currently
                // active damage source is used.
                Unit owner = BattleStats.OwnerOf(__instance) ?? BattleStats.Current.Owner;
                // Passing true includes inactive rigidbodies, so every piece under the parent is
                // covered.
                foreach (Rigidbody r in __instance.pieceParent.GetComponentsInChildren<Rigidbody>(true))
                {
                    // When no owner is known, the piece's old tag is cleared rather than kept, so
                    // pieces don't credit a unit from an earlier tag.
                    var originOwner = r.GetComponent<BattleStats.DamageOwner>();
                    if (owner != null)
                        BattleStats.Tag(r.gameObject, owner);
                    else if (originOwner != null)
                        originOwner.Owner = null;
                }
            }
            catch (Exception e) { PatchGuard.Report("ShatterPieceOwner", e); }
        }
    }
}
