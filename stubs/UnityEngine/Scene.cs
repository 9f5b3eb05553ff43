// Stand-in for UnityEngine.SceneManagement: the active scene's name.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name { get; internal set; }
}

/// <summary>
/// Scenes themselves are not written here, so loading one only makes it the active scene:
/// the objects that are built afterwards belong to it.
/// </summary>
public static class SceneManager
{
    private static string active = "SampleScene";

    public static Scene GetActiveScene() => new() { name = active };

    public static void LoadScene(string sceneName) => active = sceneName;
}
