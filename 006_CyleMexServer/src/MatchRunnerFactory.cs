/*
 * Wraps delegates as an IMatchRunnerFactory: Create forwards the package hash and the script flag
 * to the stored delegate, and CanStart asks the optional predicate, allowing every start when none
 * is given.
 */
using System;
using GameCommons.CustomContent;

namespace CyleMex.Server
{
    public sealed class MatchRunnerFactory : IMatchRunnerFactory
    {
        private readonly Func<Hash32, bool, IMatchRunner> create;
        private readonly Func<bool, bool> canStart;

        public MatchRunnerFactory(Func<Hash32, IMatchRunner> create)
        {
            if (create == null) throw new ArgumentNullException(nameof(create));
            // The one-argument form ignores hasScripts and leaves canStart null.
            this.create = (hash, _) => create(hash);
        }

        public MatchRunnerFactory(Func<Hash32, bool, IMatchRunner> create, Func<bool, bool> canStart = null)
        {
            this.create = create ?? throw new ArgumentNullException(nameof(create));
            this.canStart = canStart;
        }

        public IMatchRunner Create(Hash32 packageHash, bool hasScripts) => create(packageHash, hasScripts);

        public bool CanStart(bool hasScripts) => canStart?.Invoke(hasScripts) ?? true;
    }
}
