/*
 * Declares the fields of BullyRebuildMachine, a nested AutoPilot enumerator shaped like
 * BombMachine. It holds a state number and current value, the pilot and root it works against, and
 * a scope. It also keeps lobby, view, creator and catalog references, plus fields for values
 * recorded during a run. Construction only stores the start state.
 */
using System;
using System.Collections;
using CyleMex.Model;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot
    {
        private sealed partial class BullyRebuildMachine : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
            /// <summary>
            /// state selects the next step, in the same way as BombMachine's field.
            /// </summary>
            private int state;

            private object current;

            public AutoPilot pilot;

            public GameRoot root;

            private AutoPilot.BullyRebuildScope scope;

            private MasterRoomController lobby;

            private MasterRoomView view;

            private CharacterCreator creator;

            private CreatorCatalog catalog;

            private CharacterRecipe bully;

            private string picked;

            private bool centredBefore;

            private float hpBefore;

            private float hpAfterOne;

            private Vector2 spotBefore;

            private bool broken;

            private float stolenBefore;

            private float before;

            private float after;

            private int start;

            /// <summary>
            /// startState is the starting state, stored as given.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public BullyRebuildMachine(int startState)
            {
                this.state = startState;
            }

            /// <summary>
            /// Dispose is empty, so ending the enumerator early runs no cleanup.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }
        }
    }
}
