using MoonSharp.Interpreter;
using CyleMex.Model;

namespace CyleMex.Scripting
{
    // ModeLua - the Lua view of a custom gametype's match. One instance per
    // match, kept in Match.ModeState.
    public sealed class ModeLua
    {
        private readonly Match match;
        private readonly LuaHost host;
        private Table memory;
        private const int MinRespawnTicks = 30;
        private const int MaxRespawnTicks = 18000;

        private ModeLua(Match match, LuaHost host) { this.match = match; this.host = host; }

        [MoonSharpHidden]
        public static DynValue Of(Match match, LuaHost host)
        {
            // Only custom matches get a mode object; every other match type sees nil.
            if (match == null || match.Rules.Type != MatchType.Custom) return DynValue.Nil;
            if (!(match.ModeState is DynValue v))
            {
                // Created once and stored on the match, so every call returns the same userdata
                // and the same vars table.
                v = UserData.Create(new ModeLua(match, host));
                match.ModeState = v; // cached on the match
            }
            return v;
        }

        // ---- identity and state ---------------------------------------------

        public string id => match.Rules.Custom.Id;
        public int round => match.Round;
        public int target => match.Rules.ScoreToWin;
        public string state => WorldLua.StateName(match.State);

        /// A table that belongs to this match and nothing else.
        public Table vars
        {
            // Created lazily and never reset, so values stay for the whole match.
            get { if (memory == null) memory = host.NewTable(); return memory; }
        }

        // ---- scoring and results --------------------------------------------

        /// Points for a team. Ignored off the server.
        public void score(int team, int points = 1)
        {
            // Zero points and teams outside 0..6 are dropped silently.
            if (!Authoritative || points == 0 || !ValidTeam(team)) return;
            match.World.AddScore((Team) team, points);
        }

        public int scoreOf(int team) => ValidTeam(team) && match.Scores.TryGetValue((Team) team, out int s) ? s : 0;

        public void win(int team)
        {
            if (Authoritative && ValidTeam(team)) match.EndMatchCustom((Team) team);
        }

        /// The match ends with no winning team.
        public void lose() { if (Authoritative) match.EndMatchCustom(Team.NoTeam); }

        /// Ends the round; nil or an invalid team passes no winner.
        public void endRound(DynValue team = null)
        {
            if (!Authoritative) return;
            // A non-number or out-of-range team ends the round with no winner rather than failing.
            match.EndRoundCustom(IsTeam(team) ? (Team?) (int) team.Number : null);
        }

        // ---- what is on the pitch -------------------------------------------

        /// Players in the fight; nil counts every team.
        public int alive(DynValue team = null)
        {
            if (team == null || team.IsNil()) return match.PlayersInFight(null);
            if (!IsTeam(team)) return 0;
            return match.PlayersInFight((Team) (int) team.Number);
        }

        /// Players in the fight (alive, not eliminated, not a non-combatant).
        public Table players(DynValue team = null)
        {
            bool all = team == null || team.IsNil();
            // -2 matches no team, so an invalid non-nil team gives an empty table.
            int want = IsTeam(team) ? (int) team.Number : -2;
            Table t = host.NewTable();
            int i = 1;
            foreach (MatchPlayer mp in match.Players)
            {
                Fighter f = mp.Fighter;
                // Dead, eliminated and non-combatant fighters are left out, matching what alive()
                // counts.
                if (f == null || f.IsDead || mp.Eliminated || f.Def.NonCombatant) continue;
                if (all || (int) mp.Team == want) t.Set(i++, EntityLua.Box(f));
            }
            return t;
        }

        /// NPCs of a class, or every NPC when nil.
        public Table npcs(string classId = null) => WorldLua.NpcTable(host, match.World, classId);

        public DynValue spawn(string classId, int team, float x, float y, DynValue opts = null)
            => WorldLua.SpawnNpc(host, match.World, classId, team, x, y, opts);

        /// Respawn a player in `seconds` from now.
        public bool respawnIn(DynValue who, double seconds)
        {
            // NaN is refused; infinities are clamped by the bounds below.
            if (!Authoritative || double.IsNaN(seconds) || !FighterOf(who, out Fighter f)) return false;
            // Seconds at 60 ticks each, held to 30..18000 ticks: 2.5 s gives 150 ticks, 0.1 s
            // gives 30, 600 s gives 18000.
            int ticks = (int) System.Math.Round(System.Math.Max(MinRespawnTicks, System.Math.Min(MaxRespawnTicks, seconds * 60)));
            // A ghost already counting down is restarted with the new time; otherwise the time
            // applies to its next death.
            if (f.IsGhost && f.RespawnTimer > 0) { f.RespawnTimer = ticks; f.RespawnTotal = ticks; }
            else f.NextRespawnTicks = ticks;
            return true;
        }

        /// A player's living fighter, by player number or by a player's fighter.
        private bool FighterOf(DynValue who, out Fighter fighter)
        {
            fighter = null;
            if (who == null) return false;
            if (who.Type == DataType.Number)
            {
                int id = (int) who.Number;
                // Numbers are cast to int, so 2.9 finds player 2; zero and below find nobody.
                fighter = id > 0 ? match.FindPlayer(id)?.Fighter : null;
            }
            else if (who.Type == DataType.UserData && who.UserData?.Object is EntityLua el
                     && el.Entity is Fighter f && f.PlayerId > 0 && !f.IsNpc)
            {
                fighter = f;
            }
            // A dead fighter is refused, so respawnIn does not act on one that has no living
            // fighter.
            return fighter != null && !fighter.IsDead;
        }

        // ---- what a player left ---------------------------------------------

        public bool saves => match.Saves != null && Authoritative;

