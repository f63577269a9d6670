using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>The driver behind an NPC or a bot's fighter: one input a tick.</summary>
    public class BotBrain
    {
        public virtual InputFrame Think(Fighter self, World world) =>
            InputFrame.Idle(self.Cursor, self.Rotation);
    }

    /// <summary>How well a bot plays.</summary>
    public sealed class BotSkill
    {
        public string Name;
        public int Level;
        /// <summary>Ticks before it reacts to what it sees.</summary>
        public int ReactionTicks;
        /// <summary>Ticks between its tactics' decisions.</summary>
        public int ThinkTicks;
        /// <summary>Aim scatter, in radians.</summary>
        public float AimError;
        /// <summary>How much of a target's motion it leads (0..1).</summary>
        public float LeadAccuracy;
        public float DodgeChance;
        /// <summary>The share of decisions it gets wrong.</summary>
        public float Mistakes;
        public float Aggression;

        public static readonly BotSkill Easy = new BotSkill
        {
            Name = "Easy", Level = 1, ReactionTicks = 24, ThinkTicks = 20, AimError = 0.25f, LeadAccuracy = 0.3f,
            DodgeChance = 0.2f, Mistakes = 0.3f, Aggression = 0.3f,
        };
        public static readonly BotSkill Medium = new BotSkill
        {
            Name = "Medium", Level = 2, ReactionTicks = 14, ThinkTicks = 12, AimError = 0.12f, LeadAccuracy = 0.6f,
            DodgeChance = 0.5f, Mistakes = 0.15f, Aggression = 0.5f,
        };
        public static readonly BotSkill Hard = new BotSkill
        {
            Name = "Hard", Level = 3, ReactionTicks = 8, ThinkTicks = 6, AimError = 0.05f, LeadAccuracy = 0.9f,
            DodgeChance = 0.8f, Mistakes = 0.05f, Aggression = 0.7f,
        };
        public static BotSkill Default => Medium;

        public static BotSkill Find(string name)
        {
            foreach (var s in new[] { Easy, Medium, Hard })
                if (string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    /// <summary>How a class's bot likes to fight.</summary>
    public sealed class BotStyle
    {
        public float Range = 280f;
        public float MinRange = 0f;
        public float MaxRange = 600f;
        /// <summary>How much it circles its target (0..1).</summary>
        public float Strafe = 0.5f;
        /// <summary>How far its attack reaches.</summary>
        public float Reach = 300f;
        /// <summary>Its shots' speed, for leading a moving target (0: no lead).</summary>
        public float Lead;
        public float TelegraphWidth = 40f;
        public bool Melee;

        public BotStyle Clone() => (BotStyle)MemberwiseClone();
    }

    /// <summary>A bot's own leanings, drawn once per bot.</summary>
    public sealed class BotPersonality
    {
        public float Aggression;
        public float Patience;
    }

    /// <summary>What a bot knows of a fighter: where it was last seen, and how it moved.</summary>
    public sealed class BotTrack
    {
        public Fighter Fighter;
        public Vector2 Position;
        public Vector2 Velocity;
        public bool Visible;
        public int SeenTick;
    }

    /// <summary>A region a strike will land on, read from a class's telegraph.</summary>
    public sealed class BotZone
    {
        public Vector2 Origin;
        public Vector2 Direction;
        public float Length;
        public float Width;
        public bool Line;
        public float Radius;
        public float Eta;
        public float Weight = 1f;
        public bool FaceAway;

        public bool Contains(Vector2 p, float margin)
        {
            if (!Line) return (p - Origin).sqrMagnitude <= (Radius + margin) * (Radius + margin);
            Vector2 rel = p - Origin;
            float along = Vector2.Dot(rel, Direction);
            float across = Mathf.Abs(Vector2.Dot(rel, new Vector2(-Direction.y, Direction.x)));
            return along >= -margin && along <= Length + margin && across <= Width * 0.5f + margin;
        }
    }

    /// <summary>How bots should read an actor as a threat (bots/threats.json).</summary>
    public sealed class BotThreatHint
    {
        public static readonly BotThreatHint Default = new BotThreatHint();

        public bool Ignore;
        /// <summary>Its blast radius (0: it hits only what it touches).</summary>
        public float Blast;
        /// <summary>It threatens where it stands, not where it flies.</summary>
        public bool Zone;
        public bool FaceAway;
        public float Weight = 1f;
        /// <summary>Slower than this, it is no projectile threat.</summary>
        public float MinSpeed;
        /// <summary>Its lifetime is its fuse.</summary>
        public bool FuseMs;
        public bool Lasting;
        /// <summary>The threat is its owner's position.</summary>
        public bool Owner;
    }

    /// <summary>Something about to hurt a bot: a shot, a zone or a telegraphed strike.</summary>
    public sealed class BotThreat
    {
        public string Kind;
        public Actor Actor;
        public Fighter Owner;
        public Vector2 Position;
        public Vector2 Velocity;
        /// <summary>Ticks until it lands.</summary>
        public float Eta;
        /// <summary>How far it will pass from the bot's edge (below 0: a hit).</summary>
        public float Miss;
        public float Damage;
        public float Weight = 1f;
        public bool Zone;
        public bool Line;
        public Vector2 LineOrigin;
        public Vector2 LineDirection;
        public bool Telegraph;
        public bool FaceAway;
        public bool Lasting;
        public bool FromAlly;
        public int FirstSeen;

        /// <summary>The bot has had the time to react to it.</summary>
        public bool Noticed(int tick, int reaction) => tick - FirstSeen >= reaction;
    }

    /// <summary>What a bot wants this tick.</summary>
    public sealed class BotIntent
    {
        public int Action;
        public Vector2 Aim;
        public bool HasAim;
        public bool SnapAim;
        public BotMoveMode Move;
        /// <summary>A direction (Direction) or a point (Pursue).</summary>
        public Vector2 MoveVector;
        /// <summary>The range to keep from the target (0: the style's).</summary>
        public float Range;
        /// <summary>No dodging: committed to the action.</summary>
        public bool NoDodge;

        public void Clear()
        {
            Action = 0;
            HasAim = false;
            SnapAim = false;
            Move = BotMoveMode.Stance;
            MoveVector = Vector2.zero;
            Range = 0f;
            NoDodge = false;
        }
    }
}
