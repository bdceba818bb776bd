using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using Xunit;

// The game keeps static state (GameRoot.I, Content, Meta, Town, Settings): test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rogue.Tests
{
    /// <summary>Boots the game on the Unity stand-in and drives it as the player program (stubs/Player) does.</summary>
    static class Play
    {
        /// <summary>A fresh scene and PERSISTENT_DATA_PATH folder; <paramref name="prefs"/> may write PlayerPrefs before the boot.</summary>
        public static string Boot(Action prefs = null)
        {
            PlayerLoopHost.Reset();
            string dir = Directory.CreateTempSubdirectory("rogue-test-").FullName;
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", dir);
            if (prefs != null) { prefs(); PlayerPrefs.Save(); }
            PlayerLoopHost.Boot(typeof(World).Assembly, typeof(GameRoot).Assembly);
            return dir;
        }
        public static void Frames(int n) => PlayerLoopHost.Frames(n);
        public static void Press(string key) { PlayerLoopHost.SetKey(key, true); PlayerLoopHost.Frame(); PlayerLoopHost.SetKey(key, false); }
        /// <summary>Holds a mouse button (0 left, 1 right) for one frame; the release is seen on the next frame.</summary>
        public static void Click(int button) { PlayerLoopHost.SetMouseButton(button, true); Frames(1); PlayerLoopHost.SetMouseButton(button, false); }
        public static void Button(string label) => Assert.True(PlayerLoopHost.ClickButton(label), "no active button \"" + label + "\"\n" + Screen);
        public static string Screen => PlayerLoopHost.ScreenText();
        /// <summary>Prefs for a save past the tutorial, the town's arrival and the sheriff's welcome.</summary>
        public static void InTown()
        {
            PlayerPrefs.SetInt("tutorial.done", 1);
            PlayerPrefs.SetInt("town.arrived", 1);
            PlayerPrefs.SetInt("town.sheriffmet", 1);
        }
        /// <summary>The next start in the same save folder: PlayerPrefs from the file, the game booted again.</summary>
        public static void Reboot()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Boot(typeof(World).Assembly, typeof(GameRoot).Assembly);
        }
        /// <summary>Skips the logo and the notices with Enter, then waits for the title menu to fade in.</summary>
        public static void ToTitle() { Frames(60); Press("enter"); Frames(90); Press("enter"); Frames(240); }

        // ------------------------------------------------------------------ steering the rider through GameRoot.testInput

        static Func<InputState> steer = Idle;
        static List<Vector2> route;
        static Vector2 routeTo, lastPos;
        static int stuck;
        /// <summary>The ticks the rider has been steered; the fight's turns and presses go by it.</summary>
        public static int tick;

        /// <summary>Puts the rider on GameRoot.testInput for good: <see cref="Until"/> steers him, and he idles between.</summary>
        public static void Reins()
        {
            route = null;
            GameRoot.I.testInput = () => { tick++; return steer(); };
        }

        /// <summary>Runs frames with the rider steered by input until done holds; fails after max frames. When the keys had
        /// the rider, they get him back after.</summary>
        public static void Until(Func<bool> done, int max, Func<InputState> input, string what)
        {
            bool lent = GameRoot.I.testInput == null;
            if (lent) Reins();
            steer = input;
            for (int i = 0; i < max && !done(); i++) PlayerLoopHost.Frame();
            steer = Idle;
            if (lent) GameRoot.I.testInput = null;
            Assert.True(done(), "not reached: " + what + " at " + GameRoot.I.world.player.pos + "\n" + Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        /// <summary>Walks the route to the spot until there holds (by default: until he stands on it).</summary>
        public static void Walk(Vector2 to, Func<bool> there = null, string what = null) =>
            Until(there ?? (() => (to - GameRoot.I.world.player.pos).magnitude < 0.45f), 2400, () => Path(to), what ?? "walked to " + to);

        public static void WalkInto(int room) => Walk(GameRoot.I.world.map.rooms[room].Center, () => GameRoot.I.world.curRoom == room, "into room " + room);

        public static InputState Idle() { var p = GameRoot.I.world.player; return new InputState { aim = p.pos + p.aim * 3f }; }

        /// <summary>A step along a breadth-first route over free half-tiles, re-planned when the goal moves or the rider sticks.</summary>
        public static InputState Path(Vector2 to)
        {
            var p = GameRoot.I.world.player.pos;
            stuck = (p - lastPos).magnitude < 0.01f ? stuck + 1 : 0;
            lastPos = p;
            if (route == null || (to - routeTo).magnitude > 0.5f || stuck > 20) { route = Route(p, to); routeTo = to; stuck = 0; }
            while (route.Count > 1 && (route[0] - p).magnitude < 0.3f) route.RemoveAt(0);
            Vector2 d = (route.Count > 0 ? route[0] : to) - p;
            if (route.Count == 1 && d.magnitude < 0.1f) return Idle();
            return new InputState { aim = to, move = d.normalized };
        }

        static List<Vector2> Route(Vector2 from, Vector2 to)
        {
            var w = GameRoot.I.world;
            const float S = 0.5f;
            Vector2Int K(Vector2 v) => new Vector2Int(Mathf.RoundToInt(v.x / S), Mathf.RoundToInt(v.y / S));
            Vector2 P(Vector2Int k) => new Vector2(k.x * S, k.y * S);
            var free = new Dictionary<Vector2Int, bool>();
            bool Free(Vector2Int k) => free.TryGetValue(k, out bool f) ? f : free[k] = !w.CircleBlocked(P(k), 0.36f, true);
            Vector2Int a = K(from), b = K(to);
            var prev = new Dictionary<Vector2Int, Vector2Int> { [a] = a };
            var q = new Queue<Vector2Int>();
            q.Enqueue(a);
            int span = Math.Max(Math.Abs(a.x - b.x), Math.Abs(a.y - b.y)) + 40;
            bool found = false;
            while (q.Count > 0 && !found)
            {
                var c = q.Dequeue();
                for (int dx = -1; dx <= 1 && !found; dx++)
                    for (int dy = -1; dy <= 1 && !found; dy++)
                    {
                        var n = new Vector2Int(c.x + dx, c.y + dy);
                        if (prev.ContainsKey(n) || Math.Abs(n.x - a.x) > span || Math.Abs(n.y - a.y) > span) continue;
                        if (n != b && !Free(n)) continue;
                        if (dx != 0 && dy != 0 && (!Free(new Vector2Int(c.x + dx, c.y)) || !Free(new Vector2Int(c.x, c.y + dy)))) continue;
                        prev[n] = c;
                        if (n == b) found = true; else q.Enqueue(n);
                    }
            }
            var r = new List<Vector2> { to };
            if (!found) return r;
            for (var k = prev[b]; k != a; k = prev[k]) r.Insert(0, P(k));
            return r;
        }

        /// <summary>Shoots the nearest foe in the room, circling it at a few steps and rolling through close shots.</summary>
        public static InputState Fight()
        {
            var w = GameRoot.I.world;
            var p = w.player;
            var foe = w.enemies.Where(e => !e.dead && !e.hidden && e.room == w.curRoom).OrderBy(e => (e.pos - p.pos).sqrMagnitude).FirstOrDefault();
            var inp = Idle();
            if (foe != null)
            {
                Vector2 d = foe.pos - p.pos, mv = new Vector2(-d.y, d.x).normalized * ((tick / 120) % 2 == 0 ? 1 : -1);
                if (d.magnitude < 4f) mv -= d.normalized; else if (d.magnitude > 8f) mv += d.normalized;
                Vector2 c = w.Room != null ? w.Room.Center - p.pos : Vector2.zero;
                if (c.magnitude > 4f) mv += c.normalized * 0.7f;
                inp.move = mv.normalized;
                inp.aim = foe.pos + Vector2.up * 0.4f;
                inp.fire = true;
                inp.firePressed = tick % 2 == 0;
                inp.dodge = tick % 40 == 0 && w.bullets.Any(b => b.enemy && (b.pos - p.pos).magnitude < 2f);
            }
            inp.reload = p.W.mag == 0 && !p.reloading;
            return inp;
        }
    }
}
