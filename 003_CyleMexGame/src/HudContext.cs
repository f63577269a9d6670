using System;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.Game;

/// <summary>What the fight widgets and the heads-up display read each frame. A small
/// class rather than a dozen parameters, because both tick from it every frame.</summary>
public sealed class HudContext
{
    public Match Match;
    public IWorldPointer Camera;
    /// <summary>
    /// Takes the message text and its colour.
    /// </summary>
    public Action<string, Color> Announce;

    /// <summary>Whose eyes these are: the fighter under the local keyboard.</summary>
    public Fighter Viewer;
}
