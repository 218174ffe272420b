// Stand-in for Unity's UI (UnityEngine.UI, not the real one): images that keep what is set on them.
namespace UnityEngine.UI
{
    // A graphic brings a RectTransform with it (see GameObject.AddComponent).
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}
