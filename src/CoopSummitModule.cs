/*
 * Sets up the mod in Load. It looks up the grappling hook type by its assembly-qualified name and,
 * when that type is found, detours its private OnCollideH so that an entity carrying a
 * GrappleListener can decide what the hook does. It then binds the cooperative interop delegates
 * and registers the two synced entity headers. The detour handler reads the hook's Speed field to
 * tell the listener which way the hook was travelling. It then maps the returned GrappleResults
 * onto running, skipping or replacing the original collision code.
 */
using System;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.CoopSummit;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.CoopSummit
{
    public class CoopSummitModule : EverestModule
    {
        private bool IsJackalHelperInstalled;

        private Type GrapplingHook;
        private MethodInfo GrapplingHook_OnCollideH;

        private IDetour hook_JackalHelper_GrapplingHook_OnCollideH;

        public override void Load()
        {
            // Must run first: it fills in the type and method handles that the detour below needs.
            ReflectOtherMods();

            if (IsJackalHelperInstalled)
            {
                // The replacement is looked up by name, so OnGrapplingHookOnCollideH must stay
                // public and static.
                hook_JackalHelper_GrapplingHook_OnCollideH = new Hook(
                    GrapplingHook_OnCollideH,
                    typeof(CoopSummitModule).GetMethod("OnGrapplingHookOnCollideH")
                );
            }

            // Register syncing things with CoopHelper
            typeof(CoopHelperModInterop).ModInterop();
            // ModInterop binds the delegates just above. Before that, or when no mod exports them,
            // RegisterSyncedType is null and both registrations are skipped.
            CoopHelperModInterop.RegisterSyncedType?.Invoke(
                GrappleBlock.CoopHelperHeader, // Header ID
                true,   // Requires host to sync
                false,  // Vital
                false,  // Allow updating from a client
                GrappleBlock.Parse, // Parsing method
                null
            );
            CoopHelperModInterop.RegisterSyncedType?.Invoke(
                GrappleSwitch.CoopHelperHeader, // Header ID
                false,  // Requires host to sync
                false,  // Vital
                true,   // Allow updating from a client
                GrappleSwitch.Parse, // Parsing method
                GrappleSwitch.StaticSyncHandler // Parent-mod syncing functionality
            );
        }

        public override void Unload()
        {
            hook_JackalHelper_GrapplingHook_OnCollideH?.Dispose();
            // Cleared so that a second Unload finds nothing to dispose.
            hook_JackalHelper_GrapplingHook_OnCollideH = null;
        }

        private void ReflectOtherMods()
        {
            // Type.GetType returns null when the named assembly isn't loaded, and that marks the
            // hook mod as absent.
            GrapplingHook = Type.GetType("Celeste.Mod.JackalHelper.Entities.GrapplingHook,JackalHelper");
            if (GrapplingHook == null)
            {
                IsJackalHelperInstalled = false;
            }
            else
            {
                IsJackalHelperInstalled = true;
                GrapplingHook_OnCollideH = GrapplingHook.GetMethod("OnCollideH", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        // Enhance the OnCollideH method of Celeste.Mod.JackalHelper.Entities.GrapplingHook
        public static void OnGrapplingHookOnCollideH(Action<object, CollisionData> orig, object self, CollisionData data)
        {
            var speed = (Vector2)self.GetType().GetField("Speed").GetValue(self);
            var listener = data.Hit?.Get<GrappleListener>();
            if (listener != null)
            {
                // speed.X > 0 (hook travelling right) is passed as the listener's left flag; a
                // null callback counts as Normal.
                GrappleResults result = listener.OnGrapple?.Invoke(self, speed.X > 0) ?? GrappleResults.Normal;
                if (result == GrappleResults.Normal)
                {
                    orig(self, data);
                }
                else if (result == GrappleResults.Ignore)
                {
                    return;
                }
                else if (result == GrappleResults.Destroy)
                {
                    self.GetType().GetMethod("Die").Invoke(self, null);
                }
            }
            else
            {
                orig(self, data);
            }

        }
    }
}
