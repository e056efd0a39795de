// Stand-in for the game and its loader's module API: platforms, player, level, map data and the vanilla entities the mod uses.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Platform : Entity
    {
        public bool Safe;
        public int SurfaceSoundIndex;
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;
        private float counterX, counterY;
        private bool shaking;
        private Vector2 shakeAmount;

        public Platform(Vector2 position, float width, float height, bool safe) : base(position)
        {
            Width = width;
            Height = height;
            Safe = safe;
        }

        public override void Update()
        {
            base.Update();
            if (shaking)
            {
                Vector2 next = new Vector2(Calc.Random.Next(-1, 2), Calc.Random.Next(-1, 2));
                OnShake(next - shakeAmount);
                shakeAmount = next;
            }
        }

        public void StartShaking() => shaking = true;

        public void StopShaking()
        {
            shaking = false;
            OnShake(-shakeAmount);
            shakeAmount = Vector2.Zero;
        }

        public virtual void OnShake(Vector2 amount)
        {
        }

        public void MoveH(float moveH) => Move(ref counterX, moveH, Vector2.UnitX, false);

        public void MoveV(float moveV) => Move(ref counterY, moveV, Vector2.UnitY, false);

        public bool MoveHCollideSolids(float moveH) => Move(ref counterX, moveH, Vector2.UnitX, true);

        /// <summary>
        /// thruDashBlocks is ignored in this stub; in the game it lets the move pass through dash
        /// blocks.
        /// </summary>
        public bool MoveVCollideSolids(float moveV, bool thruDashBlocks) => Move(ref counterY, moveV, Vector2.UnitY, true);

        /// <summary>
        /// Moves in whole pixels and carries the remainder; with collide, stops before overlapping
        /// another collidable Solid and returns true.
        /// </summary>
        private bool Move(ref float counter, float amount, Vector2 axis, bool collide)
        {
            counter += amount;
            int move = (int)Math.Round(counter);
            counter -= move;
            for (int sign = Math.Sign(move); move != 0; move -= sign)
            {
                if (collide && CollideCheck<Solid>(Position + axis * sign))
                {
                    counter = 0;
                    return true;
                }
                // Moving carries nothing along in this stub; in the game a Solid's moves also move
                // its riders and push actors in the way.
                Position += axis * sign;
            }
            return false;
        }
    }

    public class Solid : Platform
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, width, height, safe)
        {
        }

        public Player GetPlayerRider() => CollideFirst<Player>(Position - Vector2.UnitY);
    }

    /// <summary>
    /// The room's tiles, as one box the host places.
    /// </summary>
    public class SolidTiles : Solid
    {
        public SolidTiles(Vector2 position, float width, float height) : base(position, width, height, true)
        {
        }
    }

    public class Player : Entity
    {
        public bool Dead;

        public Player(Vector2 position) : base(position)
        {
            Width = 8;
            Height = 11;
        }

        /// <summary>
        /// This stub only marks the player dead; the game's Die also plays the death, spawns a dead
        /// body and returns it.
        /// </summary>
        public void Die(Vector2 direction) => Dead = true;

        // The jump grace belongs to the player's input handling, which is not played here.
        public void StartJumpGraceTime()
        {
        }
    }

    public class Level : Scene
    {
        public Session Session = new Session();
        public ParticleSystem ParticlesFG = new ParticleSystem();
    }

    public class Session
    {
        public HashSet<string> Flags = new HashSet<string>();

        public bool GetFlag(string flag) => Flags.Contains(flag);

        /// <summary>
        /// This stub only adds the flag; the game's SetFlag also takes a value, and false clears
        /// the flag.
        /// </summary>
        public void SetFlag(string flag) => Flags.Add(flag);
    }

    public class LevelData
    {
        public string Name;
    }

    public class EntityData
    {
        public int ID;
        public LevelData Level;
        public Vector2 Position;
        public int Width, Height;
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;

        public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value) : defaultValue;

        public int Int(string key, int defaultValue = 0) => Values.TryGetValue(key, out object value) ? Convert.ToInt32(value) : defaultValue;

        public char Char(string key, char defaultValue) => Values.TryGetValue(key, out object value) ? value.ToString()[0] : defaultValue;
    }

    public struct EntityID
    {
        public string Level;
        public int ID;

        public EntityID(string level, int id)
        {
            Level = level;
            ID = id;
        }
    }

    public struct CollisionData
    {
        public Platform Hit;
    }

    public enum DashCollisionResults
    {
        NormalOverride,
    }

    public static class GFX
    {
        public static Autotiler FGAutotiler = new Autotiler();
        public static SpriteBank SpriteBank = new SpriteBank();
    }

    public class Autotiler
    {
        public struct Generated
        {
            public TileGrid TileGrid;
        }

        /// <summary>
        /// The tile id and size are ignored and an empty grid is returned; the game's autotiler
        /// builds the tiles for the box.
        /// </summary>
        public Generated GenerateBox(char id, int tilesX, int tilesY) => new Generated { TileGrid = new TileGrid() };
    }

    public class LightOcclude : Component
    {
        public LightOcclude() : base(false, false)
        {
        }
    }

    public class TileInterceptor : Component
    {
        public TileInterceptor(TileGrid applyToGrid, bool highPriority) : base(false, false)
        {
        }
    }

    public static class SurfaceIndex
    {
        public static Dictionary<char, int> TileToIndex = new Dictionary<char, int> { { '1', 1 }, { '3', 3 }, { '9', 9 }, { 'g', 16 } };
    }

    public class Switch : Component
    {
        public bool Activated;

        public Switch() : base(false, false)
        {
        }

        public void Activate() => Activated = true;
    }

    public class TempleGate : Entity
    {
        public enum Types
        {
            NearestSwitch,
        }

        public Types Type;
        public bool ClaimedByASwitch;
        public string LevelID;
        public bool Open;

        public TempleGate(Vector2 position, Types type, string levelID) : base(position)
        {
            Type = type;
            LevelID = levelID;
        }

        public void StartOpen() => Open = true;

        public void SwitchOpen() => Open = true;
    }

    public class CrystalStaticSpinner : Entity
    {
        public CrystalStaticSpinner(Vector2 position) : base(position)
        {
        }

        public void Destroy(bool boss) => RemoveSelf();
    }

    public static class FallingBlock
    {
        public static ParticleType P_FallDustA = new ParticleType(), P_LandDust = new ParticleType();
    }

    public static class DashSwitch
    {
        public static ParticleType P_PressA = new ParticleType(), P_PressB = new ParticleType();
    }

    // Stands in for the sound device: writes the event it plays.
    public static class Audio
    {
        public static void Play(string path, Vector2 position = default) => Console.WriteLine("audio " + path);
    }

    public enum RumbleStrength
    {
        Medium,
    }

    public enum RumbleLength
    {
        Medium,
    }

    // Stands in for the controller: writes the rumble it plays.
    public static class Input
    {
        public static void Rumble(RumbleStrength strength, RumbleLength length) => Console.WriteLine($"rumble {strength} {length}");
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();

        public abstract void Unload();
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}
