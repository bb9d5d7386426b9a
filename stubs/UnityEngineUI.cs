// Stand-in for Unity's UI module (UnityEngine.UI): a plain host that lets the plug-in's code
// run. It is not Unity; graphics keep their settings and draw nothing.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class GraphicRaycaster : Behaviour { }
}
