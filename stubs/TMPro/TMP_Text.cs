// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: a text component's string, font, colour and size.
using UnityEngine;

namespace TMPro
{
    public partial class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float fontSize = 36f;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
