// Plain stand-in for the game and its script hook (ScriptHookVDotNet3), written from the calls in
// src/: the world, the game clock, the Script base class, and Host, the hook's own part (create
// scripts, run frames, pass on keys, stop scripts) that the example and the tests drive. A frame
// lasts 1/30 s of real time, so the mod's DateTime.Now cooldowns agree with game time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        private static int lastHandle;

        internal static int NextHandle()
        {
            return ++lastHandle;
        }

        // The heading whose forward vector points along (x, y), in 0..360.
        internal static float HeadingOf(float x, float y)
        {
            double degrees = System.Math.Atan2(-x, y) * 180.0 / System.Math.PI;
            return (float)((degrees + 360.0) % 360.0);
        }

        public static Prop GetClosestProp(Vector3 position, float radius, params Model[] models)
        {
            return Entities.OfType<Prop>()
                .Where(prop => models.Any(model => string.Equals(model.Name, prop.ModelName, StringComparison.OrdinalIgnoreCase)))
                .Where(prop => prop.Position.DistanceTo(position) <= radius)
                .OrderBy(prop => prop.Position.DistanceTo(position))
                .FirstOrDefault();
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            return Entities.OfType<Ped>().Where(ped => ped.Position.DistanceTo(position) <= radius).ToArray();
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading)
        {
            Ped ped = new Ped(model, position, heading);
            Entities.Add(ped);
            return ped;
        }

        public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround)
        {
            Prop prop = new Prop(model, placeOnGround ? new Vector3(position.X, position.Y, 0f) : position, rotation, dynamic);
            Entities.Add(prop);
            return prop;
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
            Console.WriteLine("[line " + color.Name + "] " + start + " -> " + end);
        }
    }

    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; }
    }

    public static class Game
    {
        public static Player Player { get; internal set; }
        public static float LastFrameTime => 1f / 30f;
        public static int GameTime => (int)(Host.Frames * 1000L / 30L);
    }

    public abstract class Script
    {
        protected Script()
        {
            Host.Scripts.Add(this);
        }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        // The calling script is paused while the world runs frames for ms of real time.
        public static void Wait(int ms)
        {
            for (int frames = (ms * 30 + 999) / 1000; frames > 0; frames--)
            {
                Host.RunWorld();
            }
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKey(bool down, Keys key)
        {
            (down ? KeyDown : KeyUp)?.Invoke(this, new KeyEventArgs(key));
        }

        internal void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The script hook's part, for the example and the tests only.
    /// </summary>
    public static class Host
    {
        internal static readonly List<Script> Scripts = new List<Script>();
        internal static long Frames;
        private static readonly HashSet<Keys> justPressed = new HashSet<Keys>();
        private static readonly Stopwatch sinceFrame = Stopwatch.StartNew();
        // The thread that drives the host, as the game's script thread: the one that last reset it.
        private static Thread scriptThread;

        static Host()
        {
            Reset();
        }

        public static IReadOnlyList<Entity> Entities => World.Entities;
        public static IReadOnlyList<Blip> Blips => World.Blips;

        /// <summary>
        /// Starts afresh: no scripts, no held keys, an empty world with the player at the origin
        /// facing north.
        /// </summary>
        public static void Reset()
        {
            scriptThread = Thread.CurrentThread;
            Scripts.Clear();
            justPressed.Clear();
            World.Entities.Clear();
            World.Blips.Clear();
            Frames = 0;
            Game.Player = new Player(World.CreatePed(new Model("player_zero"), Vector3.Zero, 0f));
        }

        /// <summary>
        /// Whether the key went down since the last frame ended, as the game tells a menu.
        /// </summary>
        public static bool IsKeyJustPressed(Keys key)
        {
            return justPressed.Contains(key);
        }

        public static void KeyDown(Keys key)
        {
            justPressed.Add(key);
            foreach (Script script in Scripts.ToList())
            {
                script.RaiseKey(true, key);
            }
        }

        public static void KeyUp(Keys key)
        {
            foreach (Script script in Scripts.ToList())
            {
                script.RaiseKey(false, key);
            }
        }

        /// <summary>
        /// Stops the scripts, as the hook does: raises Aborted on each, then drops them.
        /// </summary>
        public static void Abort()
        {
            foreach (Script script in Scripts.ToList())
            {
                script.RaiseAborted();
            }
            Scripts.Clear();
        }

        // The game serves natives and tasks on the script's own thread, not on background tasks.
        internal static void OnScriptThread()
        {
            if (Thread.CurrentThread != scriptThread)
            {
                throw new InvalidOperationException("A native was called off the script thread");
            }
        }

        /// <summary>
        /// One frame: the world moves, then every script ticks.
        /// </summary>
        public static void Frame()
        {
            RunWorld();
            foreach (Script script in Scripts.ToList())
            {
                script.RaiseTick();
            }
            justPressed.Clear();
        }

        internal static void RunWorld()
        {
            foreach (Entity entity in World.Entities.ToList())
            {
                entity.Step(Game.LastFrameTime);
            }
            Frames++;
            int rest = 33 - (int)sinceFrame.ElapsedMilliseconds;
            if (rest > 0)
            {
                Thread.Sleep(rest);
            }
            sinceFrame.Restart();
        }
    }
}
