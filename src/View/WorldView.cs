/*
 * Part of the world's view component: it resolves hero sprite names, and it builds and places the
 * arms, hands and weapons drawn on boss enemies. Hero skins are looked up by hat-option index and
 * kept in a static cache shared by all instances. Boss rigs are created on demand in RigOf, keyed
 * by enemy id. BossArmsEnd then hides or destroys any rig that was not stamped with the current
 * frame. The static helpers pick a facing, casting state, firing origin and hand or shoulder
 * offsets, and PutArm and PutWeapon apply them to the renderers.
 */
using System.Collections.Generic;
using Rogue.Sim;
using UnityEngine;
namespace Rogue.View {
    public partial class WorldView : MonoBehaviour {
        private World w;
        Transform mapRoot, entRoot, fxRoot, decalRoot;
        GameRoot root;
        SpriteRenderer decoySr;
        Texture2D fogTex;
        Color32[] fogPx;
        float[] fogFade;
        SpriteRenderer fogSr;
        float fogT;
        short[] secretCover;
        /// <summary>
        /// Sorting orders for ground effects, decals and things drawn above the scene.
        /// </summary>
        const int GroundFx = -30600, DecalOrder = -30700, Above = 24000;
        List<Color32[]> bkFloors, bkTops, bkFaces, bkDecal;
        List<Color32[]> bkShopFloors, bkShopFaces, bkPorch; Color32[] bkShopTop;
        bool bkTown, bkCity;
        bool diveDown;
        const int CS = 16, TW = 512, CornerR = 11;
        List<(Vector2 a, Vector2 b, float wid, bool rut)> mudSegs, mudLocal;
        const float FloorDim = 0.8f;
        static readonly Color32 MudCol = new Color32(76, 52, 32, 255),
            MudWet = new Color32(56, 38, 23, 255), MudRut = new Color32(38, 26, 16, 255);
        static readonly Color32 Puddle = new Color32(30, 42, 52, 255),
            PuddleHi = new Color32(96, 116, 128, 255);
        bool lightBroken; int lightUsed;
        const int LightLayer = 4;
        public static float LightMul;
        public static bool DarkBiome;
        Camera lightCam;
        RenderTexture lightRt;
        SpriteRenderer lightQuad;
        Transform lightRoot;
        Sprite softSprite;
        static readonly Vector2[] RayAt;
        Vector2 rayHome;
        Room dappleRoom;
        private static readonly Dictionary<string, string> skinCache = new Dictionary<string, string>();
        private static readonly Dictionary<string, Color32[]> railPix = new Dictionary<string, Color32[]>();
        private Vector2 boardFrom, viewPos;
        private float boardT;
        private Prop wasCart;
        /// <summary>
        /// Three tints, one per entry.
        /// </summary>
        static readonly Color[] HandTint = { new Color(1f, 0.55f, 0.55f), new Color(0.6f, 0.7f, 1f), new Color(1f, 0.85f, 0.55f) };
        int decalNext;
        const int MaxDecals = 280;
        float ambT;
        /// <summary>
        /// Each row holds seven semitone offsets from a root: major, mixolydian and natural minor.
        /// </summary>
        static readonly int[][] Scales = {
            new[] {0, 2, 4, 5, 7, 9, 11}, new[] {0, 2, 4, 5, 7, 9, 10}, new[] {0, 2, 3, 5, 7, 8, 10}
        };
        static readonly Color Beer = new Color(0f, 0f, 0f, 0.5f), Rye = new Color(0.33f, 0.62f, 0f, 0.5f),
            Water = new Color(0.22f, 0f, 0.74f, 0.5f), Straw = new Color(0.24f, 0.18f, 0.11f, 0.75f);
        SpriteRenderer armSr, handSr;
        SpriteRenderer mountSr, needleSr, ringSr;
        int mountKind;
        float ringT, sparkT;
        static readonly float[] HorseSeat = { -0.11f, 0.7f, 0.06f }, BullSeat = { -0.15f, 0.85f, 0.1f };
        int mountView;
        Sprite[] mountSeq;
        SpriteRenderer mountOver;
        Canvas rodeoCanvas;
        UnityEngine.UI.Image rodeoMark;
        Material rodeoMat;
        const float TagGap = 0.08f, TagStepMost = 0.95f;
        private float playerRecoil, throwT; private bool introStomp;
        float playerSpin;
        float playerDeadT;
        float swingT, swingReach;
        string swingId;
        private Vector2 swingDir;
        const int OutMargin = 40;
        const int OutGroundOrder = -32760, OutSceneryOrder = -32700, OutHazeOrder = -32040, OutCoverOrder = 19001;
        const int OutSpan = 32, OutCell = 16;
        /// <summary>
        /// Each outskirts kind maps to a price and whether it can be passed through.
        /// </summary>
        static readonly Dictionary<string, (float price, bool passable)> OutKinds =
            new Dictionary<string, (float, bool)> { { "tent", (4f, false) }, { "hut", (6f, false) },
                { "cabin", (9f, false) }, { "townhouse", (12f, false) }, { "townhall", (16f, false) }, { "mansion", (20f, false) }, { "office", (9f, false) },
                { "mesa", (3f, false) }, { "wagon", (8f, true) }, { "canopy", (18f, true) }, { "sign", (25f, true) }, { "barrels", (9f, false) }, { "hitch", (36f, true) },
                { "lean", (44f, true) }, { "dock", (60f, true) }, { "crane", (70f, true) } };
        Transform outRoot, outKept;
        Material outGroundMat, outHazeMat;
        Texture2D outGroundTex, outFieldTex;
        Color32[] outFieldPx;
        float[] outDist;
        Mesh outQuad;
        OutLook outLook;
        int outFW, outFH;
        MaterialPropertyBlock outMpb;
        /// <summary>
        /// The shader property id is cached once, so setting _FogA does not hash the string on each
        /// call.
        /// </summary>
        static readonly int OutAlphaId = Shader.PropertyToID("_FogA");
        Transform pitRoot;
        World pitWorld;
        Sprite[] hutDoorFrames;
        Transform rooms2Root;
        Vector2 scarePos; float scareT;
        Sun sun;
        float[] heights;
        int hW, hH;
        bool[] nearTall;
        const float WallH = 1.35f;
        static Material castMat;
        static Dictionary<string, List<Pane>> panes;
        static readonly Color DuskOut = new Color(0.75f, 0.42f, 0.32f, 0.32f), DuskIn = new Color(0.72f, 0.5f, 0.46f, 0.16f);
        const int SatKnee = 9, SatHip = 16;
        const float SatFeet = -0.2f;
        Transform waterRoot;
        World waterWorld;
        const int WaterOrder = -31502, MirrorOrder = -31495;

