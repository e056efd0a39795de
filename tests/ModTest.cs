using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.CoopHelper;
using Celeste.Mod.JackalHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using MonoMod.Utils;
using Xunit;

// The detour and the engine are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Celeste.Mod.CoopSummit.Tests
{
    /// <summary>
    /// Plays the loader and the game for each test: the sprites merged, CoopHelper loaded where
    /// coop is asked for, the mod loaded, and a room with a floor of tiles at Y 200; the sound
    /// lines are caught in Output.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        protected readonly CoopSummitModule Module = new CoopSummitModule();
        protected readonly StringWriter Output = new StringWriter();
        protected Level Level;
        private int nextID;

        protected ModTest(bool coop = false)
        {
            Console.SetOut(Output);
            GFX.SpriteBank.Load(Path.Combine(AppContext.BaseDirectory, "Graphics", "Sprites.xml"));
            // A fresh game: no mod has exported anything yet.
            ((IDictionary)typeof(ModInteropManager).GetField("exports", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            if (coop)
            {
                new CoopHelperModule().Load();
            }
            Module.Load();
            Level = NewRoom();
        }

        public void Dispose()
        {
            Level.End();
            Module.Unload();
        }

        protected Level NewRoom()
        {
            var level = new Level();
            Engine.Scene = level;
            level.Add(new SolidTiles(new Vector2(0, 200), 400, 16));
            nextID = 0;
            return level;
        }

        protected EntityData Data(float x, float y, int width, int height, params (string Key, object Value)[] values) => new EntityData
        {
            ID = ++nextID,
            Level = new LevelData { Name = "room" },
            Position = new Vector2(x, y),
            Width = width,
            Height = height,
            Values = values.ToDictionary(v => v.Key, v => v.Value),
        };

        protected GrappleBlock AddBlock(float x, float y, params (string, object)[] values)
        {
            var block = new GrappleBlock(Data(x, y, 16, 16, values), Vector2.Zero);
            Level.Add(block);
            return block;
        }

        protected TempleGate AddGate(float x, string levelID = "room")
        {
            var gate = new TempleGate(new Vector2(x, 100), TempleGate.Types.NearestSwitch, levelID);
            Level.Add(gate);
            return gate;
        }

        protected GrappleSwitch AddSwitch(float x, float y, params (string, object)[] values)
        {
            var grappleSwitch = new GrappleSwitch(Data(x, y, 8, 16, values), Vector2.Zero);
            Level.Add(grappleSwitch);
            return grappleSwitch;
        }

        /// <summary>
        /// Throws a hook at the target from 20 px off its left or right side, 1 px above its bottom,
        /// at 300 px/s.
        /// </summary>
        protected GrapplingHook Throw(Entity target, bool fromLeft)
        {
            var hook = new GrapplingHook(new Vector2(fromLeft ? target.Left - 20 : target.Right + 20, target.Bottom - 1), new Vector2(fromLeft ? 300 : -300, 0));
            Level.Add(hook);
            return hook;
        }

        protected void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Level.Update();
            }
        }

        protected static bool Attached(GrapplingHook hook) => DynamicData.For(hook).Get<bool>("grappled");

        protected static bool Dead(GrapplingHook hook) => DynamicData.For(hook).Get<bool>("dead") && hook.Scene == null;
    }
}
