using System;
using System.Collections.Generic;

using CyleMex.Model;
using CyleMex.Net;

using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// Presentation events, kept for a short window and filtered on the way out.
    /// </summary>
    /// <remarks>
    /// A tick's events are kept for a few ticks, so a frame can carry recent events again; each
    /// recipient gets only the events whose emitter it may see (<see cref="Visibility"/>).
    /// </remarks>
    public sealed class EventLog
    {
        /// <summary>How many distinct warnings are logged.</summary>
        public const int MaxWarnings = 100;

        /// <summary>The most events one frame carries.</summary>
        private const int MaxEvents = 64;

        private readonly ContentIndex index;
        private readonly int window;
        private readonly IServerLog log;

        /// <summary>What each tick recorded, indexed by (tick mod window).</summary>
        private readonly List<Entry>[] ring;
        /// <summary>
        /// Which tick each slot currently holds; int.MinValue marks a slot never written, so no
        /// real tick matches it.
        /// </summary>
        private readonly int[] tickOf;

        private readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>Verdict maps emptied when their slot came round again, kept for later entries.</summary>
        private readonly Stack<Dictionary<int, bool>> verdictPool = new Stack<Dictionary<int, bool>>();

        /// <summary>
        /// Which seat each entity still in the world was, kept each tick for the entities that are
        /// gone by the time an event referring to them is recorded. Two maps swapped rather than
        /// rebuilt, so a steady match allocates nothing here.
        /// </summary>
        private Dictionary<int, int> ownerOf = new Dictionary<int, int>();
        /// <summary>
        /// Swapped with ownerOf each tick; its contents are stale until cleared.
        /// </summary>
        private Dictionary<int, int> ownerScratch = new Dictionary<int, int>();

        /// <summary>Events this instance could not send because their content id is not in the content.</summary>
        public int DroppedUnknown { get; private set; }

        public EventLog(ContentIndex index, int window, IServerLog log)
        {
            // The window sets how many ticks back an event may be resent, and so the largest Age a
            // record carries.
            if (window < 1 || window > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(window));
            }

            this.index = index ?? throw new ArgumentNullException(nameof(index));
            this.window = window;
            this.log = log ?? NullServerLog.Instance;

            ring = new List<Entry>[window];
            tickOf = new int[window];

            for (int slot = 0; slot < window; slot++)
            {
                ring[slot] = new List<Entry>();
                tickOf[slot] = int.MinValue;
            }
        }

        /// <summary>
        /// Records one committed tick's events, each stamped with the seq its context owner had at the time.
        /// </summary>
        public void Add(int tick, List<SimEvent> events, World world, IReadOnlyDictionary<int, uint> seqOfPlayer)
        {
            int slot = Slot(tick);
            List<Entry> entries = ring[slot];

            // Reusing the slot drops the tick that was window ticks ago; its verdict maps go back
            // to the pool first.
            Recycle(entries);
            tickOf[slot] = tick;

            foreach (SimEvent e in events)
            {
                // Events that cannot be described, such as unknown content ids, take no Seq, so
                // Seq numbers stay dense within a tick.
                if (!TryRecord(in e, out EventRecord record))
                {
                    continue;
                }

                record.Seq = entries.Count;
                entries.Add(Describe(in e, in record, world, seqOfPlayer));
            }

            // Runs after the events are described, so lookups during Describe still see the
            // previous tick's owners for entities gone this tick.
            RememberOwners(world);
        }

        private void Recycle(List<Entry> entries)
        {
            foreach (Entry entry in entries)
            {
                if (entry.SeenBy != null)
                {
                    entry.SeenBy.Clear();
                    verdictPool.Push(entry.SeenBy);
                }
            }

            entries.Clear();
        }

        private Entry Describe(in SimEvent e, in EventRecord record,
            World world, IReadOnlyDictionary<int, uint> seqOfPlayer)
        {
            // A context owner of 0 gives a ContextSeq of 0 and, later, no context reference sent.
            int context = OwnerOf(e.ContextId, world);

            // Only events with an emitter get a verdict map; IsFor relies on SeenBy being non-null
            // whenever EmitterId is not 0.
            return new Entry
            {
                Record = record,
                EmitterId = EmitterOf(in e),
                SeenBy = EmitterOf(in e) != 0 ? verdictPool.Count > 0 ? verdictPool.Pop() : new Dictionary<int, bool>() : null,
                ContextId = e.ContextId,
                ContextPlayer = context,
                ContextSeq = context != 0 && seqOfPlayer != null && seqOfPlayer.TryGetValue(context, out uint seq)
                    ? seq : 0,
                TargetPlayer = OwnerOf(e.TargetId, world),
                OnlyForPlayer = e.LocalOnly ? ListenerOf(e.EntityId, world) : 0
            };
        }

        /// <summary>The seat a local event is for.</summary>
        /// <remarks>
        /// An event whose entity belongs to no seat is for nobody rather than everybody.
        /// </remarks>
        private int ListenerOf(int entityId, World world)
        {
            int seat = OwnerOf(entityId, world);
            // -1 matches no recipient, whereas 0 would mean every recipient.
            return seat != 0 ? seat : -1;
        }

        /// <summary>
        /// The entity an event is a presentation of — the one whose visibility decides who is sent it.
        /// 0 for the ones that stand alone.
        /// </summary>
        private static int EmitterOf(in SimEvent e)
        {
            switch (e.Type)
            {
                case SimEventType.Hit:
                    // A hit is shown as belonging to what was hit, falling back to the entity that
                    // dealt it.
                    return e.TargetId != 0 ? e.TargetId : e.EntityId;

                case SimEventType.Spawn:
                    // A spawn with no target is judged by its context entity.
                    return e.TargetId != 0 ? e.TargetId : e.ContextId;

                case SimEventType.Cowardice:
                    return e.TargetId;

                case SimEventType.Cavitation:
                case SimEventType.Effect:
                    return e.EntityId;

                default:
                    return 0;
            }
        }

        private int OwnerOf(int entityId, World world)
        {
            if (entityId == 0)
            {
                return 0;
            }

            // A live entity's current owner wins over the remembered one.
            Entity live = world.Find(entityId);

            if (live != null)
            {
                return PlayerOf(live);
            }

            // An entity neither live nor seen last tick belongs to nobody.
            return ownerOf.TryGetValue(entityId, out int seat) ? seat : 0;
        }

        private static int PlayerOf(Entity e)
        {
            // Fighters own themselves; other entities take their owner's seat, or 0 without an
            // owner.
            return e is Fighter fighter ? fighter.PlayerId : e.Owner?.PlayerId ?? 0;
        }

        /// <summary>Records who each entity around belonged to, for events that outlive them.</summary>
        private void RememberOwners(World world)
        {
            ownerScratch.Clear();

            foreach (Entity e in world.AllEntities())
            {
                ownerScratch[e.Id] = PlayerOf(e);
            }

            // Actors a fighter has pending are not in the world yet, but events can already refer to them.
            foreach (Fighter controlled in world.Fighters)
            {
                foreach (Actor pending in controlled.PendingActors)
                {
                    ownerScratch[pending.Id] = controlled.PlayerId;
                }
            }

            (ownerOf, ownerScratch) = (ownerScratch, ownerOf);
        }

        private bool TryRecord(in SimEvent e, out EventRecord r)
        {
            r = new EventRecord
            {
                Type = WireEvents.FromSim(e.Type),
                Team = TeamOf(e.Team)
            };

            switch (e.Type)
            {
                case SimEventType.Sound:
                    r.Pitch = e.A;
                    r.Volume = e.B;
                    // Sounds and effects whose id is missing from the content make the whole event
                    // drop; TryIndex counts it.
                    return TryIndex(index.Sounds, e.Id, "sound", out r.Id);

                case SimEventType.Hit:
                    SetPosition(ref r, in e);
                    r.Amount = (int)e.A;
                    // Negative entity ids are sent as 0.
                    r.SourceId = Math.Max(0, e.EntityId);
                    return true;

                case SimEventType.Cavitation:
                    SetPosition(ref r, in e);
                    r.Dir = AngleOf(e.Direction);
                    r.Power = e.A;
                    r.Size = e.B;
                    return true;

                case SimEventType.Spawn:
                    SetPosition(ref r, in e);
                    r.Dir = AngleOf(e.Direction);
                    r.Speed = e.A;
                    return true;

                case SimEventType.Effect:
                    SetPosition(ref r, in e);
                    r.Rotation = e.A;
                    r.Scale = e.B;
                    return TryIndex(index.Effects, e.Id, "effect", out r.Id);

                case SimEventType.Death:
                    SetPosition(ref r, in e);
                    r.Rotation = e.A;
                    r.Size = e.B;
                    // A death is always recorded; its effect index may be -1.
                    r.Id = DeathEffectIndex(e.Id);
                    return true;

                case SimEventType.Carried:
                    // Nothing to index, nothing that can miss.
                    return true;

                case SimEventType.Narration:
                    return TryState(e.Id, out r.State);

                case SimEventType.Cowardice:
                    // A cowardice event without a positive target has nothing to be judged against
                    // and is dropped.
                    if (e.TargetId <= 0)
                    {
                        return false;
                    }

                    SetPosition(ref r, in e);
                    r.Dir = AngleOf(e.Direction);
                    // Amounts are rounded and clamped to 0..1,000,000, and a non-finite value
                    // becomes 0, so the int cast cannot overflow; 12.6 gives 13.
                    r.Amount = SimLimits.IsFinite(e.A) ? (int)Math.Round(Math.Max(0f, Math.Min(e.A, 1_000_000f))) : 0;
                    r.SourceId = e.TargetId;
                    r.Melee = e.B > 0f;
                    return true;

                case SimEventType.TickDamage:
                    r.Amount = SimLimits.IsFinite(e.A) ? (int)Math.Round(Math.Max(0f, Math.Min(e.A, 1_000_000f))) : 0;
                    r.SourceId = Math.Max(0, e.EntityId);
                    return true;

                default:
                    return false;
            }
        }

        private static void SetPosition(ref EventRecord r, in SimEvent e)
        {
            r.X = e.Position.x;
            r.Y = e.Position.y;
        }

        /// <summary>
        /// The angle of <paramref name="direction"/>; 0 for the zero vector.
        /// </summary>
        private static float AngleOf(Vector2 direction)
        {
            return direction == Vector2.zero ? 0f : SimMath.Angle(direction);
        }

        private static int TeamOf(Team team)
        {
            return Mathf.Clamp((int)team, 0, 6);
        }

        private bool TryIndex(IdTable table, string id, string what, out int at)
        {
            at = table.IndexOf(id);

            if (at >= 0)
            {
                return true;
            }

            DroppedUnknown++;
            WarnOnce($"{what} '{id}' is not in the content: its events are not sent");
            return false;
        }

        /// <summary>
        /// Death effects are the one optional reference: an empty id plays nothing, and an unknown
        /// one still lets the kill go out without its effect rather than vanishing with it.
        /// </summary>
        private int DeathEffectIndex(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }

            int at = index.Effects.IndexOf(id);

            if (at < 0)
            {
                WarnOnce($"death effect '{id}' is not in the content: deaths are sent without it");
            }

            return at;
        }

        private static bool TryState(string name, out int state)
        {
            state = 0;

            // Names that parse to a state after Over, or numeric strings outside the enum, are
            // rejected.
            if (!Enum.TryParse(name, out MatchState sim) || sim > MatchState.Over)
            {
                return false;
            }

            state = (int)sim;
            return true;
        }

        private void WarnOnce(string message)
        {
            // Past MaxWarnings distinct messages nothing more is logged, even new ones; repeats
            // are never logged twice.
            if (warned.Count >= MaxWarnings || !warned.Add(message))
            {
                return;
            }

            log.Warn($"[Match] {message}");
        }

        /// <summary>
        /// Selects what one recipient's frame carries, newest first: the frame's own tick, then the
        /// ticks before it within the window, until <see cref="MaxEvents"/> are taken. Only events the
        /// recipient may see are selected.
        /// </summary>
        public void Select(int frameTick, in ViewPoint view, uint ackSeq, World world, List<EventRecord> into)
        {
            for (int behind = 0; behind < window; behind++)
            {
                int at = frameTick - behind;
                int slot = Slot(at);

                // Skips slots that hold another tick or none, such as the start of a match or a
                // gap in ticks.
                if (tickOf[slot] != at)
                {
                    continue;
                }

                foreach (Entry entry in ring[slot])
                {
                    // The cap is checked before each entry, so a frame holds at most MaxEvents,
                    // with older ticks cut first.
                    if (into.Count >= MaxEvents)
                    {
                        return;
                    }

                    if (IsFor(in entry, in view, world))
                    {
                        // The age given is how many ticks behind the frame the event was recorded.
                        into.Add(ForRecipient(in entry, behind, view.PlayerId, ackSeq));
                    }
                }
            }
        }

        /// <summary>Whether an event is for this recipient, reading the emitter's recorded verdicts
        /// or computing them from the live world.</summary>
        private static bool IsFor(in Entry entry, in ViewPoint view, World world)
        {
            // Local events are tested first, so a -1 listener is refused to everyone before
            // visibility is read.
            if (entry.OnlyForPlayer != 0 && entry.OnlyForPlayer != view.PlayerId)
            {
                return false;
            }

            if (entry.EmitterId == 0)
            {
                return true;
            }

            // The first answer for a player sticks for as long as the entry lives, so later frames
            // resending it agree even if the emitter moved.
            if (entry.SeenBy.TryGetValue(view.PlayerId, out bool cached))
            {
                return cached;
            }

            Entity emitter = world.Find(entry.EmitterId);
            // An emitter no longer in the world is shown to everyone.
            bool allows = emitter == null
                || Visibility.AllowsEmitter(in view, emitter);
            entry.SeenBy[view.PlayerId] = allows;

            return allows;
        }

        /// <summary>An event's content with this recipient's age, ownership and context reference
        /// filled in. The context reference is sent only to the player it belongs to.</summary>
        private static EventRecord ForRecipient(in Entry entry, int age, ushort playerId, uint ackSeq)
        {
            EventRecord send = entry.Record;
            send.Age = age;
            // A target owner of 0 never matches, so events on unowned entities are never flagged
            // own.
            send.OnOwn = entry.TargetPlayer != 0 && entry.TargetPlayer == playerId;

            send.HasContext = EventRecord.TakesContext(send.Type)
                && entry.ContextPlayer != 0 && entry.ContextPlayer == playerId && entry.ContextId > 0;
            send.ContextId = send.HasContext ? entry.ContextId : 0;
            send.ContextSeqDelta = send.HasContext ? SeqDelta(entry.ContextSeq, ackSeq) : 0;
            return send;
        }

        /// <summary>
        /// The context seq relative to the recipient's ack, clamped into an int.
        /// </summary>
        private static int SeqDelta(uint contextSeq, uint ackSeq)
        {
            // Done in long so ack values either side of the context seq give a signed gap; 5
            // against 9 gives -4.
            long difference = (long)contextSeq - ackSeq;
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, difference));
        }

        private int Slot(int tick)
        {
            // Negative ticks still map into 0..window-1; with window 4, tick -1 gives slot 3.
            return ((tick % window) + window) % window;
        }

        /// <summary>One recorded presentation event, with what filtering needs kept alongside it.</summary>
        private struct Entry
        {
            public EventRecord Record;

            /// <summary>The entity the event is a presentation of; 0 when it stands alone.</summary>
            public int EmitterId;

            public int ContextId;

            /// <summary>The player the event's context entity belonged to; 0 where there is none.</summary>
            public int ContextPlayer;

            public uint ContextSeq;

            public int TargetPlayer;

            /// <summary>
            /// The one player this may be sent to: 0 for any of them, -1 for none.
            /// </summary>
            public int OnlyForPlayer;

            /// <summary>Whether the emitter was visible to each player, cached as players are asked.
            /// Null when there is no emitter.</summary>
            public Dictionary<int, bool> SeenBy;
        }
    }
}
