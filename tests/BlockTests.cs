/*
 * Drives grapple blocks frame by frame in a room whose tile floor is at Y 200. Each test throws
 * hooks at the blocks and checks where the blocks end up, whether each hook attached or died, the
 * sounds printed and what CoopHelper received. A 16 px block hooked from the left slides 48 px
 * toward the hook and falls to rest at Y 184, and a later hook from the right slides it back.
 */
using Celeste.Mod.CoopHelper;
using Celeste.Mod.JackalHelper.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Celeste.Mod.CoopSummit.Tests
{
    public class BlockTests : ModTest
    {
        [Fact]
        public void UnloadTakesTheDetourOff()
        {
            // With the mod unloaded before anything is added, the hook keeps its own collision, so
            // it attaches and the block at (200, 100) never moves.
            Module.Unload();
            GrappleBlock block = AddBlock(200, 100);
            GrapplingHook hook = Throw(block, fromLeft: true);
            Step(60);
            Assert.True(Attached(hook));
            Assert.Equal(new Vector2(200, 100), block.Position);
        }

        [Fact]
        public void HookFollowsTheListenerOfWhatItHits()
        {
            var wall = new Solid(new Vector2(300, 100), 8, 50, false);
            Level.Add(wall);
            // This hook hits an ordinary Solid and attaches as usual. The hooks thrown at the
            // block are expected not to attach, and not to die while the block slides.
            GrapplingHook plain = Throw(wall, fromLeft: true);
            GrappleBlock block = AddBlock(200, 40);
            GrapplingHook first = Throw(block, fromLeft: true);
            Step(8);
            Assert.True(Attached(plain));
            Assert.False(Attached(first));
            GrapplingHook whileSliding = Throw(block, fromLeft: true);
            Step(8);
            Assert.False(Attached(whileSliding));
            Assert.False(Dead(whileSliding));
            Step(40);
            // After 56 frames the block is falling; a hook striking it now dies, and the block
            // sits between its start and the floor.
            GrapplingHook whileFalling = Throw(block, fromLeft: true);
            Step(5);
            Assert.True(block.Y > 60 && block.Y < 184);
            Assert.True(Dead(whileFalling));
        }

        [Fact]
        public void GrappledBlockSlidesTowardTheHookThenFallsAndLandsSafe()
        {
            GrappleBlock block = AddBlock(200, 100);
            GrapplingHook hook = Throw(block, fromLeft: true);
            Step(20);
            Assert.InRange(block.X, 153, 199);
            Assert.Equal(100, block.Y);
            // From (200, 100) the block ends 48 px left at X 152, on the floor at 200 - 16 = 184.
            Step(100);
            Assert.Equal(new Vector2(152, 184), block.Position);
            Assert.True(block.Safe);
            Assert.True(Dead(hook));
            Assert.Contains("audio event:/game/01_forsaken_city/fallblock_ice_shake", Output.ToString());
            Assert.Contains("audio event:/game/01_forsaken_city/fallblock_ice_impact", Output.ToString());
            Throw(block, fromLeft: false);
            Step(60);
            Assert.Equal(new Vector2(200, 184), block.Position);
        }

        [Fact]
        public void WithoutCoopHelperAtLoadNothingIsRegisteredAndTheBlockStillSlides()
        {
            // Loaded after the mod, as if it had been missing when the mod loaded.
            var coopHelper = new CoopHelperModule();
            coopHelper.Load();
            GrappleBlock block = AddBlock(200, 100);
            Throw(block, fromLeft: true);
            Step(40);
            Assert.Equal(152, block.X);
            Assert.Empty(coopHelper.SyncedTypes);
            Assert.Empty(coopHelper.Sent);
        }

        [Fact]
        public void WallStopsTheSlideEarlyAndTheFallStartsAtOnce()
        {
            // The wall spans X 160 to 168, so a 96 px slide that would end at X 104 stops at 168
            // and the fall begins at once.
            Level.Add(new Solid(new Vector2(160, 0), 8, 200, false));
            // Tile type '9' selects the wood impact sound checked below.
            GrappleBlock block = AddBlock(200, 100, ("slideDistance", 96), ("tiletype", '9'));
            Throw(block, fromLeft: true);
            Step(35);
            Assert.Equal(168, block.X);
            Assert.True(block.Y > 102);
            Assert.Contains("audio event:/game/03_resort/fallblock_wood_impact", Output.ToString());
        }

        [Fact]
        public void BlockOnAnotherBlockIsNotSafeAndShakesThenFallsWhenItGoes()
        {
            // The support sits where the block lands, so the block rests on it at 184 - 16 = 168
            // and is not Safe.
            GrappleBlock support = AddBlock(152, 184);
            GrappleBlock block = AddBlock(200, 100);
            Throw(block, fromLeft: true);
            Step(120);
            Assert.Equal(new Vector2(152, 168), block.Position);
            Assert.False(block.Safe);
            support.RemoveSelf();
            // Once its support is removed, the block holds at 168 for 15 frames while shaking,
            // then falls to the floor.
            Step(15);
            Assert.Equal(168, block.Y);
            Step(30);
            Assert.Equal(184, block.Y);
            Assert.True(block.Safe);
        }
    }
}