        /// What this player left, as a table - or nil.
        public DynValue load(DynValue who, string slot = null)
        {
            if (!saves || !PlayerOf(who, out ushort id)) return DynValue.Nil;
            // No slot means "main"; a missing record comes back as nil.
            string json = match.Saves.Load(id, slot ?? "main");
            return json == null ? DynValue.Nil : SaveJson.ToLua(host, json);
        }

        /// Leave data (a table), or nil to take it back. Returns true when it
        /// is kept, false and why when it is not.
        public DynValue save(DynValue who, DynValue data, string slot = null)
        {
            if (!saves) return Refused(match.Saves == null
                ? "this match keeps no saves (gametype.json needs \"saves\": true)"
                : "only the match's own world saves");
            // Bots and numbers that don't name a match player can't save.
            if (!PlayerOf(who, out ushort id)) return Refused("that is not a player (bots and creatures keep nothing)");

            string json = null;
            if (data != null && !data.IsNil())
            {
                // Data that can't be turned into JSON is refused with the converter's reason; nil
                // data stores null, which removes the slot.
                json = SaveJson.FromLua(data, out string why);
                if (json == null) return Refused(why);
            }

            string reason = match.Saves.Store(id, slot ?? "main", json);
            return reason == null ? DynValue.True : Refused(reason);
        }

        /// The slot names kept for the player.
        public Table slots(DynValue who)
        {
            Table t = host.NewTable();
            int i = 1;
            if (saves && PlayerOf(who, out ushort id))
                foreach (string s in match.Saves.SlotsOf(id)) t.Set(i++, DynValue.NewString(s));
            return t;
        }

        private static DynValue Refused(string why)
            => DynValue.NewTuple(DynValue.False, DynValue.NewString(why));

        // ---- what a class may show a player ---------------------------------

        /// Set several keys of a human's runtime UI. Returns true when every
        /// key is accepted, false plus the first reason when one is refused.
        public DynValue ui(DynValue who, Table values)
        {
            if (!Authoritative || values == null || !HumanOf(who, out ushort player))
                return Refused("only a player has a UI, set where the match runs");

            string first = null;
            // Keeps going after a refusal, so accepted keys are still set while only the first
            // reason is returned.
            foreach (TablePair p in values.Pairs)
            {
                // Non-text keys are skipped and reported only if nothing was refused before them.
                if (p.Key.Type != DataType.String) { first = first ?? "UI keys are text"; continue; }
                string why = match.Ui.Set(player, p.Key.String, UiValueOf(p.Value));
                first = first ?? why;
            }
            return first == null ? DynValue.True : Refused(first);
        }

        public DynValue setUi(DynValue who, string key, DynValue value = null)
        {
            if (!Authoritative || !HumanOf(who, out ushort player))
                return Refused("only a player has a UI, set where the match runs");
            string why = match.Ui.Set(player, key, UiValueOf(value));
            return why == null ? DynValue.True : Refused(why);
        }

        public bool isHuman(DynValue who) => HumanOf(who, out _);

        public DynValue uiOf(DynValue who, string key)
        {
            // Reading works off the server too, unlike setting.
            if (!HumanOf(who, out ushort player)) return DynValue.Nil;
            UiValue value = match.Ui.Get(player, key);
            switch (value.Kind)
            {
                case UiValue.Kinds.Bool:  return DynValue.NewBoolean(value.Bool);
                case UiValue.Kinds.Float: return DynValue.NewNumber(value.Number);
                case UiValue.Kinds.Text:  return DynValue.NewString(value.Text);
                default:                  return DynValue.Nil;
            }
        }

        private static UiValue UiValueOf(DynValue v)
        {
            // Nil and unsupported types become Absent.
            if (v == null) return UiValue.Absent;
            switch (v.Type)
            {
                case DataType.Boolean: return UiValue.Of(v.Boolean);
                case DataType.Number:  return UiValue.Of((float) v.Number);
                case DataType.String:  return UiValue.Of(v.String);
                default:               return UiValue.Absent;
            }
        }

        /// A human player of this match: a player number, or a fighter that is
        /// a player's own. Bots are not humans.
        private bool HumanOf(DynValue who, out ushort id)
        {
            id = 0;
            if (who == null) return false;
            int n;
            if (who.Type == DataType.Number) n = (int) who.Number;
            else if (who.Type == DataType.UserData && who.UserData?.Object is EntityLua el && el.Entity is Fighter f) n = f.PlayerId;
            else return false;
            // Player numbers must fit a ushort and be above zero; bots are refused after the
            // lookup.
            if (n <= 0 || n > ushort.MaxValue) return false;
            MatchPlayer mp = match.FindPlayer(n);
            if (mp == null || mp.IsBot) return false;
            id = (ushort) n;
            return true;
        }

        /// A human player this match keeps saves for.
        private bool PlayerOf(DynValue who, out ushort id)
        {
            id = 0;
            if (who == null) return false;
            int n;
            if (who.Type == DataType.Number) n = (int) who.Number;
            else if (who.Type == DataType.UserData && who.UserData?.Object is EntityLua el && el.Entity is Fighter f) n = f.PlayerId;
            else return false;
            if (n <= 0 || n > ushort.MaxValue) return false;
            MatchPlayer mp = match.FindPlayer(n);
            if (mp == null || mp.IsBot) return false;
            id = (ushort) n;
            // Same checks as HumanOf, plus the save store must keep this player.
            return match.Saves.Keeps(id);
        }

        private bool Authoritative => match.World.Mode == WorldMode.Server;
        /// <summary>
        /// Teams are 0 to 6; anything else counts as no team.
        /// </summary>
        private static bool ValidTeam(int team) => team >= 0 && team <= 6;
        private static bool IsTeam(DynValue v) => v != null && v.Type == DataType.Number && ValidTeam((int) v.Number);
    }
}
