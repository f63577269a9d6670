/*
 * Loads the shipped base content once into a static database shared by every test, then starts a
 * wizard-against-bully deathmatch with hard bots and the arena's objects, stepping it for at least
 * 30 ticks until some Actor exists, or 600 ticks at most. When a view is passed, each tick's
 * events are handed to it and a frame is presented, followed by an engine frame. The tests check
 * that the sprite view and the 3D placeholder view put one body per entity where the simulation
 * has it, that fog hides a foe outside the hero's view and an active death ring is drawn, and that
 * the asset service cuts frames from shown package art and falls back to a blank.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.View2D;
using CyleMex.View3D;
using GameCommons.Lua;
using UnityEngine;
using Xunit;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Tests
{
    /// <summary>A shipped-content match stepped in a Simulation and shown through the views as the host feeds them.</summary>
    [Collection("Player")]
    public class ViewTests
    {
        /// <summary>
        /// Loaded on first use and kept for the whole class; the engine reset in the constructor
        /// leaves this field alone.
        /// </summary>
        static ContentDatabase db;
        static ContentDatabase Db => db ??= ContentDatabase.Load(new ContentLoadOptions
            { Source = ContentSources.LoadBase(ScriptingTests.DataRoot()), Log = new CollectingLuaLog() });
        static ArenaJson Arena => Db.Arenas.Get("arena");

        /// <summary>A wizard and a bully played by bots until something is flying, each tick shown through the view
        /// (its events handed over) when there is one.</summary>
        static Simulation Start(MatchRules rules, IMatchView view = null)
        {
            // The world takes the arena's bounds and the content's base size multiplier; 5 is the
            // simulation seed.
            var sim = Db.CreateSimulation(new WorldConfig { Bounds = Arena.Bounds, BaseSizeMultiplier = Db.BaseSizeMultiplier }, rules, 5);
            sim.Match.SpawnPoints.AddRange(Arena.BuildSpawnPoints());
            ArenaObjects.Spawn(sim.World, Arena, Db.Lua);
            sim.Match.AddPlayer(1, "hero", "wizard", Team.Red, true);
            sim.Match.AddPlayer(2, "foe", "bully", Team.Green, true);
            var brains = new[] { Db.Bots.Create(BotSkill.Hard, 1), Db.Bots.Create(BotSkill.Hard, 2) };
            // One frame is built before the loop and reused for every tick; Present prepares it
            // again each time.
            var frame = Frame(sim);
            var events = new List<SimEvent>();
            // Runs at least 30 ticks, then stops once any Actor exists, with 600 ticks as the
            // limit.
            for (int tick = 0; tick < 600 && (tick < 30 || !sim.World.AllEntities().Any(e => e is Actor)); tick++)
            {
                Db.Lua.BeginTick();
                for (int id = 1; id <= 2; id++)
                    if (sim.Match.FindPlayer(id).Fighter is Fighter f) sim.SetInput(id, brains[id - 1].Think(f, sim.World));
                sim.Step();
                Db.Lua.EndTick();
                sim.DrainEvents(events);
                // Without a view the loop only steps the simulation.
                if (view == null) continue;
                // Events reach the view before the frame is presented, and the list is cleared so
                // each is handed over once.
                events.ForEach(view.Handle);
                events.Clear();
                Present(view, frame);
            }
            return sim;
        }

        static Fighter Player(Simulation sim, int id) => sim.Match.FindPlayer(id).Fighter;

        /// <summary>
        /// Local, Watched and CameraTarget are all player 1's fighter, the hero, so fog and the
        /// camera follow him; ClockTicks and FrameTicks are 1.
        /// </summary>
        static ViewFrame Frame(Simulation sim) => new ViewFrame
        {
            World = sim.World, Match = sim.Match, Interpolation = new RenderInterpolation(),
            Local = Player(sim, 1), Watched = Player(sim, 1), CameraTarget = Player(sim, 1), ClockTicks = 1f, FrameTicks = 1f,
        };

        /// <summary>Each test on a fresh engine, so no other test's objects run or are found.</summary>
        public ViewTests() => EngineHost.Reset();

        /// <summary>
        /// The view gets an AssetService, a new "Host" transform, the database and the arena before
        /// any frame; host is returned so tests can search what was drawn under it.
        /// </summary>
        static T Show<T>(T view, out Transform host) where T : IMatchView
        {
            host = new GameObject("Host").transform;
            view.Init(new ViewServices { Assets = new AssetService() }, host);
            view.Content = Db;
            view.ShowArena(Arena);
            return view;
        }

        /// <summary>
        /// Prepare runs before Present, then an engine frame lets the drawn objects update.
        /// </summary>
        static void Present(IMatchView view, ViewFrame frame)
        {
            frame.Prepare();
            view.Present(frame);
            EngineHost.Frame();
        }

        [Fact]
        public void SpriteViewDrawsEveryBodyWhereTheSimulationHasIt()
        {
            var view = Show(new SpriteMatchView(), out Transform host);
            var sim = Start(new MatchRules { Type = MatchType.Deathmatch }, view);
            // A fresh frame is presented after Start so the last stepped state is drawn.
            Present(view, Frame(sim));
            var entities = sim.World.AllEntities().ToList();
            Assert.Contains(entities, e => e is Actor);
            var drawn = host.GetComponentsInChildren<EntityView>();
            // Exactly one EntityView per entity, each found by its Entity.
            Assert.Equal(entities.Count, drawn.Length);
            foreach (Entity e in entities)
            {
                EntityView body = drawn.Single(v => v.Entity == e);
                // The sprite must sit exactly at the simulation position mapped through
                // SimSpace.ToWorld.
                Assert.Equal(SimSpace.ToWorld(e.Position), body.transform.position);
                Assert.True(view.TryGetDrawn(e, "body", out float alpha, out _), e.ToString());
                Assert.True(alpha > 0f);
            }
            view.Dispose();
            Db.EndSimulation(sim);
        }

        [Fact]
        public void SpriteViewHidesWhatFogHidesAndShowsTheDeathRing()
        {
            var rules = new MatchRules { Type = MatchType.Deathmatch };
            rules.Mode.Fog = 1;
            var sim = Start(rules);
            var view = Show(new SpriteMatchView(), out _);
            var frame = Frame(sim);
            Fighter hero = Player(sim, 1), foe = Player(sim, 2);
            // The hero looks left; the foe stands behind him, then in front.
            hero.Position = new Vector2(400f, 600f);
            frame.Cursor = new Vector2(100f, 600f);
            foe.Position = new Vector2(1100f, 600f);
            Present(view, frame);
            Assert.True(frame.Fogged);
            Assert.True(view.TryGetDrawn(hero, "body", out _, out _));
            Assert.False(view.TryGetDrawn(foe, "body", out _, out _));
            foe.Position = new Vector2(250f, 600f);
            Present(view, frame);
            Assert.True(view.TryGetDrawn(foe, "body", out _, out _));

            // Before World.Ring is set no ring is drawn; then an active ring of radius 300 at the
            // arena's centre is.
            Assert.False(view.DrawsDeathRing);
            sim.World.Ring = new DeathRing { Active = true, Center = Arena.Bounds.center, Radius = 300f };
            Present(view, frame);
            Assert.True(view.DrawsDeathRing);
            view.Dispose();
            Db.EndSimulation(sim);
        }

        [Fact]
        public void PlaceholderViewStandsUpABodyPerEntity()
        {
            var view = Show(new PlaceholderMatchView(), out Transform host);
            var sim = Start(new MatchRules { Type = MatchType.Deathmatch }, view);
            Present(view, Frame(sim));
            // Stands live under "View 3D/Entities", each named by its entity's ToString.
            Transform stands = host.Find("View 3D/Entities");
            var entities = sim.World.AllEntities().ToList();
            Assert.Equal(entities.Count, stands.childCount);
            foreach (Entity e in entities)
            {
                Transform stand = stands.Find(e.ToString());
                Vector3 at = Space3D.ToWorld(e.Position);
                // Only x and z are compared, to three decimals; height is not checked.
                Assert.Equal(at.x, stand.position.x, 3);
                Assert.Equal(at.z, stand.position.z, 3);
                // A fighter stands as its model, or as the cylinder and nose where none ships.
                if (e is Fighter) Assert.Contains(stand.GetComponentsInChildren<MeshFilter>(), m => m.sharedMesh != null);
            }
            view.Dispose();
            Db.EndSimulation(sim);
        }

        [Fact]
        public void AssetsDrawAShownPackagesArtAndABlankWhereArtIsMissing()
        {
            // A 12 by 8 texture whose rows y 4 to 7 are red.
            var art = new Texture2D(12, 8);
            for (int x = 0; x < 12; x++)
                for (int y = 4; y < 8; y++) art.SetPixel(x, y, Color.red);
            var package = PackageSnapshot.TryCreate(new Dictionary<string, byte[]>
            {
                ["sprites/hero/idle.png"] = art.EncodeToPNG(),
                ["gametype.json"] = Encoding.UTF8.GetBytes("{\"format\":1,\"id\":\"art\",\"name\":\"Art\",\"version\":\"1\"}"),
            }, null, new List<string>());
            var assets = new AssetService();
            // Before any package art is shown, a 6 by 4 frame comes from a rect at the origin.
            Assert.Equal(new Rect(0, 0, 6, 4), assets.Frame("Hero/Idle", 6, 4, 1, 0).rect);
            assets.SetPackageArt(package, true);
            Assert.Equal(package.Hash, assets.ShownArt);
            // Rows count from the top of the art: row 0 is its red upper half.
            Sprite frame = assets.Frame("Hero/Idle", 6, 4, 1, 0);
            // Frame index 1 of 6-wide frames starts at x 6, and row 0, counted from the top of the
            // 8-high art, starts at y 4.
            Assert.Equal(new Rect(6, 4, 6, 4), frame.rect);
            Assert.Equal(Color.red, frame.texture.GetPixel(6, 4));
            // The unset lower half of the art reads back transparent.
            Assert.Equal(0, frame.texture.GetPixels32()[0].a);
            assets.SetPackageArt(null, false);
            // Clearing the package art leaves a zero ShownArt hash, and the texture for the name
            // is the blank, 4 wide here.
            Assert.True(assets.ShownArt.IsZero);
            Assert.Equal(4, assets.Texture("Hero/Idle").width);
        }
    }
}
