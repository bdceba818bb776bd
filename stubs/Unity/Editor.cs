// Stand-in for the Unity engine: the editor and scene namespaces the code imports (src/Readme.cs), with one type each so they exist; UIElements' StyleSheet.
namespace UnityEngine.UIElements
{
    /// <summary>A style sheet asset; only referenced as a field type.</summary>
    public class StyleSheet : ScriptableObject { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>There is no scene here; the player runs one implicit scene.</summary>
    public static class SceneManager { }
}

namespace UnityEditor
{
    /// <summary>Not in a player build; present so `using UnityEditor` resolves.</summary>
    public static class EditorApplication { }
}

namespace UnityEditor.SceneManagement
{
    /// <summary>Not in a player build; present so `using UnityEditor.SceneManagement` resolves.</summary>
    public static class EditorSceneManager { }
}
