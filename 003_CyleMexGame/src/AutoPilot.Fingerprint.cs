using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Game
{
    /// A checksum of the float maths the simulation steps on (trigonometry, square roots,
    /// normalising, angle wrapping): two machines that print the same fingerprint step a match alike.
    public static class MathFingerprint
    {
        public static string Compute()
        {
            uint hash = 2166136261;
            void Mix(float f)
            {
                foreach (byte b in System.BitConverter.GetBytes(f))
                    hash = (hash ^ b) * 16777619;
            }
            Vector2 at = new Vector2(12.5f, -7.25f);
            for (int i = 0; i < 360; i++)
            {
                float angle = i * 0.0174532924f * 7.3f;
                Vector2 dir = SimMath.Direction(angle);
                at += dir * (1.5f + i % 7 * 0.25f);
                Mix(dir.x);
                Mix(dir.y);
                Mix(SimMath.Angle(at));
                Mix(SimMath.WrapAngle(angle));
                Mix(SimMath.NormalizeOrZero(at).x);
                Mix(Mathf.Sqrt(at.sqrMagnitude));
                Mix(at.x * 0.1f + at.y / 3f);
            }
            return hash.ToString("x8");
        }
    }
}
