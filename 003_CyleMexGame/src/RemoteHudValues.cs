/*
 * Serves lookups from a server-sent hud only when its ClassId matches the requested class;
 * otherwise every lookup reports Absent and false.
 */
namespace CyleMex.Game
{
    // Exposes the hud table a server sent, as an IHudValues source.
    public sealed class RemoteHudValues : IHudValues
    {
        private CyleMex.Client.RemoteHud hud;

        /// <summary>
        /// Each call replaces the held hud, and a mismatch or null clears it, so one instance can
        /// be reused.
        /// </summary>
        public RemoteHudValues Of(CyleMex.Client.RemoteHud values, string classId)
        {
            hud = values != null && values.ClassId == classId ? values : null;
            return this;
        }

        public bool TryGet(string key, out CyleMex.Net.HudValue value)
        {
            if (hud != null) return hud.TryGet(key, out value);
            value = CyleMex.Net.HudValue.Absent;
            return false;
        }
    }
}
