// Stand-in for the Unity engine: the legacy Input and KeyCode names, which the code only names in using-aliases (the game reads the Input System).
namespace UnityEngine
{
    public static class Input { }

    public enum KeyCode { None = 0 }
}
