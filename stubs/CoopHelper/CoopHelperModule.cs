// Stand-in for the CoopHelper mod's sync: packets go to a list that the host hands to the other player's game.
using System;
using System.Collections.Generic;
using System.IO;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.DataTypes;
using MonoMod.ModInterop;
using MonoMod.Utils;

namespace Celeste.Mod.CoopHelper
{
    public class CoopHelperModule : EverestModule
    {
        public static CoopHelperModule Instance;

        public readonly Dictionary<int, (Func<CelesteNetBinaryReader, object> Parse, Func<EntityID, object, bool> StaticHandler)> SyncedTypes =
            new Dictionary<int, (Func<CelesteNetBinaryReader, object>, Func<EntityID, object, bool>)>();
        public readonly Dictionary<EntityID, (object Listener, int Header)> Listeners = new Dictionary<EntityID, (object, int)>();

        /// <summary>
        /// The packets this game sent, in order; the server between the games is not rebuilt, so
        /// the host hands them to the other game's Receive.
        /// </summary>
        public readonly List<byte[]> Sent = new List<byte[]>();

        public override void Load()
        {
            Instance = this;
            typeof(CoopHelperExports).ModInterop();
        }

        public override void Unload()
        {
        }

        /// <summary>
        /// Reads the header and the EntityID, parses the state with that header's parser and hands
        /// it to the live listener with that ID, or, where none is live, to the static handler.
        /// </summary>
        public void Receive(byte[] packet)
        {
            var reader = new CelesteNetBinaryReader(new MemoryStream(packet));
            int header = reader.ReadInt32();
            var id = new EntityID(reader.ReadString(), reader.ReadInt32());
            object state = SyncedTypes[header].Parse(reader);
            if (Listeners.TryGetValue(id, out var live))
            {
                DynamicData.For(live.Listener).Invoke("ApplyState", state);
            }
            else
            {
                SyncedTypes[header].StaticHandler?.Invoke(id, state);
            }
        }
    }

    /// <summary>
    /// Both games are equal peers here, so the host, vital, client-update and AddListener's last
    /// flags are kept by no one.
    /// </summary>
    [ModExportName("CoopHelper")]
    public static class CoopHelperExports
    {
        public static void RegisterSyncedType(int header, bool hostRequired, bool vital, bool allowClientUpdates,
            Func<CelesteNetBinaryReader, object> parser, Func<EntityID, object, bool> staticHandler) =>
            CoopHelperModule.Instance.SyncedTypes[header] = (parser, staticHandler);

        public static void AddListener(object listener, EntityID id, int header, bool flag) => CoopHelperModule.Instance.Listeners[id] = (listener, header);

        public static void RemoveListener(EntityID id) => CoopHelperModule.Instance.Listeners.Remove(id);

        /// <summary>
        /// Sends the header, the EntityID, then the live listener's own WriteState.
        /// </summary>
        public static void PostUpdate(EntityID id)
        {
            if (CoopHelperModule.Instance.Listeners.TryGetValue(id, out var live))
            {
                var stream = new MemoryStream();
                var writer = new CelesteNetBinaryWriter(stream);
                writer.Write(live.Header);
                writer.Write(id.Level);
                writer.Write(id.ID);
                DynamicData.For(live.Listener).Invoke("WriteState", writer);
                writer.Flush();
                CoopHelperModule.Instance.Sent.Add(stream.ToArray());
            }
        }
    }
}
