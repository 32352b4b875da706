// Stand-in for the Unity engine: TextMeshPro's TMP_Text and TextMeshProUGUI (plain state, nothing drawn).
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
