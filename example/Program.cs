// The start: plays the mod loader and the game for a room read from a text file, then the other player's game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.CoopHelper;
using Celeste.Mod.CoopSummit;
using Celeste.Mod.Entities;
using Celeste.Mod.JackalHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Example
{
    /// <summary>
    /// Reads a room from the text file named by the first argument, skipping blank lines and lines
    /// that start with #, and builds a Level from it. It then plays each grapple or dash line in
    /// file order, stepping frames after each until the room settles, and prints every entity's
    /// state. That level is ended and a second Level is built from the same lines. The second level
    /// receives every packet CoopHelper collected in Sent during the first game, then settles and
    /// prints, so the two outputs can be compared. The static room list is shared by every method:
    /// it holds the entities of the level loaded last, in file order, and the numbers in commands
    /// and output are 1-based positions in it. CoopHelper loads before the mod, since the
    /// ModInterop here resolves an import only against exports already registered.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// LoadRoom replaces this list, so after the second load it holds only the other game's
        /// entities; Print still tells levels apart by each entity's Scene.
        /// </summary>
        private static List<Entity> room;

        public static void Main(string[] args)
        {
            // As the loader: the optional mods first, the sprites merged, then this mod.
            // JackalHelper has no module to load; its assembly is found by name.
            var coopHelper = new CoopHelperModule();
            coopHelper.Load();
            GFX.SpriteBank.Load(Path.Combine(AppContext.BaseDirectory, "Graphics", "Sprites.xml"));
            var module = new CoopSummitModule();
            module.Load();

            // StartsWith checks the raw line, so a # after leading spaces is not treated as a
            // comment.
            string[] lines = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToArray();
            Level level = LoadRoom(lines);
            Print("this player's game: room loaded", level);
            // Only grapple and dash lines are actions. Each one settles before the next, so its
            // effects have finished before the next action runs.
            foreach (string line in lines.Where(line => line.StartsWith("grapple ") || line.StartsWith("dash ")))
            {
                Act(level, line.Split(' '));
                Settle(level);
                Print("this player's game: " + line, level);
            }
            // SceneEnd runs on each entity of the first level before the second level is built.
            level.End();

            // The same lines give the same 1-based IDs and the same room name, so the EntityIDs in
            // the first game's packets match entities here.
            Level other = LoadRoom(lines);
            // Sent is copied first, so the loop is unaffected if handling a packet adds to Sent.
            foreach (byte[] packet in coopHelper.Sent.ToArray())
            {
                coopHelper.Receive(packet);
            }
            // Lets whatever the received states started play out before printing.
            Settle(other);
            Print("the other player's game, after receiving what CoopHelper sent", other);
            module.Unload();
        }

        /// <summary>
        /// Builds the room's entities in file order, numbered from 1, sets its flags, and adds it
        /// whole, as the game loads a room.
        /// </summary>
        private static Level LoadRoom(string[] lines)
        {
            var level = new Level();
            Engine.Scene = level;
            room = new List<Entity>();
            // Words are split on spaces with empty entries dropped. A flag line sets a session
            // flag and makes no entity, and action lines are skipped here.
            foreach (string[] words in lines.Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (words[0] == "flag")
                {
                    level.Session.SetFlag(words[1]);
                }
                else if (words[0] != "grapple" && words[0] != "dash")
                {
                    // The ID counts entity lines only, so flag and action lines do not shift it.
                    // For example, lines player, flag f, spinner give the player ID 1 and the
                    // spinner ID 2.
                    room.Add(Create(words, room.Count + 1));
                }
            }
            // All entities go in one call, so each gets Added before any gets Awake.
            level.Add(room.ToArray());
            return level;
        }

        private static Entity Create(string[] words, int id)
        {
            // Each word after the name must be key=value. A word without = throws when pair[1] is
            // read, and a repeated key throws in ToDictionary.
            Dictionary<string, object> values = words.Skip(1).Select(word => word.Split('=')).ToDictionary(pair => pair[0], pair => (object)pair[1]);
            // Take removes x, y, width and height, so Values keeps only the other attributes; a
            // missing key gives 0. For example, "spinner x=8 y=16" gives Position (8,16), Width 0,
            // Height 0 and empty Values.
            int Take(string key) => values.Remove(key, out object value) ? int.Parse((string)value) : 0;
            var data = new EntityData
            {
                ID = id,
                Level = new LevelData { Name = "room" },
                Position = new Vector2(Take("x"), Take("y")),
                Width = Take("width"),
                Height = Take("height"),
                Values = values,
            };
            // The first type in the mod's assembly whose CustomEntity IDs list the name is used
            // ahead of the vanilla names below. It is built with the EntityData and a zero offset.
            Type custom = typeof(CoopSummitModule).Assembly.GetTypes().FirstOrDefault(type => type.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(words[0]) == true);
            if (custom != null)
            {
                return (Entity)Activator.CreateInstance(custom, data, Vector2.Zero);
            }
            // Names that no mod type claims fall back to these vanilla entities; any other name
            // throws.
            return words[0] switch
            {
                "solidTiles" => new SolidTiles(data.Position, data.Width, data.Height),
                "player" => new Player(data.Position),
                "templeGate" => new TempleGate(data.Position, TempleGate.Types.NearestSwitch, data.Level.Name),
                "spinner" => new CrystalStaticSpinner(data.Position),
                _ => throw new ArgumentException("Unknown entity " + words[0]),
            };
        }

        /// <summary>
        /// grapple N left|right throws the hook at entity N from that side; dash N left|right dashes
        /// the player into entity N that way.
        /// </summary>
        private static void Act(Level level, string[] words)
        {
            // N is 1-based, so N=1 is room[0]; a number outside the room throws.
            Entity target = room[int.Parse(words[1]) - 1];
            bool left = words[2] == "left";
            // For a dash, left passes direction (-1,0) and right (1,0) to the target's
            // OnDashCollide, with the level's first Player. The target must be a Platform, and a
            // null OnDashCollide does nothing.
            if (words[0] == "grapple")
            {
                // The hook starts 20 outside the chosen side and 1 above the target's bottom,
                // moving 300 toward it. For example, a target spanning x 40 to 56 with bottom 32,
                // hit from the left, gives a start of (20,31) and velocity (300,0).
                level.Add(new GrapplingHook(new Vector2(left ? target.Left - 20 : target.Right + 20, target.Bottom - 1), new Vector2(left ? 300 : -300, 0)));
            }
            else
            {
                ((Platform)target).OnDashCollide?.Invoke((Player)level.Tracker.GetEntities<Player>()[0], left ? -Vector2.UnitX : Vector2.UnitX);
            }
        }

        // Steps frames at 60 a second until nothing has moved for half a second, or for 10 s at most.
        private static void Settle(Level level)
        {
            // All positions are joined into one string, so an entity added or removed also counts
            // as movement.
            string Positions() => string.Join(" ", level.Entities.Select(entity => entity.Position));
            string before = Positions();
            for (int still = 0, frame = 0; still < 30 && frame < 600; frame++)
            {
                level.Update();
                string after = Positions();
                // Any change resets still to 0, so the loop ends 30 updates after the last
                // movement. A block that last moves on the 45th update ends it after the 75th.
                still = after == before ? still + 1 : 0;
                before = after;
            }
        }

        private static void Print(string title, Level level)
        {
            Console.WriteLine("-- " + title);
            // Only room entities still in this level are printed. A removed entity, such as a
            // destroyed spinner, drops out, and entities added later, such as a hook, never
            // appear.
            foreach (Entity entity in room.Where(entity => entity.Scene == level))
            {
                string state = entity switch
                {
                    GrappleBlock block => block.Safe ? "safe" : "not safe",
                    GrappleSwitch grappleSwitch => DynamicData.For(grappleSwitch).Get<bool>("pressed") ? "pressed" : "not pressed",
                    TempleGate gate => gate.Open ? "open" : "closed",
                    Player player => player.Dead ? "dead" : "alive",
                    _ => "",
                };
                // The printed number is the list position plus one, the same number the commands
                // use.
                Console.WriteLine($"{room.IndexOf(entity) + 1} {entity.GetType().Name} at {entity.X},{entity.Y} {state}");
            }
            Console.WriteLine("flags: " + string.Join(" ", level.Session.Flags));
        }
    }
}
