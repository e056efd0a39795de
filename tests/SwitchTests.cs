/*
 * Presses grapple switches by hook, by Push and by dash in a room with a floor at Y 200. Each test
 * checks what every mode does to temple gates, session flags, Switch components and spinners. A
 * pressed 8 px switch moves 6 px right, plays "pushed" and stops colliding.
 */
using Celeste.Mod.JackalHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Celeste.Mod.CoopSummit.Tests
{
    public class SwitchTests : ModTest
    {
        [Fact]
        public void GrappleOnTheFacePressesTheSwitchAndFromTheBackAttaches()
        {
            TempleGate gate = AddGate(300);
            GrappleSwitch pressed = AddSwitch(200, 184, ("mode", "NearestTempleGate"));
            GrappleSwitch back = AddSwitch(100, 184);
            // A switch's face is its left side: a hook from the left presses the switch and dies,
            // while a hook from the right on the other switch attaches and leaves it in place.
            GrapplingHook hook = Throw(pressed, fromLeft: true);
            GrapplingHook backHook = Throw(back, fromLeft: false);
            Step(6);
            Assert.Equal(206, pressed.X);
            Assert.Equal("pushed", pressed.Get<Sprite>().CurrentAnimationID);
            Assert.False(pressed.Collidable);
            Assert.True(Dead(hook));
            Assert.True(gate.Open);
            Assert.Contains("audio event:/game/05_mirror_temple/button_activate", Output.ToString());
            Assert.Contains("rumble Medium Medium", Output.ToString());
            Assert.True(Attached(backHook));
            Assert.Equal(100, back.X);
            Assert.True(back.Collidable);
        }

        [Fact]
        public void EachModeHasItsEffect()
        {
            // Seen from the switch at X 200, the gate at 205 is in another room and the one at 210
            // is already claimed, so the nearest gate it may open and claim is at 230.
            TempleGate claimed = AddGate(210), otherRoom = AddGate(205, "other"), near = AddGate(230), far = AddGate(300);
            claimed.ClaimedByASwitch = true;
            AddSwitch(200, 100, ("mode", "NearestTempleGate")).Push();
            Assert.True(near.Open && near.ClaimedByASwitch);
            Assert.False(far.Open || claimed.Open || otherRoom.Open);
            // AllTempleGates also opens the far gate but still skips the claimed gate and the
            // other room's gate.
            AddSwitch(200, 60, ("mode", "AllTempleGates")).Push();
            Assert.True(far.Open);
            Assert.False(claimed.Open || otherRoom.Open);

            // In the SwitchGate and DestroySpinners modes the flag is not set; the effect goes to
            // the Switch component or to the spinners instead.
            GrappleSwitch gateSwitch = AddSwitch(100, 60, ("mode", "SwitchGate"), ("flag", "gate"));
            gateSwitch.Push();
            Assert.True(gateSwitch.Get<Switch>().Activated);
            Assert.False(Level.Session.GetFlag("gate"));

            Level.Add(new CrystalStaticSpinner(new Vector2(50, 50)), new CrystalStaticSpinner(new Vector2(70, 50)));
            AddSwitch(100, 20, ("mode", "DestroySpinners"), ("flag", "spinners")).Push();
            Assert.Empty(Level.Tracker.GetEntities<CrystalStaticSpinner>());
            Assert.False(Level.Session.GetFlag("spinners"));

            // With no mode the switch sets its flag, and an unrecognized mode or sprite falls back
            // to this.
            AddSwitch(100, 140, ("flag", "door")).Push();
            Assert.True(Level.Session.GetFlag("door"));
            AddSwitch(150, 140, ("mode", "Unknown"), ("flag", "unknown"), ("sprite", "unknown")).Push();
            Assert.True(Level.Session.GetFlag("unknown"));
        }

        [Fact]
        public void PersistentSwitchStartsPressedWhenItsFlagIsSet()
        {
            TempleGate gate = AddGate(300);
            GrappleSwitch unset = AddSwitch(200, 184, ("mode", "NearestTempleGate"), ("flag", "door"));
            Assert.True(unset.Collidable);
            Assert.False(gate.Open);

            // Because the flag is set before the switch is added, it starts pressed, opens its
            // gate and plays no activation sound.
            Level = NewRoom();
            Level.Session.SetFlag("door");
            gate = AddGate(300);
            GrappleSwitch set = AddSwitch(200, 184, ("mode", "NearestTempleGate"), ("flag", "door"));
            Assert.False(set.Collidable);
            Assert.Equal(206, set.X);
            Assert.True(gate.Open);
            Assert.DoesNotContain("button_activate", Output.ToString());
        }

        [Fact]
        public void DashingIntoTheUnpressedFaceKills()
        {
            GrappleSwitch grappleSwitch = AddSwitch(200, 184);
            var player = new Player(new Vector2(190, 189));
            // Dashing left, away from the face, the player lives; dashing right into the unpressed
            // face kills, and after Push it no longer does.
            grappleSwitch.OnDashCollide(player, -Vector2.UnitX);
            Assert.False(player.Dead);
            grappleSwitch.OnDashCollide(player, Vector2.UnitX);
            Assert.True(player.Dead);
            player.Dead = false;
            grappleSwitch.Push();
            grappleSwitch.OnDashCollide(player, Vector2.UnitX);
            Assert.False(player.Dead);
        }
    }
}
