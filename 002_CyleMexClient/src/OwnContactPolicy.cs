using System;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Client
{
    /// <summary>
    /// Decides which contacts the client simulates between its own-owned entities and the rest.
    /// Own-owned pairs interact fully, pairs with nothing owned here do not interact, and level
    /// objects owned here never interact with entities owned elsewhere.
    /// </summary>
    public sealed class OwnContactPolicy : IContactPolicy
    {
        /// <summary>On: an own fighter always meets other actors as a weak-full contact. Off: a
        /// proxy-owned shot meets it as a full contact instead.</summary>
        public bool OwnShotsHit = true;

        /// <summary>On: an own actor whose definition predicts contact passes through fighters
        /// owned elsewhere.</summary>
        public bool PredictedContacts = true;

        public PairMode Classify(Entity a, Entity b)
        {
            // Only the OwnMutable role counts as owned here; every other role, Proxy included, is
            // treated as owned elsewhere.
            bool aOwn = a.Role == EntityRole.OwnMutable;
            bool bOwn = b.Role == EntityRole.OwnMutable;
            // Neither side is owned here, so the client makes no prediction for the pair and
            // leaves it to the authoritative world.
            if (!aOwn && !bOwn) return PairMode.NoInteraction;
            if (aOwn && bOwn) return PairMode.Full;

            Entity own = aOwn ? a : b;
            Entity other = aOwn ? b : a;
            // A level object owned here is checked before any fighter rule, so it never touches
            // anything owned elsewhere.
            if (own is Actor me && me.IsLevelObject) return PairMode.NoInteraction;

            // This runs before the fighter-on-fighter rule, so an own fighter whose definition
            // predicts contact passes through proxies without the knock check.
            if (other is Fighter && own is Actor mine && mine.Def.PredictContact && PredictedContacts) return PairMode.NoInteraction;
            if (other is Fighter fighter && own is Fighter myFighter)
            {
                // The two fighters meet fully only if the proxy is being pushed clear by something
                // not owned here; otherwise the own fighter yields as a weak contact.
                return KnockedClear(myFighter, fighter) ? PairMode.Full : PairMode.Weak;
            }
            // The result is Full only when OwnShotsHit is off and the other actor is a shot with a
            // Proxy owner; in every other case it is WeakFull.
            if (own is Fighter && other is Actor shot) return OwnShotsHit || shot.Owner?.Role != EntityRole.Proxy || !OwnPredictor.IsShot(shot) ? PairMode.WeakFull : PairMode.Full;
            return PairMode.Full;
        }
        /// <summary>True when an immunity of <paramref name="proxy"/> comes from an actor not owned
        /// here whose knock carries farther than the two bodies' combined half widths.</summary>
        private static bool KnockedClear(Fighter own, Fighter proxy)
        {
            // For example, widths 20 and 30 give a bulk of 25, so a knock must carry more than 25
            // to count as clearing.
            float bulk = (own.Width + proxy.Width) * 0.5f;
            foreach (Immunity immunity in proxy.Immunities)
            {
                if (immunity.Source is Actor source && source.Role != EntityRole.OwnMutable && KnockDistance(source) > bulk)
                    return true;
            }
            return false;
        }
        /// <summary>Knock distance of an actor: v²/2a of its force and decay, zero for one that
        /// pushes nobody. Force with no decay carries past any finite distance.</summary>
        private static float KnockDistance(Actor a) => a.Force <= 0f ? 0f : (a.ForceDecay <= 0f ? float.PositiveInfinity : a.Force * a.Force / (2f * a.ForceDecay));

        /// <summary>
        /// Every pair is accepted and no state is held between these two calls.
        /// </summary>
        public bool BeginTransaction(Entity own, Entity proxy) => true;
        public void EndTransaction(Entity own, Entity proxy) { }
    }
    /// <summary>Loads the content database for room predictions on a worker thread. A request
    /// for the key of the latest started load joins it instead of starting a second one.</summary>
    public sealed class PredictionContent
    {
        private Job job;

        /// <summary>Why the latest started load failed, reported once loading settles.</summary>
        public string Error => job?.Done == true ? job.Error : null;

        /// <summary>The prepared database for <paramref name="key"/> if its load finished
        /// and the scripts loaded clean, else null. The first call for a key with an available source
        /// starts the load. Call from the main thread only.</summary>
        public CyleMex.Scripting.ContentDatabase Get(GameCommons.CustomContent.Hash32 key, Func<CyleMex.Scripting.IContentSource> source)
        {
            // A repeated key returns the running or finished job, including a failed one, so a
            // failure is not retried until another key is requested.
            if (job != null && job.Key.Equals(key))
                return job.Done ? job.Database : null;
            CyleMex.Scripting.IContentSource contentSource = source?.Invoke();
            // If no source is available, no job is recorded, so a later call with the same key
            // tries again.
            if (contentSource == null) return null;
            Job started = new() { Key = key };
            // The job is published before the worker starts, so any call during the load joins it
            // instead of starting a second one.
            job = started;
            ClientContent.StartWorker(() => Load(started, contentSource), "NQ prediction content");
            // The worker may already have finished by this point; the volatile read of Done makes
            // that safe to check.
            return started.Done ? started.Database : null;
        }
        /// <summary>Worker body: stores the database before <c>Done</c>, whose write the main
        /// thread's acquire pairs with.</summary>
        private static void Load(Job j, CyleMex.Scripting.IContentSource source)
        {
            try
            {
                CyleMex.Scripting.ContentDatabase database = CyleMex.Scripting.ContentDatabase.Load(new CyleMex.Scripting.ContentLoadOptions
                {
                    Source = source,
                    Mode = CyleMex.Scripting.ContentLoadMode.Strict,
                    Log = new GameCommons.Lua.CollectingLuaLog(),
                });
                // A database that loads but reports unusable content or a faulted Lua state is
                // dropped and recorded as an error.
                if (database.Report.IsUsable && !database.Lua.Health.Faulted) j.Database = database;
                else j.Error = "the room's scripts did not load";
            }
            catch (Exception e) { j.Error = e.Message; }
            finally { j.Done = true; }
        }
        private sealed class Job
        {
            /// <summary>Key the database is prepared for.</summary>
            public GameCommons.CustomContent.Hash32 Key;
            /// <summary>Set by the worker after it stores the database or records a failure.</summary>
            public volatile bool Done;
            public CyleMex.Scripting.ContentDatabase Database;
            public string Error;
        }
    }
    /// <summary>
    /// Presentation correction for a client-owned fighter. The body renders its position plus
    /// <see cref="Offset"/>, and <see cref="Advance"/> walks the offset back to zero.
    ///
    /// Size rules keep legitimate motion out of the offset:
    /// - beyond <see cref="SnapDistance"/> (<see cref="CatchUpDistance"/> for external
    ///   corrections) no glide exists: the correction is shown at once;
    /// - small corrections ride a halving curve;
    /// - an external correction above <see cref="SmallCorrection"/> rides a linear catch-up
    ///   curve over at least four ticks.
    /// </summary>
    public sealed class RenderSmoother
    {
        /// <summary>Beyond this distance the glide never happens.</summary>
        public const float SnapDistance = 64f;
        /// <summary>Beyond this distance external corrections snap too.</summary>
        public const float CatchUpDistance = 600f;
        /// <summary>Offsets up to this distance glide with the short half-life; larger external corrections catch up linearly.</summary>
        public const float SmallCorrection = 16f;
        public const float SmallHalfLife = 4f;
        public const float LargeHalfLife = 8f;
        /// <summary>Corrections this small aren't drawn at all.</summary>
        public const float Negligible = 0.01f;

        public Vector2 Offset { get; private set; }

        public long Smoothed { get; private set; }
        public long CatchUps { get; private set; }
        public long Snaps { get; private set; }

        /// <summary>Remaining ticks of the linear catch-up curve; zero while the halving curve runs.</summary>
        private float catchUpTicks;

        public void Correct(Vector2 delta, bool external, bool snap, int lead)
        {
            float distance = delta.magnitude;
            // A NaN or infinite delta, a requested snap, or a delta over the limit clears the
            // offset rather than gliding.
            if (!float.IsFinite(distance) || snap || distance > (external ? CatchUpDistance : SnapDistance))
            {
                Reset();
                Snaps++;
                return;
            }
            // A correction this small changes nothing, but it also leaves any running catch-up
            // curve as it is.
            if (distance < Negligible) return;
            // The body has already jumped by delta, so subtracting it keeps the drawn position
            // where it was; Advance then eases it across.
            Offset -= delta;
            if (external && distance > SmallCorrection)
            {
                // The curve lasts at least four ticks; for example, a lead of 20 gives 10 ticks.
                catchUpTicks = Mathf.Max(4f, lead * 0.5f);
                CatchUps++;
                return;
            }
            // A small correction cancels any catch-up in progress, and the whole offset switches
            // to the halving curve.
            catchUpTicks = 0f;
            Smoothed++;
        }

        /// <summary>Walk the offset back by <paramref name="ticks"/> of simulated time.</summary>
        public void Advance(float ticks)
        {
            // This check also rejects NaN ticks.
            if (!(ticks > 0f) || Offset == Vector2.zero) return;
            if (catchUpTicks > 0f)
            {
                float step = Mathf.Min(ticks, catchUpTicks);
                // Scaling by the remaining fraction makes the offset reach exactly zero when
                // catchUpTicks runs out; for example, 2 of 4 ticks halves it.
                Offset *= 1f - step / catchUpTicks;
                catchUpTicks -= step;
            }
            else
            {
                // Offsets above SmallCorrection decay with the longer half-life; for example,
                // after 8 ticks a 40-pixel offset falls to 20.
                float halfLife = Offset.magnitude <= SmallCorrection ? SmallHalfLife : LargeHalfLife;
                Offset *= Mathf.Pow(0.5f, ticks / halfLife);
            }
            // Once the offset is under 0.01 pixels it is cleared, so the halving curve ends
            // instead of running forever.
            if (Offset.sqrMagnitude < 0.0001f) Reset();
        }

        public void Reset()
        {
            Offset = Vector2.zero;
            catchUpTicks = 0f;
        }
    }
}
