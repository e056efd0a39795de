/*
 * Loads CoopHelper before the mod and records the packets one game sends while a block slides or a
 * switch is pressed. It then loads the room fresh and feeds those packets back in. The reloaded
 * room's entities get the same IDs as the first ones, because NewRoom restarts the count.
 */
using Celeste.Mod.CoopHelper;
using Microsoft.Xna.Framework;
using Xunit;

namespace Celeste.Mod.CoopSummit.Tests
{
    public class SyncTests : ModTest
    {
        public SyncTests() : base(coop: true)
        {
        }

        /// <summary>
        /// This game leaves the room and the other player's game loads it fresh; CoopHelper hands
        /// it what this game sent.
        /// </summary>
        private void LoadTheOtherGame()
        {
            Level.End();
            Level = NewRoom();
        }

        private void Receive(byte[][] packets)
        {
            foreach (byte[] packet in packets)
            {
                CoopHelperModule.Instance.Receive(packet);
            }
        }

        [Fact]
        public void GrappledBlockReplaysOnTheOtherPlayersBlockOnce()
        {
            GrappleBlock block = AddBlock(200, 100);
            Throw(block, fromLeft: true);
            Step(120);
            byte[][] sent = CoopHelperModule.Instance.Sent.ToArray();
            LoadTheOtherGame();
            GrappleBlock other = AddBlock(200, 100);
            Receive(sent);
            Step(10);
            float x = other.X;
            Assert.True(x < 200);
            // Receiving the same packets a second time leaves the block where it was, so a grapple
            // is replayed only once; by the end both blocks rest at the same spot.
            Receive(sent);
            Assert.Equal(x, other.X);
            Step(120);
            Assert.Equal(block.Position, other.Position);
        }

        [Fact]
        public void SwitchPressReplaysOnTheOtherPlayersSwitch()
        {
            AddGate(300);
            GrappleSwitch pressed = AddSwitch(200, 184, ("mode", "NearestTempleGate"));
            Throw(pressed, fromLeft: true);
            Step(6);
            byte[][] sent = CoopHelperModule.Instance.Sent.ToArray();
            LoadTheOtherGame();
            TempleGate gate = AddGate(300);
            GrappleSwitch other = AddSwitch(200, 184, ("mode", "NearestTempleGate"));
            Receive(sent);
            Assert.Equal(206, other.X);
            Assert.True(gate.Open);
        }

        [Fact]
        public void PersistentFlagWithNoLiveSwitchIsSetInTheSession()
        {
            GrappleSwitch pressed = AddSwitch(200, 184, ("flag", "door"));
            Throw(pressed, fromLeft: true);
            Step(6);
            byte[][] sent = CoopHelperModule.Instance.Sent.ToArray();
            LoadTheOtherGame();
            // No switch exists in the reloaded room, yet the received press still sets its
            // persistent flag in the session.
            Receive(sent);
            Assert.True(Level.Session.GetFlag("door"));
        }
    }
}
