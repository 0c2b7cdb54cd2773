// Plain stand-in for the game's script hook (ScriptHookVDotNet3), written from the calls in src/:
// entities, peds and their tasks, props, blips and models of a flat stand-in world (ground at Z = 0).
// Each entity moves itself once a frame in Step; ToString is the line that the host's "look" prints.
using System;
using System.Globalization;
using GTA.Math;

namespace GTA
{
    /// <summary>
    /// These take declaration order, so AllowRotation is 2 and values cannot be combined; in
    /// ScriptHookVDotNet they are bit flags and AllowRotation is 32.
    /// </summary>
    public enum AnimationFlags
    {
        None,
        Loop,
        AllowRotation
    }

    public enum ForceType
    {
        MaxForceRot2
    }

    public sealed class Model
    {
        internal readonly string Name;

        public Model(string name)
        {
            Name = name;
        }

        public bool IsLoaded { get; private set; }

        // Every model is at hand in the stand-in.
        public bool Request(int timeout)
        {
            IsLoaded = true;
            return true;
        }
    }

    public abstract class Entity
    {
        internal readonly string ModelName;
        internal Entity AttachedTo;
        internal Vector3 AttachOffset;
        private bool deleted;
        private float heading;

        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = World.NextHandle();
            ModelName = model.Name;
            Position = position;
            Heading = heading;
        }

