// Stand-in for Unity's UI module (UnityEngine.UI): the parts of a panel that Odin's Knot puts on
// its canvas. They hold their settings; nothing is drawn here.
namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Outline : Component
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class CanvasScaler : Component
    {
        /// <summary>
        /// Unity's enum also has ScaleWithScreenSize and ConstantPhysicalSize. This stub has only
        /// ConstantPixelSize.
        /// </summary>
        public enum ScaleMode { ConstantPixelSize }

        public ScaleMode uiScaleMode;
        public float scaleFactor = 1f;
    }
}
