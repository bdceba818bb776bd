using UnityEngine;

namespace Rogue.View
{
    // Player preferences, backed by PlayerPrefs. Apply pushes them to the live systems,
    // so a change in the menu takes effect at once.
    static class Settings
    {
        public static float volume = 0.8f, music = 0.55f, shake = 1f;
        public static bool postFx = true, damageNumbers = true, lookAhead = true;
        public static bool fullscreen;
        public static int language;
        // How the gun points (0 classic, 1 auto-aim, 2 free aim) and the camera zoom, both saved.
        public static int aimMode = 1;
        public static float zoom = 1f;
        public static readonly string[] AimNames = { "Classic", "Auto aim", "Free aim" };
        public static void Load()
        {
            volume = PlayerPrefs.GetFloat("set.volume", .8f);
            music = PlayerPrefs.GetFloat("set.music", .55f);
            shake = PlayerPrefs.GetFloat("set.shake", 1f);
            // With no saved value, this takes the window's current state, so the first Apply makes
            // no mode change.
            fullscreen = PlayerPrefs.GetInt("set.fullscreen", Screen.fullScreen ? 1 : 0) == 1;
            postFx = PlayerPrefs.GetInt("set.postfx", 1) == 1;
            damageNumbers = PlayerPrefs.GetInt("set.numbers", 1) == 1;
            lookAhead = PlayerPrefs.GetInt("set.look", 1) == 1;
            language = PlayerPrefs.GetInt("set.lang", 0);
            // Clamped to the three entries of AimNames, so a stale or edited value can't index
            // past the list.
            aimMode = Mathf.Clamp(PlayerPrefs.GetInt("set.aim", 1), 0, 2);
            // The default zoom is 1.5 on a touch screen and 1 elsewhere, and any stored value is
            // clamped to the range 1 to 2.
            zoom = Mathf.Clamp(PlayerPrefs.GetFloat("set.zoom", TouchPad.On ? 1.5f : 1f), 1f, 2f);
            Apply();
        }
        public static void Save()
        {
            PlayerPrefs.SetFloat("set.volume", volume);
            PlayerPrefs.SetFloat("set.music", music);
            PlayerPrefs.SetFloat("set.shake", shake);
            PlayerPrefs.SetInt("set.fullscreen", fullscreen ? 1 : 0);
            PlayerPrefs.SetInt("set.postfx", postFx ? 1 : 0);
            PlayerPrefs.SetInt("set.numbers", damageNumbers ? 1 : 0);
            PlayerPrefs.SetInt("set.look", lookAhead ? 1 : 0);
            PlayerPrefs.SetInt("set.lang", language);
            PlayerPrefs.SetInt("set.aim", aimMode);
            PlayerPrefs.SetFloat("set.zoom", zoom);
            PlayerPrefs.Save();
            // Save also applies, so callers need not call Apply after saving.
            Apply();
        }
        // Pushes the settings to the live systems.
        public static void Apply()
        {
            Snd.master = volume;
            Snd.musicVolume = music;
            PostFx.SetEnabled(postFx);
            // Fullscreen is adopted at the desktop's own size. Windowed goes back to a clean 16:9,
            // the largest that fits the desktop with room to spare.
            if (!Application.isEditor && Screen.fullScreen != fullscreen)
            {
                if (fullscreen)
                {
                    Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight,
                                         FullScreenMode.FullScreenWindow);
                    // Returns early so the windowed sizing below never overrides the fullscreen
                    // size.
                    return;
                }
                int dw = Display.main.systemWidth, dh = Display.main.systemHeight;
                int ww = 1280, wh = 720;
                foreach (var r in new[] { new Vector2Int(2560, 1440), new Vector2Int(1920, 1080),
                                          new Vector2Int(1600, 900), new Vector2Int(1280, 720) })
                {
                    // Example: a 1920x1080 desktop allows 1766x950, so 1920x1080 fails and
                    // 1600x900 is picked. If nothing fits, 1280x720 is kept.
                    if (r.x <= dw * .92f && r.y <= dh * .88f) { ww = r.x; wh = r.y; break; }
                }
                Screen.SetResolution(ww, wh, FullScreenMode.Windowed);
            }
        }
    }
}
