// Stand-in for TextMesh Pro's text component: the text and colour a label shows.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public Color color = Color.white;
    }
}
