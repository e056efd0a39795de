// Stand-in for the game's engine, Monocle: entities with a box, components, scenes and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// The step is fixed at 1/60 s in this stub; Monocle scales the raw frame time by its time
        /// rates.
        /// </summary>
        public static float DeltaTime => 1f / 60f;
        public static Scene Scene;
    }

    public class Entity
    {
        public Vector2 Position;
        public float Width, Height;
        public bool Collidable = true;
        public int Depth;
        public Scene Scene { get; private set; }
        private readonly List<Component> components = new List<Component>();

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left => X;
        public float Right => X + Width;
        public float Bottom => Y + Height;
        public Vector2 Center => Position + new Vector2(Width, Height) / 2f;
        public Vector2 BottomLeft => new Vector2(X, Bottom);
        public Vector2 BottomCenter => new Vector2(X + Width / 2f, Bottom);

        public virtual void Added(Scene scene)
        {
            Scene = scene;
        }

        public virtual void Removed(Scene scene)
        {
            Scene = null;
        }

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void SceneEnd(Scene scene)
        {
        }

        public virtual void Update()
        {
            foreach (Component component in components.ToArray())
            {
                if (component.Active && component.Entity == this)
                {
                    component.Update();
                }
            }
        }

        public void Add(Component component)
        {
            components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component)
        {
            components.Remove(component);
            component.Entity = null;
        }

        public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public void RemoveSelf() => Scene?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        /// <summary>
        /// A collidable T other than this entity that overlaps this entity's box placed at `at`.
        /// </summary>
        public T CollideFirst<T>(Vector2 at) where T : Entity => (T)Scene.Entities.Find(e => e is T && e != this && e.Collidable
            && e.X < at.X + Width && at.X < e.Right && e.Y < at.Y + Height && at.Y < e.Bottom);

        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
    }

    public class Component
    {
        public bool Active;
        public Entity Entity { get; internal set; }

        // Nothing is drawn, so visible is not kept.
        public Component(bool active, bool visible)
        {
            Active = active;
        }

        public virtual void Added(Entity entity)
        {
            Entity = entity;
        }

        public virtual void Update()
        {
        }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class Scene
    {
        public readonly List<Entity> Entities = new List<Entity>();
        public Tracker Tracker { get; }

        public Scene()
        {
            Tracker = new Tracker(Entities);
        }

        /// <summary>
        /// Adds the entities as a room loads: Added on each, then Awake on each.
        /// </summary>
        public void Add(params Entity[] entities)
        {
            // Entities join the list at once, then get Added and then Awake. Monocle's scene
            // queues added entities and brings them in at its next list update.
            Entities.AddRange(entities);
            foreach (Entity entity in entities)
            {
                entity.Added(this);
            }
            foreach (Entity entity in entities)
            {
                entity.Awake(this);
            }
        }

        public void Remove(Entity entity)
        {
            // Removal is immediate in this stub, whereas Monocle queues it until the next list
            // update.
            Entities.Remove(entity);
            entity.Removed(this);
        }

        public void Update()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Scene == this)
                {
                    entity.Update();
                }
            }
        }

        public void End()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                entity.SceneEnd(this);
            }
        }

        public bool CollideCheck<T>(Vector2 point) where T : Entity => Entities.Exists(e => e is T && e.Collidable
            && e.X <= point.X && point.X < e.Right && e.Y <= point.Y && point.Y < e.Bottom);
    }

    public class Tracker
    {
        private readonly List<Entity> entities;

        public Tracker(List<Entity> entities)
        {
            this.entities = entities;
        }

        /// <summary>
        /// This stub scans every entity for T or a subclass; Monocle's tracker only keeps lists for
        /// types marked as tracked.
        /// </summary>
        public List<Entity> GetEntities<T>() where T : Entity => entities.FindAll(e => e is T);
    }

    /// <summary>
    /// Runs its first step when added, then one step each Update: null waits a frame, a float
    /// waits that many seconds, an IEnumerator runs nested to its end.
    /// </summary>
    public class Coroutine : Component
    {
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;

        public Coroutine(IEnumerator functionCall) : base(true, false)
        {
            enumerators.Push(functionCall);
        }

        public override void Added(Entity entity)
        {
            base.Added(entity);
            Update();
        }

        public override void Update()
        {
            if (waitTimer > 0)
            {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            while (enumerators.Count > 0)
            {
                IEnumerator now = enumerators.Peek();
                if (!now.MoveNext())
                {
                    enumerators.Pop();
                }
                else if (now.Current is IEnumerator nested)
                {
                    enumerators.Push(nested);
                }
                else
                {
                    waitTimer = now.Current as float? ?? 0;
                    return;
                }
            }
            RemoveSelf();
        }
    }

    public static class Calc
    {
        public static Random Random = new Random();
        private static readonly Stack<Random> randomStack = new Stack<Random>();

        public static void PushRandom(int newSeed)
        {
            randomStack.Push(Random);
            Random = new Random(newSeed);
        }

        public static void PopRandom() => Random = randomStack.Pop();

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

        public static float LerpSnap(float value1, float value2, float amount, float snapThreshold)
        {
            float value = MathHelper.Lerp(value1, value2, amount);
            return Math.Abs(value - value2) < snapThreshold ? value2 : value;
        }

        public static float Approach(float value, float target, float maxMove) =>
            value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);

        public static Vector2 Perpendicular(Vector2 vector) => new Vector2(-vector.Y, vector.X);
    }

    public static class Ease
    {
        public static float CubeIn(float t) => t * t * t;
    }

    public class TileGrid : Component
    {
        public Vector2 Position;

        public TileGrid() : base(false, true)
        {
        }
    }

    public class Sprite : Component
    {
        public Vector2 Position;
        public bool FlipX;
        public float Rotation;
        public string CurrentAnimationID;
        private readonly string[] animations;

        public Sprite(string[] animations) : base(true, true)
        {
            this.animations = animations;
        }

        public void Play(string id)
        {
            if (!animations.Contains(id))
            {
                throw new ArgumentException("No animation " + id);
            }
            CurrentAnimationID = id;
        }
    }

    public class SpriteBank
    {
        private readonly Dictionary<string, string[]> sprites = new Dictionary<string, string[]>();

        /// <summary>
        /// Merges a Sprites.xml: each element under the root is a sprite, each of its children an
        /// animation named by its id.
        /// </summary>
        public void Load(string path)
        {
            foreach (XElement sprite in XDocument.Load(path).Root.Elements())
            {
                sprites[sprite.Name.LocalName] = sprite.Elements().Select(anim => (string)anim.Attribute("id")).ToArray();
            }
        }

        public bool Has(string id) => sprites.ContainsKey(id);

        public Sprite Create(string id) => new Sprite(sprites[id]);
    }

    public class ParticleType
    {
    }

    // Stands in for the renderer: draws nothing.
    public class ParticleSystem
    {
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction)
        {
        }
    }
}
