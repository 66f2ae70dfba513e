/*
 * Lets each crest pick its neutral, up, down and dash attacks and its bind outcome from attack
 * sources, one composer per crest. Each composer registers itself in a static list when
 * constructed, and the internal static entry points walk that list so every registered crest is
 * handled together. The five slot composers share one context holding the crest data, logger and
 * clones. On hero awake they are initialised in a fixed order before the crest's config group is
 * set up. Each per-composer step runs through RunGuarded, so one crest's exception is logged and
 * the loop moves on to the other crests.
 */
using System;
using System.Collections.Generic;
using Needleforge.Data;
using UnityEngine;
using BepInEx.Logging;

namespace CrestComposition
{
    // Composes a Needleforge crest's attack slots from attack sources. Attacks live in neutral,
    // up, down, and dash slots.
    public sealed class CrestMovesetComposer
    {
        /// <summary>
        /// One context shared by all five slot composers, so clones, clips and sources built by one
        /// are visible to the others.
        /// </summary>
        private readonly CrestComposerContext _context;

        public CrestMovesetComposer(
            CrestData crestData,
            VanillaCrestType initialNeutralAttack,
            VanillaCrestType initialUpAttack,
            VanillaCrestType initialDownAttack,
            ManualLogSource logger = null)
        {
            // Validated before the context is built, so a null crest throws here rather than
            // failing later inside a composer.
            CrestData = crestData ?? throw new ArgumentNullException(nameof(crestData));
            _context = new CrestComposerContext(crestData, logger);

            // Neutral, up and dash slots are keyed by source id strings, while down and bind
            // outcome keep the enum. Dash and bind outcome always start as Hunter whatever initial
            // attacks are passed.
            NeutralAttacks = new NeutralAttackComposer(_context, initialNeutralAttack.ToString());
            UpAttacks = new UpAttackComposer(_context, initialUpAttack.ToString());
            DownAttacks = new DownAttackComposer(_context, initialDownAttack);
            DashAttacks = new DashAttackComposer(_context, VanillaCrestType.Hunter.ToString());
            BindOutcome = new BindOutcomeComposer(_context, VanillaCrestType.Hunter);

            // Nothing in this class removes a composer from the static list once it is added.
            _composers.Add(this);
            CrestCompositionPatches.EnsureApplied(logger);
        }

        public CrestData CrestData { get; }
        public NeutralAttackComposer NeutralAttacks { get; }
        public UpAttackComposer UpAttacks { get; }
        public DownAttackComposer DownAttacks { get; }
        public DashAttackComposer DashAttacks { get; }
        public BindOutcomeComposer BindOutcome { get; }
        /// <summary>
        /// Only the neutral, down and dash self-checks count; up attacks and bind outcome do not
        /// affect this value.
        /// </summary>
        public bool LastSelfCheckPassed =>
            NeutralAttacks.LastSelfCheckPassed &&
            DownAttacks.LastSelfCheckPassed &&
            DashAttacks.LastSelfCheckPassed;

        public event Action OnMovesetInitialized;

        /// <summary>
        /// Matches by reference, so a different CrestData object with the same name does not count
        /// as composed.
        /// </summary>
        internal static bool IsComposed(CrestData crestData)
        {
            return _composers.Exists(composer => ReferenceEquals(composer.CrestData, crestData));
        }

        /// <summary>
        /// The enum overloads pass the member name, so VanillaCrestType.Hunter becomes the source
        /// id "Hunter".
        /// </summary>
        public void SetNeutralAttack(VanillaCrestType crestType)
        {
            SetNeutralAttack(crestType.ToString());
        }

        public void SetNeutralAttack(string sourceId)
        {
            NeutralAttacks.ApplyNeutralAttack(sourceId);
        }

        public void SetUpAttack(VanillaCrestType crestType)
        {
            SetUpAttack(crestType.ToString());
        }

        public void SetUpAttack(string sourceId)
        {
            UpAttacks.ApplyUpAttack(sourceId);
        }

        public void SetDownAttack(VanillaCrestType crestType)
        {
            DownAttacks.ApplyDownAttack(crestType);
        }

        public void SetDashAttack(VanillaCrestType crestType)
        {
            SetDashAttack(crestType.ToString());
        }

        public void SetDashAttack(string sourceId)
        {
            DashAttacks.ApplyDashAttack(sourceId);
        }

        public void SetBindOutcome(VanillaCrestType crestType)
        {
            BindOutcome.ApplyBindOutcome(crestType);
        }

        public void SetBindOutcome(string outcomeId)
        {
            BindOutcome.ApplyBindOutcome(outcomeId);
        }

        public void SetBaseOverrideClips(IEnumerable<tk2dSpriteAnimationClip> baseClips)
        {
            _context.SetBaseOverrideClips(baseClips);
        }

        internal static void InitializeAllOnHeroAwake()
        {
            foreach (CrestMovesetComposer composer in _composers)
            {
                composer.RunGuarded("hero awake", composer.InitializeOnHeroAwake);
            }
        }

        internal static void InitializeAllOnHeroStart(HeroController hc)
        {
            foreach (CrestMovesetComposer composer in _composers)
            {
                composer.RunGuarded("hero start", () => composer.BindOutcome.InitializeOnHeroStart(hc));
            }
        }

