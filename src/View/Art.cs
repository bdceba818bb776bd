using System.Collections.Generic;
using Rogue.Sim;
using UnityEngine;
using Audio = UnityEngine.AudioSource;

namespace Rogue.View
{
    /// <summary>
    /// Sprite lookup. Art/&lt;key&gt;.png → Sprite. Missing keys return null and
    /// callers fall back to Draw.Shadow — the prototype still reads without art.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Misses are cached as null too, so a missing sprite is loaded and warned about only once
        /// per key.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Sprite[]> seqs = new Dictionary<string, Sprite[]>();
        static readonly Dictionary<string, int> idleN = new Dictionary<string, int>();
        static readonly Dictionary<string, int> deathN = new Dictionary<string, int>();

        public const int Hurt = 100;
        public const int Fire = 101;
        public const int Aim = 102;
        public const int Fire2 = 103;
        public const int Hurt2 = 104;
        public const int Idle = 200;

        /// <summary>
        /// Loads Art/&lt;key&gt; once and logs a warning the first time a key is missing; null or
        /// empty keys return null with no warning.
        /// </summary>
        public static Sprite Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (cache.TryGetValue(key, out var s)) return s;
            s = Resources.Load<Sprite>("Art/" + key);
            if (s == null) Debug.LogWarning("Art: missing sprite " + key);
            cache[key] = s;
            return s;
        }

        /// <summary>
        /// Same as Get but silent on a miss, for art that is optional.
        /// </summary>
        public static Sprite TryGet(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (cache.TryGetValue(key, out var s)) return s;
            s = Resources.Load<Sprite>("Art/" + key);
            cache[key] = s;
            return s;
        }

        public const int GallopN = 15;
        /// <summary>
        /// Frame in the 15-frame gallop loop; Repeat wraps negative times too, e.g. t = 1 s at 28
        /// fps gives 28 mod 15 = 13.
        /// </summary>
        public static int Gallop(float t, float fps = 28f)
            => (int)Mathf.Repeat(t * fps, GallopN) % GallopN;

        /// <summary>
        /// Cached by prefix and length, so Seq("x", 4) and Seq("x", 6) are separate arrays; missing
        /// frames stay null.
        /// </summary>
        public static Sprite[] Seq(string prefix, int n)
        {
            var k = prefix + "*" + n;
            if (seqs.TryGetValue(k, out var l)) return l;
            l = new Sprite[n];
            for (int i = 0; i < n; i++) l[i] = Get(prefix + "_" + i);
            seqs[k] = l;
            return l;
        }

        // Counter-clockwise from east, matching the sprite names.
        static readonly string[] Dir8 = { "east", "north-east", "north", "north-west",
                                          "west", "south-west", "south", "south-east" };

        /// <summary>
        /// Octant of a direction counter-clockwise from east; 0..360 degrees are rounded to
        /// 45-degree steps and 360 wraps back to 0, e.g. (0,1) gives 2 (north). A zero vector gives
        /// 0 (east).
        /// </summary>
        static int Dir(Vector2 dir) =>
            Mathf.RoundToInt((Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg % 360f + 360f) % 360f / 45f) % 8;

        /// <summary>
        /// Loads by full Resources path with no Art/ prefix and caches misses as null without a
        /// warning, which lets the ?? fallbacks below work.
        /// </summary>
        static Sprite Chars(string key)
        {
            if (cache.TryGetValue(key, out var s)) return s;
            s = Resources.Load<Sprite>(key);
            cache[key] = s;
            return s;
        }

        /// <summary>
        /// Character sprite by 8-way facing. frame &lt; 0 standing; 0-7 walk; 100 hurt;
        /// 101 fire; 102 aim; 103 fire2; 104 hurt2; 200+ idle. Missing aim and idle
        /// frames fall back to the stand, fire2/hurt2 to fire/hurt.
        /// </summary>
        public static Sprite Char(string name, Vector2 dir, int frame = -1)
        {
            var d = Dir8[Dir(dir)];
            // idle (200+i) falls back to the stand.
            var key = name + "_" + d;
            // Stand frame, also the fallback for aim and idle.
            if (frame < 0) return Chars("Chars/" + key);
            // Idle frames are numbered from 200, so 203 loads idle frame 3.
            if (frame >= Idle) return Chars("Chars/Idle/" + key + "_" + (frame - Idle)) ?? Chars("Chars/" + key);
            switch (frame)
            {
                case 100: return Chars("Chars/Pose/" + key + "_hurt");
                case 101: return Chars("Chars/Pose/" + key + "_fire");
                case 102: return Chars("Chars/Pose/" + key + "_aim") ?? Chars("Chars/" + key);
                case 103: return Chars("Chars/Pose/" + key + "_fire2") ?? Chars("Chars/Pose/" + key + "_fire");
                case 104: return Chars("Chars/Pose/" + key + "_hurt2") ?? Chars("Chars/Pose/" + key + "_hurt");
                // Any other frame, including 8..99 and 105..199, wraps onto the eight walk frames;
                // for example 9 plays walk frame 1.
                default: return Chars("Chars/Walk/" + key + "_" + (frame & 7));
            }
        }

        /// <summary>
        /// Idle frames that exist for this character (up to 8). Counted once from the
        /// south-facing frames and cached. Zero → caller keeps the single-loop ambient.
        /// </summary>
        public static int IdleCount(string name)
        {
            // Counts once per name, so idle art added later in the same run is not picked up.
            if (idleN.TryGetValue(name, out var n)) return n;
            n = 0;
            while (n < 8 && Resources.Load<Sprite>("Chars/Idle/" + name + "_south_" + n) != null) n++;
            return idleN[name] = n;
        }

        public static int DeathCount(string name)
        {
            if (deathN.TryGetValue(name, out var n)) return n;
            // Only two clip lengths are recognised: frame 7 present means 8 frames, else frame 0
            // present means 5, else none.
            n = Resources.Load<Sprite>("Chars/Death/" + name + "_south_7") != null ? 8
              : Resources.Load<Sprite>("Chars/Death/" + name + "_south_0") != null ? 5 : 0;
            return deathN[name] = n;
        }

        /// <summary>Any actor sprite: CH:name[:frame] token, or a flat prefab key.</summary>
        public static Sprite Actor(string key, Vector2 dir, int frame)
        {
            // Expects a non-null key; a null key throws here.
            if (key.StartsWith("CH:"))
                return Char(key.Substring(3), dir, frame);
            if (key.StartsWith("an_"))   // animal quadruped; frame = walk cycle
                return Get(key + "_" + ((frame < 0 ? 1 : frame) & 3));
            return Get(key);
        }

        /// <summary>
        /// Optional animation clip PREFIX_0..N-1; a missing frame repeats the one before it.
        /// Null when the first frame is absent so the caller keeps its single static frame.
        /// </summary>
        public static Sprite[] SeqOpt(string prefix, int n)
        {
            // Its own key, apart from Seq's: a null cached here must not reach Seq's callers.
            var k = prefix + "?" + n;
            if (seqs.TryGetValue(k, out var l)) return l;
            // Caches a null result as well, so later calls skip the probe and return null.
            if (TryGet(prefix + "_0") == null) { seqs[k] = null; return null; }
            l = new Sprite[n];
            // A gap repeats the previous frame; frame 0 is known to exist, so every slot is
            // filled.
            for (int i = 0; i < n; i++) l[i] = TryGet(prefix + "_" + i) ?? l[Mathf.Max(0, i - 1)];
            seqs[k] = l;
            return l;
        }

        public const int BeastN = 12;            // run cycle frames per direction

        /// <summary>
        /// A directional animal — PREFIX_&lt;view&gt;_&lt;anim&gt;_N, view being side, front or back;
        /// side views flip when facing west. anim is "run" (12 frames) or otherwise 2 frames.
        /// Missing → the four-frame walk PREFIX_N, then the wolf's.
        /// </summary>
        public static Sprite Beast(string key, Vector2 dir, string anim, int frame, out bool flipX)
        {
            // Side view wins near the diagonals; the 0.9 factor makes exactly diagonal motion such
            // as (1,1) count as side.
            bool side = Mathf.Abs(dir.x) >= Mathf.Abs(dir.y) * 0.9f;
            flipX = side && dir.x < 0;
            var view = side ? "side" : (dir.y < 0 ? "front" : "back");
            int n = anim == "run" ? BeastN : 2;
            // The double modulo keeps negative frames in range, e.g. frame -1 with 12 frames
            // selects 11.
            var s = TryGet(key + "_" + view + "_" + anim + "_" + (((frame % n) + n) % n));
            if (s != null) return s;
            // The walk sprites face one way, so they flip on any westward motion, not only side
            // views.
            flipX = dir.x < 0;
            // Last resort is the wolf walk loaded through Get, so a missing wolf is still warned
            // about.
            return TryGet(key + "_" + (frame & 3)) ?? Get("an_wolf_" + (frame & 3));
        }

        /// <summary>
        /// Weapon art by GunDef.sprite key — falls back to the flat prefab sprite
        /// when the pose set isn't rendered. state: "", "aim", "fire", "fire_b".
        /// </summary>
        public static Sprite Gun(string sprite, string state)
        {
            // A null state skips the pose lookup; an empty state still probes sprite + "_".
            var s = state != null ? TryGet(sprite + "_" + state) : null;
            return s ?? Get(sprite);
        }

        /// <summary>
        /// Death clip frame i, clamped to the frames that exist (8 or 5); null when
        /// the character has none.
        /// </summary>
        public static Sprite CharDeath(string name, Vector2 dir, int i)
        {
            // Frames beyond the clip hold on the last frame, so a caller can keep counting past
            // the end.
            int n = DeathCount(name);
            if (n == 0) return null;
            return Chars("Chars/Death/" + name + "_" + Dir8[Dir(dir)] + "_" + Mathf.Clamp(i, 0, n - 1));
        }

        public static Sprite CharRoll(string name, Vector2 dir, int i)
        {
            // Same octant as Dir; the roll clip is taken as six frames, so i is clamped to 0..5.
            int d = Mathf.RoundToInt((Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg % 360f + 360f) % 360f / 45f) % 8;
            var key = "Chars/Roll/" + name + "_" + Dir8[d] + "_" + Mathf.Clamp(i, 0, 5);
            if (cache.TryGetValue(key, out var s)) return s;
            s = Resources.Load<Sprite>(key);
            cache[key] = s;
            return s;
        }
        /// <param name="t">Cast progress from 0; after the first two frames the last two alternate.</param>
        public static Sprite CharCast(string name, Vector2 dir, float t = 1f)
        {
            var d8 = Dir8[Dir(dir)];
            var key = "Chars/Pose/" + name + "_" + d8 + "_cast";
            // Frames 0 and 1 cover t below 0.18; after that frames 2 and 3 alternate every 0.07,
            // e.g. t = 0.21 gives (int)3 & 1 = 1, frame 3.
            int i = t < .09f ? 0 : t < .18f ? 1 : 2 + ((int)(t / 0.07f) & 1);
            return Chars(key + i) ?? Chars(key);           // falls back to the single cast pose
        }
        /// <summary>
        /// Swaps an enemy onto its character skin only when its art is present, so enemies without
        /// it keep their flat sprite and tint.
        /// </summary>
        public static void ApplySkins()
        {
            foreach (var E in Rogue.Sim.Content.Enemies)
            {
                if (E.skin == null || E.sprite == E.skin) continue;
                // Drops the first three characters of the skin, the CH: form that Actor reads.
                var chars = E.skin.Substring(3);
                // stand, first walk frame and hurt pose must all exist.
                if (Resources.Load<Sprite>("Chars/" + chars + "_south") == null) continue;
                if (Resources.Load<Sprite>("Chars/Walk/" + chars + "_south_0") == null) continue;
                if (Resources.Load<Sprite>("Chars/Pose/" + chars + "_south_hurt") == null) continue;
                E.sprite = E.skin;
                // White tint so the skin art shows in its own colours.
                E.tint = 0xFFFFFFFFu;
            }
        }

        static Font title, body, poster;
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        /// <summary>Trail Wanted — display face.</summary>
        public static Font Title => title ?? (title = Resources.Load<Font>("Fonts/TrailWanted-Regular"));
        /// <summary>Special Elite typewriter — card/log text.</summary>
        public static Font Body  => body  ?? (body  = Resources.Load<Font>("Fonts/SpecialElite-Regular"));
        /// <summary>Sancreek poster cut.</summary>
        public static Font Poster => poster ?? (poster = Resources.Load<Font>("Fonts/Sancreek-Regular"));
        /// <summary>A font by file stem, falling back to Body.</summary>
        public static Font FontNamed(string file)
        {
            // A missing font is cached as null, so it is not looked up again and Body is used.
            if (!fonts.TryGetValue(file, out var f)) fonts[file] = f = Resources.Load<Font>("Fonts/" + file);
            return f != null ? f : Body;
        }

        /// <summary>
        /// Built lazily once; shared by every caller, so changing a property affects all sprites
        /// that use it.
        /// </summary>
        static Material spriteMat, addMat, bodyMat;

        /// <summary>
        /// The material for sprites — Rogue/SpriteFlash, or Sprites/Default when that
        /// shader is missing. Creating it also sets the global _RogueShade to 1.
        /// </summary>
        public static Material SpriteMat
        {
            get
            {
                if (spriteMat == null)
                {
                    Shader s = Shader.Find("Rogue/SpriteFlash");
                    if (s == null) s = Shader.Find("Sprites/Default");   // fallback only
                    spriteMat = new Material(s);
                    // Set each time the material is built, not only on the first call.
                    Shader.SetGlobalFloat("_RogueShade", 1f);
                }
                return spriteMat;
            }
        }
        /// <summary>A copy of SpriteMat with _ShadeOn set.</summary>
        public static Material BodyMat
        {
            get
            {
                if (bodyMat == null)
                {
                    // A separate instance so _ShadeOn does not change SpriteMat.
                    bodyMat = new Material(SpriteMat);
                    bodyMat.SetFloat("_ShadeOn", 1f);
                }
                return bodyMat;
            }
        }
        /// <summary>
        /// Additive blend (Rogue/Additive), or Sprites/Default when that shader is missing.
        /// </summary>
        public static Material AddMat
        {
            get
            {
                if (addMat == null)
                {
                    Shader s = Shader.Find("Rogue/Additive");
                    if (s == null) s = Shader.Find("Sprites/Default");   // fallback only
                    addMat = new Material(s);
                }
                return addMat;
            }
        }

        /// <summary>
        /// Reads the packed value as 0xAARRGGBB, e.g. 0xFF00FF00 is opaque green.
        /// </summary>
        public static Color C(uint argb)
            => new Color(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f, ((argb >> 24) & 0xFF) / 255f);

        static Sprite sky;

        /// <summary>
        /// A 1×64 gradient strip: opaque white at the bottom fading to clear at the
        /// top, pivoted at the bottom.
        /// </summary>
        public static Sprite Sky
        {
            get
            {
                if (sky == null)
                {
                    var t = new Texture2D(1, 64, TextureFormat.RGBA32, false);
                    var p = new Color32[64];
                    for (int i = 0; i < 64; i++) {
                        // Row 0 is the bottom; alpha falls as (1 - v) squared, so the middle row
                        // is about a quarter opaque.
                        float u = 1f - i / 63f;
                        p[i] = new Color32(255, 255, 255, (byte)(u * u * 255));
                    }
                    t.SetPixels32(p); t.Apply();
                    // Clamp keeps the transparent top from bleeding into the opaque bottom when
                    // stretched.
                    t.wrapMode = TextureWrapMode.Clamp;
                    sky = Sprite.Create(t, new Rect(0, 0, 1, 64), new Vector2(0.5f, 0f));
                }
                return sky;
            }
        }

        static Sprite white;
        public static Sprite White
        {
            get
            {
                if (white == null)
                {
                    var t = new Texture2D(4, 4);
                    var p = new Color32[16];
                    for (int i = 0; i < 16; i++) p[i] = new Color32(255, 255, 255, 255);
                    t.SetPixels32(p); t.Apply();
                    t.filterMode = FilterMode.Point;
                    // 4 pixels per unit makes this a 1x1 world-unit square.
                    white = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4);
                }
                return white;
            }
        }

        static Sprite glow;
        /// <summary>A stepped radial glow disc, 32px at 16 pixels per unit.</summary>
        public static Sprite Glow
        {
            get
            {
                if (glow == null)
                {
                    int s = 32;
                    var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
                    var p = new Color32[s * s];
                    for (int y = 0; y < s; y++)
                        for (int x = 0; x < s; x++)
                        {
                            float nx = (x + 0.5f) / s * 2 - 1, ny = (y + 0.5f) / s * 2 - 1;
                            float r = Mathf.Sqrt(nx * nx + ny * ny);
                            // Squared falloff softens the edge; centre near 1, rim 0.
                            float a = Mathf.Clamp01(1f - r); a *= a;
                            // Eight alpha bands, matching the point-filtered look.
                            a = Mathf.Floor(a * 8f) / 8f;
                            p[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                        }
                    t.SetPixels32(p); t.Apply();
                    t.filterMode = FilterMode.Point;
                    t.wrapMode = TextureWrapMode.Clamp;
                    glow = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 16);
                }
                return glow;
            }
        }

        static Sprite vignette;
        public static Sprite Vignette
        {
            get
            {
                if (vignette == null)
                {
                    int s = 128;
                    var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
                    var p = new Color32[s * s];
                    for (int y = 0; y < s; y++)
                        for (int x = 0; x < s; x++)
                        {
                            float nx = (x + 0.5f) / s * 2 - 1, ny = (y + 0.5f) / s * 2 - 1;
                            // Weighting x by 0.8 stretches the clear area sideways for wide
                            // screens.
                            float r = Mathf.Sqrt(nx * nx * 0.8f + ny * ny);
                            // Fully clear within radius 0.55 and fully opaque only at 1.35, so the
                            // corners (about 1.3) stay just below full.
                            float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.35f, r));
                            p[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                        }
                    t.SetPixels32(p); t.Apply();
                    t.wrapMode = TextureWrapMode.Clamp;
                    vignette = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
                }
                return vignette;
            }
        }
    }

    /// <summary>
    /// World audio: a round-robin pool of one-shot sources keyed by clip base name
    /// (Resources/Sfx/NAME_0.wav, _1.wav…). Missing clips are silent no-ops so gameplay
    /// never blocks on audio.
    /// </summary>
    public static class Snd
    {
        /// <summary>
        /// Scales every one-shot and the ambience target volume.
        /// </summary>
        public static float master = 0.8f;

        static readonly Dictionary<string, AudioClip[]> bank = new Dictionary<string, AudioClip[]>();
        static readonly Dictionary<string, int> last = new Dictionary<string, int>();
        static readonly Dictionary<string, float> lastTime = new Dictionary<string, float>();
        static Audio[] pool;
        static int next;
        // music and ambience each crossfade by ping-ponging two sources; ambience sits under the score.
        static Audio[] music = new Audio[2], amb = new Audio[2];
        static int musicCur, ambCur;
        static string musicName, ambName;
        static float musicFade = 0.6f;
        public static float musicVolume = 0.55f;
        static float duck;                                   // >0: stinger briefly ducks the score

        // Vertical layer: one extra stem on the current score's own timeline.
        static Audio layer;
        static string layerName;
        static float layerWant;

        // Sfx key → Resources/Sfx clip name (the bare names kept as fallback).
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string> {
            {"Gunshot","Shot_revolver"}, {"HitThud","Hit_flesh"}, {"KnifeHit","Hit_metal"},
            {"KnifeSwish","Throw"}, {"CylinderClose","Reload_done"}, {"ReloadClick","Reload_start"},
            {"HammerCock","Cock"}, {"Perfect","Reload_perfect"}, {"Fail","Denied"},
            {"Gulp","Heal"}, {"Sand","Step_dirt"}, {"Footstep","Step_dirt"},
            {"TypeTick","Type"}, {"UiConfirm","Ui_click"}, {"UiMove","Ui_move"}, {"Whoosh","Roll"},
            {"StingWin","Room_clear"}, {"StingLose","Death"}, {"StingLevel","Item_epic"},
            {"Casings","Reload_shell"}
        };

        /// <summary>
        /// Reads NAME_0 upward until the first gap, at most 8 clips, then falls back to a single
        /// unnumbered clip; null if none, and that is cached.
        /// </summary>
        static AudioClip[] Load(string name)
        {
            if (bank.TryGetValue(name, out var c)) return c;
            var list = new System.Collections.Generic.List<AudioClip>();
            for (int i = 0; i < 8; i++)
            {
                var x = Resources.Load<AudioClip>("Sfx/" + name + "_" + i);
                if (x == null) break;
                list.Add(x);
            }
            if (list.Count == 0)
            {
                var one = Resources.Load<AudioClip>("Sfx/" + name);   // single un-numbered file
                if (one != null) list.Add(one);
            }
            c = list.Count > 0 ? list.ToArray() : null;
            bank[name] = c;
            return c;
        }

        /// <summary>Whether an Sfx clip resolves to a real file.</summary>
        public static bool Has(string name) => Load(name) != null;

        public static void Play(string name, float vol = 1f, float pitch = 1f, float pitchVar = 0.06f, float minGap = 0f)
        {
            // The host object may be gone after a scene reload, so the pool is rebuilt.
            if (pool == null || host == null) Init();   // may be gone after a scene reload
            // Aliased names play through their mapped clip; the rate limit keys on
            // the name as the caller used it.
            AudioClip[] c = null;
            // Aliased keys use the mapped clip first and fall back to the bare name.
            if (Alias.TryGetValue(name, out var real)) c = Load(real);
            if (c == null) c = Load(name);
            if (c == null) return;
            // Rate limit (minGap): skip the play if this name fired recently — keeps rapid shotgun pellets / rain / crackle from stacking into noise
            var now = Rogue.Sim.Clock.Now;
            // The stamp is updated only on plays that pass, so with minGap each call waits from
            // the last sound heard.
            if (minGap > 0 && lastTime.TryGetValue(name, out var t) && now - t < minGap) return;
            lastTime[name] = now;
            int i = 0;
            if (c.Length > 1)   // random pick with no back-to-back repeat
            {
                last.TryGetValue(name, out var prev);
                // Picks from one fewer slot and skips the previous index, e.g. with 3 clips and
                // prev 1, a roll of 1 becomes 2.
                i = UnityEngine.Random.Range(0, c.Length - 1);
                if (i >= prev) i++;
                if (i >= c.Length) i = 0;
                last[name] = i;
            }
            // Round-robin over 40 sources; a 41st overlapping sound cuts off the oldest.
            var s = pool[next]; next = (next + 1) % pool.Length;
            s.pitch = pitch * (1f + UnityEngine.Random.Range(-pitchVar, pitchVar));
            s.volume = vol * master;
            s.clip = c[i];
            s.Play();
        }

        /// <summary>
        /// Switch the score to a clip base name (Resources/Music/NAME.ogg), or pass
        /// null to fade out. Two sources ping-pong so each fades out while the next
        /// fades in.
        /// </summary>
        public static void Music(string name, float fade = 0.6f)
        {
            if (pool == null || host == null) Init();
            // Asking for the current score again does nothing, so calling every frame is fine.
            if (name == musicName) return;
            musicName = name;
            musicFade = fade;
            var c = name != null ? Resources.Load<AudioClip>("Music/" + name) : null;
            // Swaps to the other source; Update fades this one in and the old one out.
            musicCur = 1 - musicCur;
            music[musicCur].clip = c; music[musicCur].volume = 0f;
            if (c != null) music[musicCur].Play(); else music[musicCur].Stop();
        }

        /// <summary>Switch the score at once, without a crossfade: both sources stop, and
        /// the clip (if any) starts at full volume on the current source.</summary>
        public static void MusicNow(string name)
        {
            if (pool == null || host == null) Init();
            musicName = name; musicFade = 0.6f;
            var c = name != null ? Resources.Load<AudioClip>("Music/" + name) : null;
            // Reset every source, not just the current one.
            for (int i = 0; i < 2; i++) { music[i].Stop(); music[i].volume = 0f; }
            music[musicCur].clip = c;
            if (c != null) { music[musicCur].volume = musicVolume; music[musicCur].Play(); }
        }

        /// <summary>
        /// The vertical layer: an optional extra stem (Resources/Music/NAME.ogg) that plays
        /// timeline-locked beside the base score; <see cref="Fight"/> sets how loud it is.
        /// Pass null to drop it.
        /// </summary>
        public static void MusicLayer(string name)
        {
            if (pool == null || host == null) Init();
            if (name == layerName) return;
            layerName = name;
            var c = name != null ? Resources.Load<AudioClip>("Music/" + name) : null;
            // Resetting layerWant means a new stem stays silent until Fight is called again.
            layer.Stop();
            layer.clip = c; layer.volume = 0f; layerWant = 0f;
            // Preload the clip so the stem is ready when it starts playing.
            if (c != null) { c.LoadAudioData(); layer.Play(); }
            else layer.clip = null;
        }
        /// <summary>0..1 fight intensity — the layer's target volume. Update eases
        /// toward it rather than stepping.</summary>
        public static void Fight(float amount) { layerWant = Mathf.Clamp01(amount); }

        /// <summary>A continuous bed under the score (e.g. rain), looped and crossfaded like music.</summary>
        public static void Ambience(string name)
        {
            if (pool == null || host == null) Init();
            if (name == ambName) return;
            ambName = name;
            var c = name != null ? Resources.Load<AudioClip>("Music/" + name) : null;
            ambCur = 1 - ambCur;
            amb[ambCur].clip = c; amb[ambCur].volume = 0f;
            if (c != null) amb[ambCur].Play(); else amb[ambCur].Stop();
        }

        /// <summary>A one-shot musical sting over the score (room clear / death / level up).</summary>
        public static void Stinger(string name, float vol = 1f)
        {
            if (pool == null || host == null) Init();
            var c = Resources.Load<AudioClip>("Music/" + name);
            if (c == null) return;
            var s = pool[next]; next = (next + 1) % pool.Length;
            s.pitch = 1f; s.volume = vol * musicVolume * 1.3f;
            s.clip = c; s.Play();
            // Ducks for the clip length, capped at 6 seconds, and never shortens a duck already
            // running.
            duck = Mathf.Max(duck, Mathf.Min(c.length, 6f));
        }

        /// <summary>Drives the crossfade — call once per frame.</summary>
        public static void Update(float dt)
        {
            // Without a host there are no sources to drive; nothing runs until a play call builds
            // it.
            if (host == null) return;
            // The layer follows the current score: dropped when the score has no clip,
            // started alongside it, and resynced when it drifts out of step.
            if (layer != null && layer.clip != null)
            {
                var live = music[musicCur];
                if (live.clip == null) { layer.Stop(); layer.clip = null; layerName = null; }
                else
                {
                    if (!layer.isPlaying && live.isPlaying) layer.Play();
                    // Resyncs only while the score is inside the stem's length and off by more
                    // than 2048 samples, so small drift is left alone.
                    if (layer.isPlaying && live.isPlaying && live.timeSamples < layer.clip.samples
                     && Mathf.Abs(layer.timeSamples - live.timeSamples) > 2048) layer.timeSamples = live.timeSamples;
                    float w = layerWant * live.volume;          // nothing to layer under silence
                    // Rises at 1 per second and falls at 0.5 per second.
                    layer.volume = Mathf.MoveTowards(layer.volume, w, dt * (w > layer.volume ? 1f : 0.5f));
                }
            }
            if (duck > 0) duck -= dt;
            // Duck drops the score to a quarter volume.
            var tgt = musicVolume * (duck > 0 ? 0.25f : 1f);             // stinger ducks the score
            for (int i = 0; i < 2; i++)
            {
                float want = i == musicCur && music[i].clip != null ? tgt : 0f;
                // The fade argument is the fade-in rate per second; fading out always uses 0.6.
                music[i].volume = Mathf.MoveTowards(music[i].volume, want, dt * (want > music[i].volume ? musicFade : 0.6f));
                // The outgoing source stops once silent, freeing it for the next switch.
                if (i != musicCur && music[i].volume <= 0f && music[i].isPlaying) music[i].Stop();
                float aw = i == ambCur && amb[i].clip != null ? master * 0.5f : 0f;
                amb[i].volume = Mathf.MoveTowards(amb[i].volume, aw, dt * 0.5f);
                if (i != ambCur && amb[i].volume <= 0f && amb[i].isPlaying) amb[i].Stop();
            }
        }

        static GameObject host;
        static void Init()
        {
            host = new GameObject("Audio");
            // Survives scene loads, so sounds and music carry across.
            GameObject.DontDestroyOnLoad(host);
            pool = new Audio[40];
            for (int i = 0; i < pool.Length; i++)
            {
                pool[i] = host.AddComponent<Audio>();
                pool[i].playOnAwake = false;
            }
            for (int i = 0; i < 2; i++)
            {
                music[i] = host.AddComponent<Audio>(); music[i].loop = true; music[i].playOnAwake = false; music[i].volume = 0f;
                amb[i] = host.AddComponent<Audio>(); amb[i].loop = true; amb[i].playOnAwake = false; amb[i].volume = 0f;
            }
            layer = host.AddComponent<Audio>(); layer.loop = true; layer.playOnAwake = false; layer.volume = 0f;
        }
    }
}
