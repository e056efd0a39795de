/*
 * Lets an entity decide how a grappling hook that hits it behaves: the module's hook detour calls
 * OnGrapple and acts on the returned GrappleResults.
 */
using System;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.CoopSummit
{
    public enum GrappleResults
    {
        Normal,
        Ignore,
        Destroy,
    }

    public class GrappleListener : Component
    {
        public Func<object, bool, GrappleResults> OnGrapple;

        public GrappleListener(Func<object, bool, GrappleResults> onGrapple, bool active = true) : base(active, false)
        {
            OnGrapple = onGrapple ?? ((hook, left) =>
            {
                return GrappleResults.Normal;
            });
        }
    }
}