        public int Handle { get; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 Rotation { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsPersistent { get; set; }

        // Degrees, 0 = north (+Y), growing counter-clockwise.
        public float Heading
        {
            get { return heading; }
            set { heading = ((value % 360f) + 360f) % 360f; }
        }

        public Vector3 ForwardVector
        {
            get
            {
                double radians = heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public bool Exists()
        {
            return !deleted;
        }

        public void Delete()
        {
            deleted = true;
            World.Entities.Remove(this);
        }

        // Unit mass: the force is added to the velocity.
        public void ApplyForce(Vector3 force, Vector3 rotation, ForceType forceType)
        {
            Velocity += force;
        }

        /// <summary>
        /// Touching here means centres closer than 0.5 units, not the game's collision contact.
        /// </summary>
        public bool IsTouching(Entity entity)
        {
            return Exists() && entity.Exists() && Position.DistanceTo(entity.Position) < 0.5f;
        }

        internal abstract void Step(float seconds);

        // An attached entity follows the other at the offset, with no physics of its own.
        protected bool FollowAttachment()
        {
            if (AttachedTo == null)
            {
                return false;
            }
            Position = AttachedTo.Position + AttachOffset;
            Velocity = AttachedTo.Velocity;
            return true;
        }

        protected static Vector3 Slow(Vector3 velocity, float loss)
        {
            Vector3 flat = new Vector3(velocity.X, velocity.Y, 0f);
            float speed = flat.Length();
            return speed <= loss ? new Vector3(0f, 0f, velocity.Z) : velocity - flat / speed * loss;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} at {3} velocity {4} heading {5:F0}{6}",
                Handle, GetType().Name.ToLowerInvariant(), ModelName, Position, Velocity, heading,
                AttachedTo == null ? "" : " attached to " + AttachedTo.Handle);
        }
    }

    public sealed class Ped : Entity
    {
        internal int RagdollMilliseconds;

        internal Ped(Model model, Vector3 position, float heading)
            : base(model, new Vector3(position.X, position.Y, 0f), heading)
        {
            Task = new TaskInvoker();
        }

        public TaskInvoker Task { get; }
        public bool BlockPermanentEvents { get; set; }

        internal override void Step(float seconds)
        {
            if (FollowAttachment())
            {
                return;
            }
            if (RagdollMilliseconds > 0)
            {
                // Knocked down: it slides by its velocity and loses it to friction.
                RagdollMilliseconds -= (int)(seconds * 1000f);
                Vector3 slide = new Vector3(Velocity.X, Velocity.Y, 0f);
                Position += slide * seconds;
                Velocity = Slow(slide, 5f * seconds);
                return;
            }
            Vector3? target;
            float speed;
            Task.GetMove(out target, out speed);
            if (target == null)
            {
                Velocity = Vector3.Zero;
                return;
            }
            Vector3 goal = new Vector3(target.Value.X, target.Value.Y, 0f);
            Vector3 toGoal = goal - Position;
            float distance = toGoal.Length();
            if (distance <= speed * seconds)
            {
                Velocity = toGoal / seconds;
                Position = goal;
                Task.Set("none");
                return;
            }
            Heading = World.HeadingOf(toGoal.X, toGoal.Y);
            Velocity = toGoal / distance * speed;
            Position += Velocity * seconds;
        }

        public override string ToString()
        {
            return base.ToString() + " task " + Task + (RagdollMilliseconds > 0 ? " ragdoll" : "");
        }
    }

    public sealed class Prop : Entity
    {
        internal bool Dynamic;
        internal bool Frozen;

        internal Prop(Model model, Vector3 position, Vector3 rotation, bool dynamic)
            : base(model, position, 0f)
        {
            Rotation = rotation;
            Dynamic = dynamic;
        }

        // A dynamic, unfrozen prop falls, moves by its velocity, stops at the ground and loses
        // speed to friction there until it rests.
        internal override void Step(float seconds)
        {
            if (FollowAttachment() || !Dynamic || Frozen)
            {
                return;
            }
            Vector3 velocity = Velocity - new Vector3(0f, 0f, 9.81f * seconds);
            Vector3 position = Position + velocity * seconds;
            if (position.Z <= 0f)
            {
                position.Z = 0f;
                velocity.Z = System.Math.Max(velocity.Z, 0f);
                velocity = Slow(velocity, 3f * seconds);
            }
            Position = position;
            Velocity = velocity;
        }

        public override string ToString()
        {
            return base.ToString() + (Dynamic && !Frozen ? " dynamic" : " static");
        }
    }

    public sealed class Blip
    {
        internal readonly Entity Entity;
        internal int Sprite;
        internal int Alpha = 255;
        internal float Scale = 1f;
        internal bool ShowCone;
        private bool deleted;

        internal Blip(Entity entity)
        {
            Handle = World.NextHandle();
            Entity = entity;
        }

        public int Handle { get; }

        public bool Exists()
        {
            return !deleted;
        }

        public void Delete()
        {
            deleted = true;
            World.Blips.Remove(this);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} blip on {1} sprite {2} alpha {3} scale {4} cone {5}",
                Handle, Entity.Handle, Sprite, Alpha, Scale, ShowCone ? "on" : "off");
        }
    }

    /// <summary>
    /// A ped's task: one at a time, each replacing the last; a look-at stands beside it.
    /// </summary>
    public sealed class TaskInvoker
    {
        private string name = "none";
        private Vector3? target;
        private float speed;
        private string look = "";

        internal void Set(string task, Vector3? moveTo = null, float moveSpeed = 0f)
        {
            Host.OnScriptThread();
            name = task;
            target = moveTo;
            speed = moveSpeed;
        }

        internal void SetLook(string lookAt)
        {
            Host.OnScriptThread();
            look = lookAt;
        }

        internal void GetMove(out Vector3? moveTo, out float moveSpeed)
        {
            moveTo = target;
            moveSpeed = speed;
        }

        /// <summary>
        /// blendInSpeed and duration are ignored, and only flags exactly equal to Loop mark a loop.
        /// </summary>
        public void PlayAnimation(string dictionary, string animation, float blendInSpeed, int duration, AnimationFlags flags)
        {
            Set("animation " + dictionary + "/" + animation + (flags == AnimationFlags.Loop ? " loop" : ""));
        }

        /// <summary>
        /// duration is ignored: the ped stands still until another task replaces this one.
        /// </summary>
        public void StandStill(int duration)
        {
            Set("stand still");
        }

        /// <summary>
        /// ignorePaths and timeout are ignored: the ped runs straight at 5 units a second until it
        /// reaches the point, with no time limit.
        /// </summary>
        public void RunTo(Vector3 position, bool ignorePaths, int timeout)
        {
            Set("run to " + position, position, 5f);
        }

        public void LookAt(Vector3 position, int duration)
        {
            SetLook(" looking at " + position);
        }

        public void LookAt(Entity entity, int duration)
        {
            SetLook(" looking at " + entity.Handle);
        }

        /// <summary>
        /// Same as ClearAllImmediately here; in the game only ClearAllImmediately stops the ped at
        /// once.
        /// </summary>
        public void ClearAll()
        {
            ClearAllImmediately();
        }

        public void ClearAllImmediately()
        {
            Set("none");
            SetLook("");
        }

        public override string ToString()
        {
            return name + look;
        }
    }
}
