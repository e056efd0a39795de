/*
 * Holds delegate fields that MonoMod's ModInterop binds to the CoopHelper mod's exports; they stay
 * null when nothing is exported, so every caller uses ?.Invoke.
 */
using System;
using MonoMod.ModInterop;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.CelesteNet;

namespace Celeste.Mod.CoopSummit
{
    [ModImportName("CoopHelper")]
    public static class CoopHelperModInterop
    {
        public static Action<int, bool, bool, bool, Func<CelesteNetBinaryReader, object>, Func<EntityID, object, bool>> RegisterSyncedType;

        public static Action<object, EntityID, int, bool> AddListener;
        public static Action<EntityID> RemoveListener;
        public static Action<EntityID> PostUpdate;
    }

}
