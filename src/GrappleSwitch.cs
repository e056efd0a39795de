/*
 * A wall switch that a grappling hook presses. Depending on its mode, the press then opens temple
 * gates, activates a switch gate, destroys crystal spinners or just sets a flag. OnGrapple and
 * ApplyState both lead into Push, which does nothing on a second call. Push plays effects unless
 * the call is immediate, announces the change for syncing, stores a persistent flag and dispatches
 * the mode effect. Awake replays a persistent press silently from the session flag, and
 * StaticSyncHandler sets such a flag in the current level's session from a received state.
 */
using System;
using System.IO;
using Celeste;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CoopSummit
{
    [CustomEntity("melvariaCoopSummit/GrappleSwitch")]
    public class GrappleSwitch : Solid
    {
        public static readonly int CoopHelperHeader = 10002;

        public enum Mode
        {
            NearestTempleGate,
            AllTempleGates,
            SwitchGate,
            DestroySpinners,
            Flag,
        }

        private Mode mode;
        private EntityID id;
        private Sprite sprite;
        private string flag = null;
        private bool left = false;
        private bool pressed = false;
        private Vector2 unpressedPosition;
        private Switch switchComponent;

        /// <summary>
        /// Sits 6 px toward the side it faces, so a left switch moves to its unpressed X minus 6.
        /// </summary>
        private Vector2 pressedPosition => unpressedPosition + (Vector2.UnitX * (left ? -6 : 6));

        public bool HasFlag => !string.IsNullOrEmpty(flag);
        /// <summary>
        /// A switch gate is never persistent. DestroySpinners never reads a flag, so it is never
        /// persistent either.
        /// </summary>
        public bool Persistent => HasFlag && mode != Mode.SwitchGate;

        public GrappleSwitch(EntityData data, Vector2 offset) : base(data.Position + offset, 8f, 16f, true)
        {
            unpressedPosition = Position;
            id = new EntityID(data.Level.Name, data.ID);
            left = data.Bool("left");
            OnDashCollide = OnDashed;
            Add(new GrappleListener(OnGrapple));
            // Enum.TryParse is case-sensitive here, so an unknown or differently cased mode falls
            // back to Flag.
            if (!Enum.TryParse<Mode>(data.Attr("mode", "Flag"), out mode)) mode = Mode.Flag;
            if (mode != Mode.DestroySpinners)
            {
                flag = data.Attr("flag", "");
            }
            if (mode == Mode.SwitchGate)
            {
                Add(switchComponent = new Switch());
            }

            string spr = data.Attr("sprite", "grappleSwitch");
            if (!GFX.SpriteBank.Has(spr)) spr = "grappleSwitch";

            Add(sprite = GFX.SpriteBank.Create(spr));
            sprite.Play("idle");
            if (left)
            {
                sprite.Position = new Vector2(0, 8);
                sprite.FlipX = true;
            }
            else
            {
                sprite.Position = new Vector2(8, 8);
                sprite.FlipX = false;
            }
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // A persistent switch whose flag is already set starts pressed, silently.
            if (Persistent && SceneAs<Level>().Session.GetFlag(flag))
            {
                Push(true);
            }
        }

        public DashCollisionResults OnDashed(Player player, Vector2 direction)
        {
            // Dashing along the facing direction (leftward for a left switch) into an unpressed
            // switch kills the player and knocks them back the other way; the result is
            // NormalOverride either way.
            if (!pressed && direction == (left ? -Vector2.UnitX : Vector2.UnitX))
            {
                player.Die(-direction);
            }
            return DashCollisionResults.NormalOverride;
        }

        public GrappleResults OnGrapple(object hook, bool left)
        {
            // left is true when the hook moved right. A left switch is pressed by a hook moving
            // left and a right switch by one moving right; a hook from the other side collides
            // normally, and a press destroys the hook.
            if (left == this.left)
                return GrappleResults.Normal;
            Push(false);
            return GrappleResults.Destroy;
        }

        public void Push(bool immediate = false)
        {
            // Returning early keeps a second press, local or remote, from repeating the effects or
            // the sync.
            if (pressed)
                return;

            // Play the switch effect
            sprite.Play("pushed");
            Position = pressedPosition;
            pressed = true;
            Collidable = false;
            // immediate is the silent path from Awake: no rumble, sound or particles.
            if (!immediate)
            {
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                Audio.Play("event:/game/05_mirror_temple/button_activate", Position);
                Vector2 dir = left ? -Vector2.UnitX : Vector2.UnitX;
                SceneAs<Level>().ParticlesFG.Emit(DashSwitch.P_PressA, 10, Position + sprite.Position, Calc.Perpendicular(dir) * 6, sprite.Rotation - (float)Math.PI);
                SceneAs<Level>().ParticlesFG.Emit(DashSwitch.P_PressB, 4, Position + sprite.Position, Calc.Perpendicular(dir) * 6, sprite.Rotation - (float)Math.PI);
            }

            // Coop syncing
            CoopHelperModInterop.PostUpdate?.Invoke(id);

            // Persistent flag
            if (!immediate && Persistent)
                SceneAs<Level>()?.Session?.SetFlag(flag);

            // Do whatever mode tells us
            switch (mode)
            {
                // Each effect receives immediate, so gates use StartOpen instead of SwitchOpen on
                // the silent path.
                case Mode.AllTempleGates:
                    Effect_All(immediate);
                    break;
                case Mode.NearestTempleGate:
                    Effect_Nearest(immediate);
                    break;
                case Mode.SwitchGate:
                    Effect_SwitchGate(immediate);
                    break;
                case Mode.DestroySpinners:
                    Effect_DestroySpinners(immediate);
                    break;
                // Nothing to do for flags, since the flag is already set
            }
        }

        private void Effect_All(bool immediate)
        {
            // All Temple Gates in the level
            foreach (TempleGate entity in Scene.Tracker.GetEntities<TempleGate>())
            {
                // Opens every unclaimed NearestSwitch-type gate in this switch's level but claims
                // none of them, unlike Effect_Nearest.
                if (entity.Type == TempleGate.Types.NearestSwitch && !entity.ClaimedByASwitch && entity.LevelID == id.Level)
                {
                    if (immediate) entity.StartOpen();
                    else entity.SwitchOpen();
                }
            }
        }

        private void Effect_Nearest(bool immediate)
        {
            // Find the nearest Temple Gate
            var list = Scene.Tracker.GetEntities<TempleGate>();
            TempleGate closestGate = null;
            float close = float.MaxValue;
            foreach (TempleGate entity in list)
            {
                if (entity.Type == TempleGate.Types.NearestSwitch && !entity.ClaimedByASwitch && entity.LevelID == id.Level)
                {
                    // Uses the squared distance from the switch's pressed position; the strict
                    // comparison keeps the first gate found when two tie.
                    float dist = Vector2.DistanceSquared(Position, entity.Position);
                    if (dist < close)
                    {
                        closestGate = entity;
                        close = dist;
                    }
                }
            }

            // And open it
            if (closestGate != null)
            {
                // Claiming the gate stops other switches' searches from picking it.
                closestGate.ClaimedByASwitch = true;
                if (immediate) closestGate.StartOpen();
                else closestGate.SwitchOpen();
            }
        }

        private void Effect_SwitchGate(bool immediate)
        {
            switchComponent?.Activate();
        }

        private void Effect_DestroySpinners(bool immediate)
        {
            foreach (CrystalStaticSpinner spinner in Scene.Tracker.GetEntities<CrystalStaticSpinner>())
            {
                // The burst sound plays once per spinner, so nothing plays when the scene has no
                // spinners.
                Audio.Play("event:/game/06_reflection/boss_spikes_burst");
                spinner.Destroy(true);
            }
        }

        internal static object Parse(CelesteNetBinaryReader reader)
        {
            // Field order matches WriteState: the pressed flag, then the persistent flag name.
            return new GrappleSwitchState()
            {
                Pressed = reader.ReadBoolean(),
                PersistentFlag = reader.ReadString(),
            };
        }

        public void ApplyState(object stateobj)
        {
            if (stateobj is GrappleSwitchState st)
            {
                // Only a remote press of an unpressed switch applies; Push(false) plays the full
                // effects locally and sets the persistent flag.
                if (st.Pressed && !pressed)
                {
                    Push(false);
                }
            }
        }

        public void WriteState(CelesteNetBinaryWriter writer)
        {
            writer.Write(pressed);
            // Non-persistent switches write an empty string, on which StaticSyncHandler returns
            // false.
            writer.Write(Persistent ? flag : "");
        }

        // If any switch in the group has the flag active, we should treat all of them as permantely pressed
        internal static bool StaticSyncHandler(EntityID eid, object st)
        {
            if (st is GrappleSwitchState state && !string.IsNullOrEmpty(state.PersistentFlag))
            { 
                // Without a Level scene that has a session the flag can't be stored, so this
                // reports false.
                if (!(Engine.Scene is Level level && level.Session != null))
                    return false;

                if(!level.Session.GetFlag(state.PersistentFlag))
                {
                    level.Session.SetFlag(state.PersistentFlag);
                }
                // Returns true once the flag is set, whether it was set before or just now.
                return true;
            }
            return false;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // Registers under this switch's EntityID; Removed and SceneEnd both unregister it.
            CoopHelperModInterop.AddListener?.Invoke(this, id, CoopHelperHeader, false);
        }

        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            CoopHelperModInterop.RemoveListener?.Invoke(id);
        }

        public override void SceneEnd(Scene scene)
        {
            base.SceneEnd(scene);
            CoopHelperModInterop.RemoveListener?.Invoke(id);
        }

    }

    /// <summary>
    /// Pressed, plus the flag name, which is empty when the switch isn't persistent.
    /// </summary>
    public class GrappleSwitchState { public bool Pressed; public string PersistentFlag; }
}
