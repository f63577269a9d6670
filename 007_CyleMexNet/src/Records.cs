/*
 * Plain data records for per-player match statistics, individual stat contributions and static
 * entities, with no logic of their own. StaticRecord pairs an EntityRecord with its position,
 * rotation, final size, base dimensions and hit-box resize.
 */
namespace CyleMex.Net
{
    public struct StatLine
    {
        public int PlayerId;
        public int Kills;
        public int FriendlyKills;
        public int Deaths;
        public int Damage;
        public int FriendlyFire;
        public int SelfDamage;
        public int DamageTaken;
        public int FirstShare;
        public int ShareCount;
    }

    public struct StatShare
    {
        public int Line;
        public int Source;
        public int Amount;
    }

    public struct StaticRecord
    {
        public EntityRecord Record;
        public float X;
        public float Y;
        public float Rotation;
        public float FinalSize;
        public float BaseW;
        public float BaseL;
        public float HitBoxResize;
    }
}
