// Stand-in for the JackalHelper mod's grappling hook: an entity thrown sideways that attaches to the solid it hits.
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.JackalHelper.Entities
{
    public class GrapplingHook : Entity
    {
        public Vector2 Speed;
        // Read and set by the grapple block through DynamicData.
#pragma warning disable CS0414
        private bool grappled;
        private bool dead;
#pragma warning restore CS0414

        public GrapplingHook(Vector2 position, Vector2 speed) : base(position)
        {
            Speed = speed;
        }

        /// <summary>
        /// Moves Speed.X for this frame in whole pixels; when the next pixel would overlap a
        /// collidable Solid it collides with it and stops for the frame.
        /// </summary>
        public override void Update()
        {
            base.Update();
            int move = (int)(Speed.X * Engine.DeltaTime);
            for (int sign = Math.Sign(move); move != 0; move -= sign)
            {
                Solid hit = CollideFirst<Solid>(Position + Vector2.UnitX * sign);
                if (hit != null)
                {
                    OnCollideH(new CollisionData { Hit = hit });
                    return;
                }
                X += sign;
            }
        }

        // Kept out of line so that the detour on it is taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollideH(CollisionData data)
        {
            grappled = true;
            Speed = Vector2.Zero;
        }

        public void Die()
        {
            dead = true;
            RemoveSelf();
        }
    }
}
