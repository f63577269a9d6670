using System;

namespace CyleMex.Presentation
{
    /// <summary>
    /// A component that renders models off-screen for script views. Consumers depend on the
    /// abstraction; the host composes the implementation and owns its lifetime. Optional —
    /// without it no preview is made.
    /// </summary>
    public static class ModelPreviews
    {
        /// <summary>Side of one preview image, in pixels.</summary>
        public const int Size = 512;

        /// <summary>Installed by the host while a 3d view is active; <see cref="Create"/> gives null without it.</summary>
        public static Func<IModelPreview> Factory;

        /// <summary>True while the factory is set — the 3d view mounted.</summary>
        public static bool Available => Factory != null;

        /// <summary>
        /// Each call asks the factory again; without a factory it returns null.
        /// </summary>
        public static IModelPreview Create() => Factory?.Invoke();
    }
}
