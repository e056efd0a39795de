/*
 * A tiled solid that a grappling hook drags sideways before it falls, with its slide and fall
 * mirrored across cooperative players. Grappled starts the Slide coroutine, which drags the hook
 * along and then runs Fall. Update starts a shaking Fall when the block is triggered, unsupported
 * and not Safe. Both coroutines write the shared GrappleBlockState, which WriteState serializes in
 * the order Parse reads, and ApplyState replays a remote slide or fall.
 */
using System;
using System.Collections;
using Celeste;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CoopSummit
{
    [CustomEntity("melvariaCoopSummit/GrappleBlock")]
    public class GrappleBlock : Solid
    {
        public static readonly int CoopHelperHeader = 10001;

        private EntityID id;

        public bool Triggered = false;
        private int SlideDistance;

        private char TileType;
        private TileGrid tiles;
        /// <summary>
        /// Non-null while a slide or fall runs; Grappled and Update only start new movement when it
        /// is null.
        /// </summary>
        private Coroutine currentCoroutine;

        private static readonly float SlideTime = 0.5f;
        private static readonly float ShakeTime = 0.3f;
        private static readonly float FallAcceleration = 500f;
        private static readonly float MaxFallSpeed = 160f;

        /// <summary>
        /// Local copy of the synced fields. Its Position is only written by ApplyState, because
        /// WriteState sends the entity's own Position.
        /// </summary>
        private GrappleBlockState state = new GrappleBlockState();

        public GrappleBlock(EntityData data, Vector2 offset)
                : base(data.Position + offset, data.Width, data.Height, false)
        {
            TileType = data.Char("tiletype", '3');
            SlideDistance = data.Int("slideDistance", 48);
            id = new EntityID(data.Level.Name, data.ID);

            // Tiles are generated under a pushed random state seeded from the global one, and
            // PopRandom restores the previous state afterwards.
            int seed = Calc.Random.Next();
            Calc.PushRandom(seed);
            Add(tiles = GFX.FGAutotiler.GenerateBox(TileType, data.Width / 8, data.Height / 8).TileGrid);
            Calc.PopRandom();
            Add(new LightOcclude());
            Add(new TileInterceptor(tiles, false));
            SurfaceSoundIndex = SurfaceIndex.TileToIndex[TileType];

            if (data.Bool("behind", false))
            {
                Depth = 5000;
            }

            Add(new GrappleListener(Grappled));
        }

        public override void Update()
        {
            base.Update();
            // Falls again once triggered when nothing is running and no platform sits one pixel
            // below. Safe, set when the block lands on SolidTiles, ends this check.
            if (!Safe && Triggered && currentCoroutine == null && !CollideCheck<Platform>(Position + Vector2.UnitY))
            {
                Add(currentCoroutine = new Coroutine(Fall(true)));
                CoopHelperModInterop.PostUpdate?.Invoke(id);
            }
        }

        /// <summary>
        /// left is true for a hook moving right, so the block slides left, toward the hook's
        /// origin. An idle block starts sliding and returns Ignore to skip the hook's own collision
        /// code; a falling block returns Destroy; a block already sliding returns Ignore.
        /// </summary>
        public GrappleResults Grappled(object grappleHook, bool left)
        {
            if (currentCoroutine == null)
            {
                Triggered = true;
                Add(currentCoroutine = new Coroutine(Slide(grappleHook, left)));
                CoopHelperModInterop.PostUpdate?.Invoke(id);
            }
            else if (state.Falling)
            {
                return GrappleResults.Destroy;
            }
            return GrappleResults.Ignore;
        }

        public override void OnShake(Vector2 amount)
        {
            base.OnShake(amount);
            tiles.Position += amount;
        }

        private IEnumerator Slide(object grappleHook, bool left)
        {
            Triggered = true;
            // grappleHook is null when ApplyState replays a remote slide, so every hook access is
            // null-conditional and the hook height falls back to the block's Y.
            DynamicData grapHook = grappleHook == null ? null : DynamicData.For(grappleHook);
            grapHook?.Set("Collidable", false);
            grapHook?.Set("grappled", false);
            float hookPosY = grapHook?.Get<Vector2>("Position").Y ?? Position.Y;

            float startPos = Position.X;
            // A replayed slide keeps the SlideTarget that ApplyState received.
            if (grappleHook != null)
            {
                // Example: Position.X 100, SlideDistance 48 and left false give a target of 148.
                state.SlideTarget = Position.X + (left ? -SlideDistance : SlideDistance);
            }
            state.Sliding = true;
            float time = 0;

            ShakeSfx();

            while (time < SlideTime)
            {
                time += Engine.DeltaTime;
                // Clamped time goes through CubeIn: 0.25 s into the 0.5 s slide, lerp 0.5 eases to
                // 0.125, so a slide from 100 to 148 gives nextPos 106.
                float lerp = Calc.Clamp(time / SlideTime, 0f, 1f);
                float percent = Ease.CubeIn(lerp);
                float nextPos = Calc.LerpSnap(startPos, state.SlideTarget, percent, 0.5f);

                float stepDist = nextPos - Position.X;
                bool collided = MoveHCollideSolids(stepDist);

                // Pins the hook to the face it grabbed, Left when sliding left and Right
                // otherwise.
                grapHook?.Set("Position", new Vector2(left ? Left : Right, hookPosY));

                if (collided && lerp < .99f) // If we collided early...
                {
                    // Stop the movement manually so the timing isn't messed up when this method
                    //  restarts upon the player opening a save with the block pre-slid
                    ImpactSfx();
                    break;
                }

                grapHook?.Set("Speed", new Vector2(stepDist / Engine.DeltaTime, 0f));

                yield return null;
            }

            // Ends the hook once the slide finishes or stops early; the block then drops without
            // shaking.
            grapHook?.Set("dead", true);
            grapHook?.Invoke("RemoveSelf");
            state.Sliding = false;
            Player rider = GetPlayerRider();
            rider?.StartJumpGraceTime();
            // Yielding the Fall enumerator runs it inside the same coroutine, so currentCoroutine
            // stays set until the fall ends.
            yield return Fall(false);
        }

        private IEnumerator Fall(bool shake)
        {
            Triggered = true;
            state.Falling = true;
            state.ShakeFall = shake;
            float fallingSpeed = 0f;
            if (shake)
            {
                ShakeSfx();
                StartShaking();

                // A float yielded to a Monocle coroutine waits that many seconds, here the 0.3 s
                // shake.
                yield return ShakeTime;
                StopShaking();
            }

            int framesFalling = 0;
            while (true)
            {
                // Speed approaches the 160 px/s cap by 500 px/s² times the frame time.
                fallingSpeed = Calc.Approach(fallingSpeed, MaxFallSpeed, FallAcceleration * Engine.DeltaTime);
                if (MoveVCollideSolids(fallingSpeed * Engine.DeltaTime, false))
                {
                    break;
                }
                framesFalling++;
                yield return null;
            }
            // Drops shorter than three frames land without sound or dust.
            if (framesFalling >= 3)
            {
                ImpactSfx();
                LandParticles();
            }
            // Only resting on SolidTiles makes the block Safe. Landing on another solid lets
            // Update drop it again once that support is gone.
            if (CollideCheck<SolidTiles>(Position + Vector2.UnitY))
            {
                Safe = true;
            }
            currentCoroutine = null;
            state.Falling = false;
        }

        private void LandParticles()
        {
            // Samples every 4 px from x=2. With width 16 that gives 2, 6, 10 and 14; 10 and 14 are
            // at or past half width, so their land dust goes right (angle 0) and the rest goes
            // left (π).
            for (int i = 2; i <= Width; i += 4)
            {
                if (Scene.CollideCheck<Solid>(BottomLeft + new Vector2(i, 3f)))
                {
                    SceneAs<Level>().ParticlesFG.Emit(FallingBlock.P_FallDustA, 1, new Vector2(X + i, Bottom), Vector2.One * 4f, -(float)Math.PI / 2f);
                    float direction = (i >= (Width / 2f)) ? 0f : (float)Math.PI;
                    SceneAs<Level>().ParticlesFG.Emit(FallingBlock.P_LandDust, 1, new Vector2(X + i, Bottom), Vector2.One * 4f, direction);
                }
            }
        }

        private void ShakeSfx()
        {
            // Tiles 3, 9 and g pick their matching sound; any other tile gets the generic one.
            // ImpactSfx branches the same way.
            if (TileType == '3')
            {
                Audio.Play("event:/game/01_forsaken_city/fallblock_ice_shake", Center);
            }
            else if (TileType == '9')
            {
                Audio.Play("event:/game/03_resort/fallblock_wood_shake", Center);
            }
            else if (TileType == 'g')
            {
                Audio.Play("event:/game/06_reflection/fallblock_boss_shake", Center);
            }
            else
            {
                Audio.Play("event:/game/general/fallblock_shake", Center);
            }
        }

        private void ImpactSfx()
        {
            if (TileType == '3')
            {
                Audio.Play("event:/game/01_forsaken_city/fallblock_ice_impact", BottomCenter);
            }
            else if (TileType == '9')
            {
                Audio.Play("event:/game/03_resort/fallblock_wood_impact", BottomCenter);
            }
            else if (TileType == 'g')
            {
                Audio.Play("event:/game/06_reflection/fallblock_boss_impact", BottomCenter);
            }
            else
            {
                Audio.Play("event:/game/general/fallblock_impact", BottomCenter);
            }
        }

        internal static object Parse(CelesteNetBinaryReader reader)
        {
            // Reads the fields in the exact order WriteState writes them: Falling, ShakeFall,
            // Sliding, Position, SlideTarget.
            return new GrappleBlockState()
            {
                Falling = reader.ReadBoolean(),
                ShakeFall = reader.ReadBoolean(),
                Sliding = reader.ReadBoolean(),
                Position = reader.ReadVector2(),
                SlideTarget = reader.ReadSingle()
            };
        }

        /// <summary>
        /// Only reacts when the remote block has entered sliding or falling and this copy hasn't; a
        /// remote return to idle is ignored.
        /// </summary>
        public void ApplyState(object stateobj)
        {
            if (stateobj is GrappleBlockState remote)
            {
                if (remote.Sliding && !state.Sliding)
                {
                    // Stops local movement and moves by the delta to the remote position. It then
                    // replays the slide without a hook, taking the direction from whether the
                    // target lies left of that position.
                    currentCoroutine?.RemoveSelf();
                    state.Position = remote.Position;
                    MoveH(remote.Position.X - Position.X);
                    MoveV(remote.Position.Y - Position.Y);
                    state.SlideTarget = remote.SlideTarget;
                    state.Falling = false;
                    state.Sliding = true;
                    Add(currentCoroutine = new Coroutine(Slide(null, remote.SlideTarget < remote.Position.X)));
                }

                else if (remote.Falling && !state.Falling)
                {
                    currentCoroutine?.RemoveSelf();
                    state.Position = remote.Position;
                    MoveH(remote.Position.X - Position.X);
                    MoveV(remote.Position.Y - Position.Y);
                    state.Falling = true;
                    state.Sliding = false;
                    // Replays the fall with the remote shake flag, so a fall that Update started
                    // still shakes here.
                    Add(currentCoroutine = new Coroutine(Fall(remote.ShakeFall)));
                }
            }
        }

        public void WriteState(CelesteNetBinaryWriter writer)
        {
            writer.Write(state.Falling);
            writer.Write(state.ShakeFall);
            writer.Write(state.Sliding);
            writer.Write(Position);
            writer.Write(state.SlideTarget);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // Registers this block with the sync interop under its EntityID; Removed and SceneEnd
            // both unregister it.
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

    public class GrappleBlockState { public bool Falling, ShakeFall, Sliding; public Vector2 Position; public float SlideTarget; }
}
