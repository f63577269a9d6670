using System.Collections.Generic;
using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>What classes and actors share: identity, size, shape, looks and contacts.</summary>
    public class EntityDef
    {
        public string Id;
        public string DisplayName;
        /// <summary>Width (x) and length (y) before any size multiplier.</summary>
        public Vector2 BaseSize = new Vector2(16f, 16f);
        public ShapeKind Shape = ShapeKind.Box;
        public float SizeMultiplier = 1f;
        public SpriteSheetDef Sprite;
        public bool Shadow;
        public Dictionary<string, object> ViewHints;
        public CollisionProfile Collision = CollisionProfile.None;

        public override string ToString() => Id;
    }

    /// <summary>A playable class (or an NPC's).</summary>
    public sealed class FighterDef : EntityDef
    {
        public float RunSpeed = 5f;
        public float MaxHealth = 350f;
        public float MaxEnergy = 60f;
        /// <summary>Ticks the charge takes to fill.</summary>
        public float MaxCharge = 60f;
        /// <summary>Scales the damage this class's actors deal.</summary>
        public float DamageMultiplier = 1f;
        public int StunRow;
        /// <summary>Watches and never fights (the spectator class).</summary>
        public bool NonCombatant;
        public bool BothButtons;
        public string DeathEffect = "bloodsplat";
        public string Hud;
        public IFighterBehaviour Behaviour;
    }

    /// <summary>A projectile, a blast, a wall or any other thing a fighter or the arena puts in
    /// the world.</summary>
    public sealed class ActorDef : EntityDef
    {
        public float Damage;
        /// <summary>What a hit on a foe adds to the owner's energy.</summary>
        public float Energy;
        public float Force;
        public float ForceDecay;
        /// <summary>Lifetime in ticks; 0 lives until killed.</summary>
        public float Time;
        public float Speed;
        /// <summary>Ticks a target stays immune after a hit; 0 for as long as the actor lives.</summary>
        public int ImmunityTime;
        public bool Guardable = true;
        public bool Reflectable;
        public MovementMode Movement;
        public OwnerSizeMode OwnerSize = OwnerSizeMode.Live;
        public bool BoundsCheck;
        /// <summary>Immunity it gave outlives it.</summary>
        public bool PersistentImmunity;
        /// <summary>It may hit its own owner; only its own side reports the contact.</summary>
        public bool SingleSidedSelfHit;
        /// <summary>Its size ignores the world's base size.</summary>
        public bool AbsoluteSize;
        /// <summary>Fighters it can collide with are pushed out of it.</summary>
        public bool Solid;
        public bool GhostVisible;
        public bool Static;
        public bool PredictContact;
        /// <summary>It still makes contact with invulnerable targets.</summary>
        public bool TouchesInvulnerable;
        public string TuningSection;
        public IActorBehaviour Behaviour;
    }

    public sealed class StatusDef
    {
        public string Id;
        public StatusStacking Stacking;
        public bool IsBuff;
        public SpriteSheetDef Overlay;
        public bool OverlayOnBody;
        public float OverlayScale = 1f;
        public float OverlayAlpha = 1f;
        public bool OverlayFollowsMovement;
        public bool TakesMountKey;
        public float CastBarTicks;
        /// <summary>A tuning path the cast bar's ticks are read from.</summary>
        public string CastBarTuning;
        public float[] CastBarColor;
        public bool Replicated;
        public IStatusBehaviour Behaviour;

        public bool HasCastBar => CastBarTicks > 0f || !string.IsNullOrEmpty(CastBarTuning);

        public override string ToString() => Id;
    }

    /// <summary>A custom (scripted) match mode.</summary>
    public sealed class ModeDef
    {
        public string Id;
        public string DisplayName;
        public string Description;
        public int MenuOrder;
        /// <summary>How many teams it takes exactly; 0 for any.</summary>
        public int Teams;
        public bool KillsScore;
        public bool UsesLives;
        public int RoundLives;
        public ModeEnding LastStanding;
        public bool ScoreEndsRound;
        public bool Sides;
        public bool ShuffleSpawns;
        public ModeRespawn Respawn;
        public bool WaitAtBase;
        public bool DeathRing;
        public bool MountsByDefault = true;
        public bool AllowsBots = true;
        public int UsualScore;
        public IModeBehaviour Behaviour;

        public override string ToString() => Id;
    }

    public sealed class SpriteSheetDef
    {
        public string Texture;
        public int FrameWidth;
        public int FrameHeight;
        public int Columns = 1;
        public int Rows = 1;
        public Vector2? Origin;
        public float Layer;
    }

    /// <summary>
    /// What an entity is (tags) and what it makes contact with: tags of foes (other teams),
    /// friends (its own team) and neutral ones (either).
    /// </summary>
    public sealed class CollisionProfile
    {
        public static readonly CollisionProfile None = new CollisionProfile(null, null, null, null);

        public readonly HashSet<string> Tags;
        public readonly HashSet<string> Neutral;
        public readonly HashSet<string> Foe;
        public readonly HashSet<string> Friend;

        public CollisionProfile(IEnumerable<string> tags, IEnumerable<string> neutral, IEnumerable<string> foe,
            IEnumerable<string> friend)
        {
            Tags = Set(tags);
            Neutral = Set(neutral);
            Foe = Set(foe);
            Friend = Set(friend);
        }

        private static HashSet<string> Set(IEnumerable<string> items) =>
            items == null ? new HashSet<string>() : new HashSet<string>(items);

        public bool HasTag(string tag) => tag != null && Tags.Contains(tag);

        /// <summary>Whether this profile makes contact with the other's tags.</summary>
        public bool Wants(CollisionProfile other, bool sameTeam)
        {
            var list = sameTeam ? Friend : Foe;
            foreach (var tag in other.Tags)
                if (Neutral.Contains(tag) || list.Contains(tag)) return true;
            return false;
        }

        /// <summary>A pair makes contact when either side wants the other.</summary>
        public static bool CanCollide(CollisionProfile a, CollisionProfile b, bool sameTeam) =>
            a != null && b != null && (a.Wants(b, sameTeam) || b.Wants(a, sameTeam));
    }
}
