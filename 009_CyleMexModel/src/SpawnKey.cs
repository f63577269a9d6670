/*
 * SpawnKey builds immutable identity keys of three kinds through its static factories:
 * authored-track spawns, children dispatched from a parent key, and hook fires. The private
 * constructor records the parent-chain depth and folds the kind, track name, input ordinal, step,
 * ordinal and parent's SeedHash into a 64-bit SeedHash. Equality compares every public field
 * except SeedHash, including the whole Parent chain. GetHashCode uses its own separate 32-bit mix.
 */
using System;
using UnityEngine;

namespace CyleMex.Model {
    /// <summary>
    /// The cross-peer, replay-stable identity of an entity within one run.
    /// </summary>
    public sealed class SpawnKey : IEquatable<SpawnKey> {
        public readonly SpawnKeyKind Kind;
        public readonly string TrackName;
        public readonly uint Seq;
        public readonly uint InputOrdinal;
        public readonly int Step;
        public readonly int Ordinal;
        public readonly SpawnKey Parent;

        public readonly ulong SeedHash;

        /// <summary>
        /// Counts parent links: a root key is 0 and its child is 1. ForChild reads it to cap
        /// nesting.
        /// </summary>
        private readonly int depth;

        private SpawnKey(SpawnKeyKind kind, string trackName, uint seq, uint inputOrdinal,
                         int step, int ordinal, SpawnKey parent) {
            Kind = kind;
            TrackName = trackName;
            Seq = seq;
            InputOrdinal = inputOrdinal;
            Step = step;
            Ordinal = ordinal;
            Parent = parent;
            depth = parent == null ? 0 : parent.depth + 1;

            // Each field is XORed in, then the 64-bit product wraps. The parent's SeedHash goes in
            // last, so two children with the same ordinal under different parents get different
            // seeds.
            ulong hash = 14695981039346656037ul;
            hash = (hash ^ (byte)kind) * 1099511628211ul;
            if (trackName != null) {
                foreach (char c in trackName) {
                    hash = (hash ^ c) * 1099511628211ul;
                }
            }
            hash = (hash ^ inputOrdinal) * 1099511628211ul;
            hash = (hash ^ (uint)step) * 1099511628211ul;
            hash = (hash ^ (uint)ordinal) * 1099511628211ul;
            if (parent != null) {
                hash = (hash ^ parent.SeedHash) * 1099511628211ul;
            }
            SeedHash = hash;
        }

        /// <summary>Key for an entity born at `step` of the authored track with the given start.</summary>
        public static SpawnKey ForTrack(string trackName, uint startSeq, uint startOrdinal,
                                        int step, int ordinal) {
            return new SpawnKey(SpawnKeyKind.Track, trackName, startSeq, startOrdinal, step, ordinal, null);
        }

        /// <summary>Key for an entity dispatched by a handler on the parent entity.</summary>
        public static SpawnKey ForChild(SpawnKey parent, int ordinal) {
            // A root sits at depth 0, so children can go down to depth 8. Asking for a child of a
            // depth-8 key returns null, as does passing a null parent, so callers must handle
            // null.
            if (parent == null || parent.depth >= 8) {
                return null;
            }
            return new SpawnKey(SpawnKeyKind.Child, null, 0, 0, 0, ordinal, parent);
        }

        /// <summary>Key for an engine-speaks-YAML hook fire.</summary>
        public static SpawnKey ForHook(uint seq, uint inputOrdinal, int ordinal) {
            return new SpawnKey(SpawnKeyKind.Hook, null, seq, inputOrdinal, 0, ordinal, null);
        }

        public bool Equals(SpawnKey other) {
            // A matching reference returns early and skips the recursive Parent comparison.
            if ((object)this == (object)other) return true;
            if (other == null) return false;
            // Depth is left out of equality; it follows from Parent.
            return Kind == other.Kind &&
                   TrackName == other.TrackName &&
                   Seq == other.Seq &&
                   InputOrdinal == other.InputOrdinal &&
                   Step == other.Step &&
                   Ordinal == other.Ordinal &&
                   object.Equals(Parent, other.Parent);
        }

        public override bool Equals(object obj) => obj is SpawnKey other && Equals(other);

        /// <summary>
        /// Recurses through Parent, so the cost grows with chain depth, up to nine levels. The
        /// unchecked block lets the multiplies wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hash = (byte)Kind;
                hash = hash * 397 ^ (TrackName?.GetHashCode() ?? 0);
                hash = hash * 397 ^ (int)Seq;
                hash = hash * 397 ^ (int)InputOrdinal;
                hash = hash * 397 ^ Step;
                hash = hash * 397 ^ Ordinal;
                hash = hash * 397 ^ (Parent?.GetHashCode() ?? 0);
                return hash;
            }
        }

        public override string ToString() {
            switch (Kind) {
                case SpawnKeyKind.Track:
                    return $"Track({TrackName}@{Seq}, step {Step}, #{Ordinal})";
                case SpawnKeyKind.Child:
                    // Interpolating Parent calls its ToString, so the whole ancestor chain is
                    // printed nested.
                    return $"Child({Parent}, #{Ordinal})";
                default:
                    return $"Hook({Seq}, #{Ordinal})";
            }
        }
    }
}
