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
        private sealed partial class bm : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
            /// <summary>
            /// Resume state for MoveNext, set from the constructor argument.
            /// </summary>
            private int afi;

            /// <summary>
            /// Value handed to the caller at each yield.
            /// </summary>
            private object afj;

            public AutoPilot afk;

            public GameRoot root;

            private AutoPilot.ay afl;

            private MasterRoomController afm;

            private MasterRoomView afn;

            private CharacterCreator afo;

            private CreatorCatalog afp;

            private CharacterRecipe afq;

            private string afr;

            private bool afs;

            private float aft;

            private float afu;

            private Vector2 afv;

            private bool afw;

            private float afx;

            private float afy;

            private float afz;

            private int aga;

            /// <summary>
            /// a is the starting state, stored as given.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public bm(int a)
            {
                this.afi = a;
            }

            /// <summary>
            /// Nothing is held that needs releasing, so disposing does nothing.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
            }
        }
    }
}
