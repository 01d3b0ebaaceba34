// Stand-in for UnityEngine.UI graphics (com.unity.ugui): Graphic, MaskableGraphic, RawImage.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
        RectTransform m_RectTransform;

        // In Unity the object's Transform is the RectTransform; here it is the RectTransform on the object,
        // added on first use if there is none.
        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                {
                    m_RectTransform = transform as RectTransform;
                    if (m_RectTransform == null) m_RectTransform = GetComponent<RectTransform>();
                    if (m_RectTransform == null) m_RectTransform = gameObject.AddComponent<RectTransform>();
                }
                return m_RectTransform;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}
