using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>A model shown in posed, live 3D.</summary>
    public interface IModelPreview : IDisposable
    {
        /// <summary>
        /// Returns false when the model cannot be shown; Problem then holds the reason.
        /// </summary>
        bool Show(string modelJson, string posesJson);
        bool Show(JObject model, JObject poses);

        /// <summary>Show the character a class id describes: its own model and poses. False when
        /// it cannot be shown.</summary>
        bool ShowClass(string classId);

        /// <summary>One row, one pose, at a time in ticks.</summary>
        void Pose(int row, int col, float ticks);
        /// <summary>
        /// The sheet row Pose is given for a stunned character.
        /// </summary>
        int StunRow { get; set; }

        /// <summary>The turn the character takes around the up axis. Degrees.</summary>
        float Yaw { get; set; }

        /// <summary>Columns per sheet row to draw: 0 is all of them.</summary>
        int Columns { get; set; }

        /// <summary>What the preview is drawn onto — null where nothing renders.</summary>
        Texture Texture { get; }

        /// <summary>The last error, if any.</summary>
        string Problem { get; }

        /// <summary>
        /// Advance one frame. dt is seconds. The presenter calls Tick once per update.
        /// </summary>
        void Tick(float dt);

        /// <summary>
        /// Write what <see cref="Texture"/> is showing as a PNG. False when there is nothing to
        /// write or the file cannot be written.
        /// </summary>
        bool SavePng(string path);

        /// <summary>Still loading the model.</summary>
        bool Loading { get; }

        /// <summary>A model is loaded or loading.</summary>
        bool HasModel { get; }
    }
}