        /// <summary>
        /// Hat options are scanned in their own order, and the first one held as a relic wins. With
        /// no match, or with no hatOpts, the base sprite is used.
        /// </summary>
        public static string HeroSkin(Player p) {
            HeroDef h = p.hero;
            if (h.hatOpts != null)
                for (int i = 0; i < h.hatOpts.Length; i++)
                    foreach (RelicDef r in p.relics)
                        if (r.id == h.hatOpts[i]) return HeroSkin(h, i);
            return h.sprite;
        }
        public static string HeroSkin(HeroDef h, int hat) {
            // Hat index 0 gives the name sprite + "H1", so indices are one-based in the name.
            string v = h.sprite + "H" + (hat + 1);
            if (!skinCache.TryGetValue(v, out string c))
                skinCache[v] = c = Art.Char(v, Vector2.down, -1) != null ? v : h.sprite;
            return c;
        }

        // ──────────── BOSS WEAPON ARMS ────────────

        private BossRig RigOf(Enemy e)
        {
            // One rig per enemy id; the same rig is reused on later frames.
            if (bossRigs.TryGetValue(e.id, out var rig)) return rig;
            rig = new BossRig { go = new GameObject("BossArms") };
            rig.go.transform.SetParent(transform, false);
            // Each child renderer starts disabled and sorts by pivot, so only parts placed this
            // frame become visible.
            SpriteRenderer Child(string n)
            {
                var go = new GameObject(n); go.transform.SetParent(rig.go.transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.spriteSortPoint = SpriteSortPoint.Pivot;
                sr.sharedMaterial = Art.SpriteMat;
                sr.enabled = false; return sr;
            }
            rig.armA = Child("ArmA"); rig.armB = Child("ArmB");
            rig.main = Child("Weapon"); rig.off = Child("Off");
            rig.handA = Child("HandA"); rig.handB = Child("HandB");
            var rg = new GameObject("Rope"); rg.transform.SetParent(rig.go.transform, false);
            rig.rope = rg.AddComponent<LineRenderer>();
            // The rope is drawn in world space through ten points, with no rounded caps.
            rig.rope.useWorldSpace = true; rig.rope.positionCount = 10; rig.rope.widthMultiplier = 0.09f;
            rig.rope.sharedMaterial = Art.SpriteMat; rig.rope.numCapVertices = 0;
            rig.rope.enabled = false;
            rig.rope.startColor = new Color(0.62f, 0.47f, 0.28f);
            rig.rope.endColor = new Color(0.78f, 0.62f, 0.38f);
            bossRigs[e.id] = rig; return rig;
        }
        private void BossArmsEnd()
        {
            if (bossRigs.Count == 0) return;
            List<int> gone = null;
            foreach (var kv in bossRigs)
            {
                // Rigs stamped with this frame were drawn and are left alone.
                if (kv.Value.frame == Time.frameCount) continue;
                bool alive = false;
                foreach (var enemy in w.enemies) if (enemy.id == kv.Key) { alive = true; break; }
                // An enemy still in the world keeps its rig, which is only deactivated. The rig is
                // destroyed only once no enemy has its id.
                if (alive) { if (kv.Value.go.activeSelf) kv.Value.go.SetActive(false); continue; }
                Destroy(kv.Value.go);
                (gone ?? (gone = new List<int>())).Add(kv.Key);
            }
            // Removal waits until the loop ends, because changing a Dictionary while enumerating
            // it throws.
            if (gone != null) foreach (int id in gone) bossRigs.Remove(id);
        }

        /// <summary>
        /// Human bosses are boss defs whose sprite lacks the "an_" prefix, and allies are excluded.
        /// </summary>
        private static bool HumanBoss(Enemy e)
            => e.def.boss && !e.def.sprite.StartsWith("an_") && !(e is Ally);
        private static Vector2 BossFacing(Enemy e, Vector2 dir)
        {
            // Falls back to the movement direction unless a human boss is in a non-negative state,
            // armT is at most 0.35 and gunDir is non-zero.
            if (!HumanBoss(e) || e.state < 0 || e.armT > 0.35f || e.gunDir.sqrMagnitude < 0.01f) return dir;
            var arm = World.ArmOf(e);
            // Only a following arm held as Aim, Hip or Spin turns the body toward gunDir.
            if (!arm.follow || (arm.hold != ArmHold.Aim && arm.hold != ArmHold.Hip && arm.hold != ArmHold.Spin))
                return dir;
            return e.gunDir;
        }
        private static bool BossCasting(Enemy e, float teleT, out float t)
        {
            t = teleT;
            if (!HumanBoss(e)) return e.telegraph;
            var arm = World.ArmOf(e);
            if (arm.hold == ArmHold.None) return e.telegraph;
            // Human bosses show casting only while raising an arm in a settled state. Their own
            // timer is then used instead of teleT. Bosses with no arm hold and non-human bosses
            // fall back to the regular telegraph flag.
            if (arm.hold != ArmHold.Raise || e.state < 0 || e.transT > 0f) return false;
            // The boss's own timer e.t replaces teleT as the casting progress.
            t = e.t; return true;
        }
        private static Vector2 BossLineFrom(Enemy e, Vector2 dir)
        {
            if (HumanBoss(e))
            {
                var arm = World.ArmOf(e);
                // Aim, Hip and Thrust holds fire from the arm muzzle. Every other case starts from
                // the torso at the def's scale.
                if (arm.hold == ArmHold.Aim || arm.hold == ArmHold.Hip || arm.hold == ArmHold.Thrust)
                    return World.ArmMuzzle(e, arm, dir, 1);
            }
            return World.Torso(e, e.def.scale);
        }
        private static int Dir8Of(Vector2 dir)
            => Mathf.RoundToInt(((Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg % 360f + 360f) % 360f) / 45f) % 8;
        private static Vector2 BossHand(Enemy e, string cn, Vector2 dir, bool right, bool raised, out bool front)
        {
            // Offsets are authored for a scale of 32, so u rescales them; scale 64 doubles every
            // offset.
            float u = e.def.scale / 32f;
            if (BossGrips.Hands.TryGetValue(cn, out var bank))
            {
                // The bank holds 12 floats per direction: the lowered right and left hands, then
                // the raised right and left, each as x, y and a front flag. Facing down (index 6)
                // with the right hand raised reads bank[78..80].
                int i = Dir8Of(dir) * 12 + (raised ? 6 : 0) + (right ? 0 : 3);
                front = bank[i + 2] > 0.5f;
                return new Vector2(bank[i] * u, bank[i + 1] * u);
            }
            // Without a grip bank, hand positions are derived from the facing.
            float s = right ? 1f : -1f;
            float dz = s * 7f * dir.x;
            front = dz > -0.6f;
            // With u = 1 and facing right (1,0), the right hand has dz = 7, is in front and sits
            // at (0, 12.2). The left hand has dz = −7, is behind and sits at (0, 17.8).
            return new Vector2(s * 7f * dir.y * u, (15f - 0.4f * dz) * u);
        }
        private static Vector2 BossShoulder(Enemy e, Vector2 dir, bool right)
        {
            float u = e.def.scale / 32f;
            float s = right ? 1f : -1f;
            // Same scheme as the fallback hand, with a 6.5 side offset and a base height of 28.
            return new Vector2(s * 6.5f * dir.y * u, (28f - 0.4f * s * 6.5f * dir.x) * u);
        }
        private static bool Pistol(string wp) => wp == "bw_peacemaker" || wp == "bw_navycolt" || wp == "bw_lemat"
            || wp == "bw_schofield" || wp == "bw_ladyluck" || wp == "bw_derringer";
        private static bool Upright(string wp) => wp == "bw_staff" || wp == "bw_rod" || wp == "bw_flag";
        private static bool TwoHanded(string wp) => wp == "bw_sharps" || wp == "bw_winchester"
            || wp == "bw_shotgun" || wp == "bw_coachgun" || wp == "bw_blunderbuss"
            || wp == "bw_bayonet" || wp == "bw_gatling" || wp == "bw_cannon"
            || wp == "bw_staff" || wp == "bw_pickaxe";
        /// <summary>
        /// Weapons with the bw_c_ or bw_g_ prefix are held in the fist; they are never rotated or
        /// flipped.
        /// </summary>
        private static bool InFist(string wp) => wp != null && (wp.StartsWith("bw_c_") || wp.StartsWith("bw_g_"));
        private void PutWeapon(SpriteRenderer sr, string key, string variant, Vector2 at, float ang, float scale, int order)
        {
            // The key_variant sprite is tried first, then the plain key. A null key, or neither
            // sprite found, disables the renderer.
            var s = key != null ? (variant != null ? Art.TryGet(key + "_" + variant) : null) ?? Art.TryGet(key) : null;
            sr.enabled = s != null;
            if (s == null) return;
            bool fist = InFist(key);
            sr.sprite = s; sr.color = Color.white; sr.flipX = false;
            // A sprite pointing left (cosine below zero) is flipped vertically so it is not drawn
            // upside down. The small tolerance keeps straight up or down from flipping.
            sr.flipY = !fist && Mathf.Cos(ang * Mathf.Deg2Rad) < -0.001f;
            sr.transform.position = at;
            sr.transform.rotation = Quaternion.Euler(0f, 0f, fist ? 0f : ang);
            sr.transform.localScale = new Vector3(scale, scale, 1f);
            sr.sortingOrder = order;
        }
        private void PutArm(SpriteRenderer arm, SpriteRenderer hand, string cn, Vector2 shoulder, Vector2 grip, float scale, int order, bool on)
        {
            // Falls back to the BOSSTUTOR arm when this character has none. When off, or with no
            // arm sprite, both arm and hand are hidden.
            var a = on ? (Art.TryGet("bw_arm_" + cn) ?? Art.TryGet("bw_arm_BOSSTUTOR")) : null;
            arm.enabled = hand.enabled = a != null;
            if (a == null) return;
            var d = grip - shoulder;
            // The 0.05 floor keeps the length, and the x scale derived from it, away from zero
            // when grip and shoulder coincide.
            float len = Mathf.Max(0.05f, d.magnitude);
            float max = 0.58f * scale;
            // An arm longer than 0.58 × scale moves the shoulder along the grip line, so the hand
            // stays on the grip and the arm is exactly max long.
            if (len > max) { shoulder = grip - d / len * max; d = grip - shoulder; len = max; }
            arm.sprite = a; arm.color = Color.white;
            arm.transform.position = shoulder;
            arm.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // The sprite's width is stretched to the shoulder-to-grip length, while its thickness
            // follows scale.
            arm.transform.localScale = new Vector3(len / a.bounds.size.x, scale, 1f);
            arm.flipY = d.x < 0f;
            // The arm sorts just below the weapon order and the hand just above it.
            arm.sortingOrder = order - 1;
            hand.sprite = Art.TryGet("bw_hand"); hand.color = Color.white;
            hand.transform.position = grip;
            hand.transform.rotation = Quaternion.identity;
            hand.transform.localScale = new Vector3(scale, scale, 1f);
            hand.sortingOrder = order + 1;
        }
        private static float Ang(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
        private static Vector2 Dir(float deg) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
        private static float CarryAngle(string wp, Vector2 dir, bool right)
        {
            if (Upright(wp)) return 90f - dir.x * 5f;
            // When the facing is mostly sideways, the side follows dir.x. Otherwise it depends on
            // the hand and on whether the boss faces up.
            float side = Mathf.Abs(dir.x) > 0.3f ? Mathf.Sign(dir.x) : (right ? -1 : 1) * (dir.y > 0f ? -1 : 1);
            if (wp == "bw_cane") return -90f + side * 4f;
            if (Pistol(wp)) return -90f + side * 22f;
            // Facing right (1,0), a long gun gets Ang(0.9, −0.62), about −34.6°, tilted down and
            // forward. Facing down, it gets Ang(±0.3, −0.62), a steeper angle.
            return Ang(new Vector2(side * (Mathf.Abs(dir.x) > 0.3f ? 0.9f : 0.3f), -0.62f));
        }

        // ──────────── MONTE SWAPPING ────────────
        private const float MonteDown = 0.25f, MonteShow = 1.0f, MonteHide = 1.25f, MonteSwap = 0.17f;
        private const int MonteSwaps = 10;
        /// <summary>
        /// Both sway patterns have ten entries, the same number as MonteSwaps.
        /// </summary>
        private static readonly int[] SwayPattern = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 };
        private static readonly int[] SwayPattern4 = { 1, 1, 0, 0, 1, 1, 0, 0, 0, 1 };
    }
}
