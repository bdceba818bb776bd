/*
 * Drives one global post-processing volume whose colour grade eases toward per-biome targets, with
 * short hit, low-health and rodeo effects layered on top. Setup must run first: it builds the
 * volume once and keeps it across scene loads, and Update does nothing until then. SetBiome,
 * Neutral, Hit and Rodeo only change targets or timers in static fields. Update, called each
 * frame, blends the current values toward those targets and writes the results into the bloom,
 * colour, vignette and chromatic aberration overrides.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Rogue.Sim;

namespace Rogue.View {
    public static class PostFx {
        static Volume vol;
        static Bloom bloom;
        static ColorAdjustments grade;
        static Vignette vignette;
        static ChromaticAberration chroma;
        /// <summary>
        /// Each pair is a current value and its target; Update eases the current value toward the
        /// target, and an instant SetBiome copies the target straight over.
        /// </summary>
        static float exposure, exposureTarget;
        static float sat, satTarget;
        static float contrast, contrastTarget;
        static Color filter = Color.white, filterTarget = Color.white;
        /// <summary>
        /// Holds the last SetEnabled choice even before the volume exists, so Setup can apply it.
        /// </summary>
        static bool wanted = true;
        static float vigBase = 0.26f;
        static float hit;
        static float rodeo, rodeoTarget;

        public static void Setup(Camera cam) {
            var u = cam.GetUniversalAdditionalCameraData();
            // UberPost may be unsupported on some GPUs; post-processing
            // is switched off then
            var uber = Shader.Find(
                "Hidden/Universal Render Pipeline/UberPost");
            u.renderPostProcessing = uber != null && uber.isSupported;
            if (!u.renderPostProcessing)
                Debug.LogWarning(
                    "PostFx: UberPost shader unavailable, " +
                    "post-processing off");
            // The camera's post-processing flag is set again on every call, but the volume is
            // built only once.
            if (vol != null) return;
            var g = new GameObject("PostFx");
            Object.DontDestroyOnLoad(g);
            vol = g.AddComponent<Volume>();
            vol.isGlobal = true;
            // Priority 10 lets this global volume win over lower-priority volumes.
            vol.priority = 10;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.profile = profile;
            bloom = profile.Add<Bloom>(true);
            bloom.threshold.value = 0.9f;
            bloom.intensity.value = 0.75f;
            bloom.scatter.value = 0.55f;
            grade = profile.Add<ColorAdjustments>(true);
            vignette = profile.Add<Vignette>(true);
            vignette.color.value = new Color(0.1f, 0.04f, 0.02f);
            vignette.intensity.value = 0.26f;
            vignette.smoothness.value = 0.45f;
            chroma = profile.Add<ChromaticAberration>(true);
            chroma.intensity.value = 0f;
            vol.enabled = wanted;
        }

        public static void SetBiome(Biome b, bool instant = false,
                bool dusk = false) {
            // Dusk ignores the biome and sets its own vignette base, returning before the
            // biome-specific vignette choice below.
            if (dusk) {
                // dusk: warm grade
                filterTarget = new Color(1.0f, 0.92f, 0.86f);
                exposureTarget = 0.12f;
                satTarget = 4f;
                contrastTarget = 10f;
                vigBase = 0.3f;
                if (instant) {
                    filter = filterTarget;
                    exposure = exposureTarget;
                    sat = satTarget;
                    contrast = contrastTarget;
                }
                return;
            }
            switch (b) {
            case Biome.Desert:
                filterTarget = new Color(1.0f, 0.97f, 0.9f);
                exposureTarget = 0.1f; satTarget = 6f; contrastTarget = 8f;
                break;
            case Biome.Town:
                filterTarget = new Color(1.0f, 0.94f, 0.86f);
                exposureTarget = 0.0f; satTarget = 0f; contrastTarget = 10f;
                break;
            case Biome.Forest:
                filterTarget = new Color(0.78f, 0.9f, 0.86f);
                exposureTarget = -0.25f; satTarget = -4f; contrastTarget = 12f;
                break;
            case Biome.Plantation:
                filterTarget = new Color(1.0f, 0.87f, 0.7f);
                exposureTarget = -0.05f; satTarget = 8f; contrastTarget = 8f;
                break;
            case Biome.Mine:
                filterTarget = new Color(0.86f, 0.8f, 0.74f);
                exposureTarget = -0.05f; satTarget = -4f; contrastTarget = 11f;
                break;
            case Biome.Canyon:
                filterTarget = new Color(1.0f, 0.8f, 0.74f);
                exposureTarget = -0.08f; satTarget = 14f; contrastTarget = 16f;
                break;
            case Biome.Bayou:
                filterTarget = new Color(0.88f, 0.97f, 0.88f);
                exposureTarget = -0.04f; satTarget = -2f; contrastTarget = 8f;
                break;
            case Biome.Fort:
                filterTarget = new Color(0.95f, 0.93f, 0.9f);
                exposureTarget = -0.05f; satTarget = -2f; contrastTarget = 10f;
                break;
            // Biome.City and any other unlisted biome land here.
            default:
                filterTarget = new Color(0.74f, 0.78f, 0.96f);
                exposureTarget = -0.32f; satTarget = -6f; contrastTarget = 14f;
                break;
            }
            // Vignette base is 0.34 for Mine, 0.32 for Forest and City, and 0.26 otherwise.
            vigBase = b == Biome.Mine ? 0.34f
                : (b == Biome.Forest || b == Biome.City) ? 0.32f : 0.26f;
            if (instant) {
                filter = filterTarget;
                exposure = exposureTarget;
                sat = satTarget;
                contrast = contrastTarget;
            }
        }

        // caller owns restore
        public static void Neutral() {
            // The vignette base is left as it is, and the change eases in rather than snapping.
            filterTarget = Color.white;
            exposureTarget = 0f;
            satTarget = 0f;
            contrastTarget = 0f;
        }

        public static void SetEnabled(bool on) {
            if (vol != null) {
                vol.enabled = on;
            }
            wanted = on;
        }

        public static void Hit(float amount = 1f) {
            // Overlapping hits do not stack; only the stronger one is kept.
            hit = Mathf.Max(hit, amount);
        }

        public static void Rodeo(bool on) {
            // Update ramps rodeo toward this target at 6 per second, so the full effect arrives in
            // about a sixth of a second.
            rodeoTarget = on ? 1 : 0;
        }

        public static void Update(float dt, bool lowHealth) {
            if (vol == null) return;
            // Frame-rate independent smoothing: at dt = 1/60, k is about 0.049, and after one
            // second about 95% of the gap is closed (1 - e^-3).
            float k = 1f - Mathf.Exp(-3f * dt);
            filter = Color.Lerp(filter, filterTarget, k);
            exposure = Mathf.Lerp(exposure, exposureTarget, k);
            sat = Mathf.Lerp(sat, satTarget, k);
            contrast = Mathf.Lerp(contrast, contrastTarget, k);
            // A hit of 1 fades out in 0.4 seconds.
            hit = Mathf.Max(0, hit - dt * 2.5f);
            rodeo = Mathf.MoveTowards(rodeo, rodeoTarget, dt * 6f);
            // The volume is forced on while rodeo is active, even if SetEnabled turned it off.
            vol.enabled = wanted || rodeo > 0;
            grade.colorFilter.value = Color.Lerp(
                filter, Color.white, rodeo);
            grade.postExposure.value = exposure;
            // Hits and low health desaturate the image; for example, sat 6 with hit 1 and low
            // health gives 6 - 35 - 18 = -47. At rodeo 1 saturation becomes -100, and the filter
            // above becomes white.
            grade.saturation.value = Mathf.Lerp(sat - hit * 35f
                - (lowHealth ? 18 : 0), -100f, rodeo);
            grade.contrast.value = contrast + hit * 10f + rodeo * 24f;
            chroma.intensity.value = hit * 0.8f;
            // Low health adds a pulse of 0.04 to 0.12 that follows the sine of Clock.Now.
            vignette.intensity.value = vigBase + hit * 0.15f
                + (lowHealth ? 0.08f + 0.04f * Mathf.Sin(
                    Clock.Now * 5f) : 0f);
            // The vignette turns red at low health and otherwise returns to the colour set in
            // Setup.
            vignette.color.value = lowHealth
                ? new Color(0.35f, 0.02f, 0.02f)
                : new Color(0.1f, 0.04f, 0.02f);
        }
    }
}
