// Stand-in for Unity's UI package (UnityEngine.UI). The plug-in imports the namespace but calls nothing in it.
namespace UnityEngine.UI
{
    internal static class Namespace { }
}
