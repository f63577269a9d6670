using System;
using System.IO;
using System.Linq;
using CyleMex.Game;
using CyleMex.Model;
using UnityEngine;
using Xunit;

namespace CyleMex.Tests
{
    /// <summary>The Fighter Editor on the shipped catalog, in the game as the player stand-in starts it.</summary>
    [Collection("Player")]
    public class CreatorTests
    {
        [Fact]
        public void AFighterMadeFromScratchIsSavedAndPlayedInPractice()
        {
            string data = Path.Combine(Path.GetTempPath(), "cylemex-creator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "profile.json"), "{ \"profileVersion\": 2, \"name\": \"Tester\" }");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", data);
            Assert.Equal(0, UnityPlayer.Player.Run(new[] { "-nq-server", "127.0.0.1:18700", "-nq-lan-address", "127.0.0.1" },
                new StartTests.Commands("frames 1\nquit\n", MakeSaveAndPlay), new StringWriter(), false));
        }

        private static void MakeSaveAndPlay()
        {
            var root = GameRoot.Instance;
            Frames(() => root.PlayContentReady && root.MasterRoom?.Creator != null, int.MaxValue);
            var lobby = root.MasterRoom;
            var creator = lobby.Creator;
            Assert.Null(creator.Problem);

            var workspace = lobby.Workspace;
            var type = workspace.CreateNew("Creator Test Fighters", null);
            creator.SetTarget(workspace.Library.Mine.First(e => e.Folder == type.Folder));
            try
            {
                lobby.OpenCreator();
                creator.StartNew(null);
                creator.SetName("");
                Assert.Equal("Give your fighter a name first (on the Name page).", creator.WhyNotSave());
                creator.SetName("Ada Blade");
                creator.SetStat(creator.Catalog.Stats.First(k => k.Key == "max_health"), 500);
                creator.SetColor("main", "blue");
                Assert.Null(creator.WhyNotSave());

                lobby.SaveCharacter(true);
                Frames(() => root.Session?.LocalFighter != null, int.MaxValue);
                Frames(() => false, 30);
                Fighter me = root.Session.LocalFighter;
                Fighter dummy = root.Session.Match.Players.Select(p => p.Fighter).First(f => f != null && f != me);
                Assert.Equal(creator.Editing.Id, me.Def.Id);
                Assert.Equal(500f, me.MaxHealth);

                // The sword slash, at a dummy held just in front, where it aims.
                Vector2 aim = me.Cursor - me.Position;
                aim = aim.sqrMagnitude > 1f ? aim.normalized : new Vector2(1f, 0f);
                dummy.Locks |= LockFlags.Move | LockFlags.Turn | LockFlags.Dash;
                dummy.Position = dummy.LastPosition = me.Position + aim * 45f;
                dummy.UpdateHitBox();
                float before = dummy.Health;
                BoundInputs.HoldCommand(1, 1, true);
                Frames(() => dummy.Health < before, 120);
                BoundInputs.HoldCommand(1, 1, false);
                Assert.True(dummy.Health < before, "the sword slash did not hurt the dummy");

                root.GoToLobby();
                Frames(() => root.Session == null, int.MaxValue);
            }
            finally
            {
                workspace.Delete(workspace.Library.Mine.FirstOrDefault(e => e.Folder == type.Folder) ?? type);
                creator.SetTarget(null);
            }
        }

        /// <summary>Frames until the condition holds, for at most that many frames and 20 seconds (the loads run on real time).</summary>
        private static void Frames(Func<bool> until, int most)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < most && !until() && clock.ElapsedMilliseconds < 20000; i++) EngineHost.Frame();
        }
    }
}