        /// <summary>
        /// Only composers whose HeroConfig is the very object the hero currently uses get their
        /// timing applied. Other registered crests are skipped.
        /// </summary>
        internal static void ApplyAttackTiming(
            HeroController hc,
            GlobalEnums.AttackDirection direction)
        {
            foreach (CrestMovesetComposer composer in _composers)
            {
                if (!ReferenceEquals(hc.crestConfig, composer.CrestData.Moveset.HeroConfig))
                {
                    continue;
                }

                composer.RunGuarded(
                    "attack timing",
                    () => composer.ApplyDirectionTiming(hc, direction));
            }
        }

        internal static void ApplyRageAttacks(HeroController hc)
        {
            // Rage attacks are swapped in only during rage mode, and only when the hero's current
            // config group is this crest's and the context has a rage group.
            if (!hc.WarriorState.IsInRageMode)
            {
                return;
            }

            foreach (CrestMovesetComposer composer in _composers)
            {
                HeroController.ConfigGroup configGroup = composer.CrestData.Moveset.ConfigGroup;
                HeroController.ConfigGroup rageAttacks = composer._context.RageAttacks;
                if (rageAttacks != null
                    && configGroup != null
                    && ReferenceEquals(hc.CurrentConfigGroup, configGroup))
                {
                    hc.SetConfigGroup(configGroup, rageAttacks);
                }
            }
        }

        internal static bool HasWandererLuck(HeroController hc)
        {
            // Needs at least 9 silk, no maggoted state, and some equipped composed crest whose
            // bind outcome is Wanderer. For example, 8 silk returns false whatever crest is worn.
            return hc.playerData.silk >= 9
                && !hc.cState.isMaggoted
                && _composers.Exists(composer =>
                    composer.CrestData.IsEquipped
                    && composer.BindOutcome.ActiveOutcome == VanillaCrestType.Wanderer);
        }

        internal static bool IsVoidBinding(HeroController hc)
        {
            return hc != null
                && hc.cState.isBinding
                && _composers.Exists(composer =>
                    composer.BindOutcome.IsVoidActive && composer.CrestData.IsEquipped);
        }

        /// <summary>
        /// Stops at the first composer whose dash slot starts the combo, so later composers are not
        /// tried.
        /// </summary>
        internal static bool TryStartWandererCombo(HeroController hc)
        {
            foreach (CrestMovesetComposer composer in _composers)
            {
                if (composer.DashAttacks.TryStartWandererCombo(hc))
                {
                    return true;
                }
            }

            return false;
        }

        internal static void NotifyEnemyDamaged(HealthManager enemy, HitInstance hit)
        {
            foreach (CrestMovesetComposer composer in _composers)
            {
                composer.RunGuarded("enemy hit", () => composer.BindOutcome.HandleEnemyDamaged(enemy, hit));
            }
        }

        /// <summary>
        /// Up timing comes from the active up source's config group, and down timing from the
        /// vanilla catalog by enum. Every other direction uses the neutral source. If the moveset
        /// or the resolved config is null, no timing is copied.
        /// </summary>
        private void ApplyDirectionTiming(HeroController hc, GlobalEnums.AttackDirection direction)
        {
            HeroConfigNeedleforge moveset = CrestData.Moveset.HeroConfig;
            HeroControllerConfig config;
            switch (direction)
            {
                case GlobalEnums.AttackDirection.upward:
                    config = _context.FindSource(UpAttacks.ActiveUpAttack)?.FindConfigGroup(hc)?.Config;
                    break;
                case GlobalEnums.AttackDirection.downward:
                    config = VanillaCrestCatalog.FindVanillaConfigGroup(
                        hc,
                        DownAttacks.ActiveDownAttack)?.Config;
                    break;
                default:
                    config = _context.FindSource(NeutralAttacks.ActiveNeutralAttack)?.FindConfigGroup(hc)?.Config;
                    break;
            }

            if (moveset != null && config != null)
            {
                CrestComposerContext.ApplyAttackTiming(moveset, config);
            }
        }

        private void InitializeOnHeroAwake()
        {
            // Subscribers run before the context begins hero awake, so they can still change slots
            // that the composers below then build from.
            OnMovesetInitialized?.Invoke();
            _context.BeginHeroAwake();
            NeutralAttacks.InitializeOnHeroAwake();
            UpAttacks.InitializeOnHeroAwake();
            DownAttacks.InitializeOnHeroAwake();
            DashAttacks.InitializeOnHeroAwake();
            BindOutcome.InitializeOnHeroAwake();
            // Setup runs last, after every slot composer has assigned its objects to the config
            // group.
            CrestData.Moveset.ConfigGroup?.Setup();
        }

        /// <summary>
        /// Exceptions are logged with the crest name and stage and then swallowed, so the caller's
        /// loop over composers continues.
        /// </summary>
        private void RunGuarded(string stage, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _context.Logger?.LogError(
                    $"[CrestComposition] Composing '{CrestData.name}' failed at {stage}: {ex}");
            }
        }

        private static readonly List<CrestMovesetComposer> _composers = new List<CrestMovesetComposer>();
    }
}
