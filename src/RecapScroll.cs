/*
 * Draws the recap as a fading panel on a private overlay canvas, borrowing the HUD's TMP font from
 * MessageHud. Create builds the objects and returns null while that font is missing. Show sizes
 * the panel to its text and restarts the timing, and Tick, called every frame by the owner, sets
 * the alpha from the time since Show or since Dismiss and hides the panel when done. The canvas is
 * static and shared, and its Scale component recomputes the scale factor each frame from the
 * screen size, the game's GUI scale and the TextScale setting.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OdinsKnot
{
    /// <summary>
    /// The login scroll: parchment, gold ink, TMP throughout, and the game's own
    /// interface scaling. It lives on a canvas this mod owns and never touches
    /// the game's.
    /// </summary>
    internal sealed class RecapScroll
    {
        private const float Width = 476f;
        private const float Padding = 20f;

        private const float FadeIn = 0.6f;
        private const float FadeOut = 1.2f;
        private const float QuickFade = 0.2f;

        /// <summary>
        /// Static, so it is built once and reused by every scroll created later.
        /// </summary>
        private static Canvas _canvas;

        private readonly CanvasGroup _group;
        private readonly RectTransform _panel;
        private readonly TMP_Text _text;

        private float _shownAt;
        private float _seconds;
        /// <summary>
        /// -1 means the scroll has not been dismissed; otherwise it holds the time the quick fade
        /// started.
        /// </summary>
        private float _dismissedAt = -1f;
        /// <summary>
        /// The alpha at the moment of dismissal, so the quick fade starts from where the normal
        /// fade had reached.
        /// </summary>
        private float _dismissAlpha;

        public bool IsOpen { get; private set; }

        private RecapScroll(CanvasGroup group, RectTransform panel, TMP_Text text)
        {
            _group = group;
            _panel = panel;
            _text = text;
        }

        public static RecapScroll Create(Transform owner)
        {
            // The game's HUD font only travels as MessageHud references.
            TMP_Text src = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            // A null return tells Knot to try again a second later.
            if (src == null || src.font == null || !EnsureCanvas(owner)) return null;

            GameObject root = new GameObject("OdinsKnot_Scroll", typeof(RectTransform));
            root.transform.SetParent(_canvas.transform, false);

            RectTransform panel = (RectTransform)root.transform;
            // Anchored and pivoted at the top centre, 150 units down, so the panel grows downward
            // as the text gets taller.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.anchoredPosition = new Vector2(0f, -150f);

            Image bg = root.AddComponent<Image>();
            bg.color = new Color(0.13f, 0.09f, 0.05f, 0.86f);
            // Clicks pass through the panel and its text, and the CanvasGroup below blocks nothing
            // either.
            bg.raycastTarget = false;

            // Gold edge.
            Outline edge = root.AddComponent<Outline>();
            edge.effectColor = new Color(0.78f, 0.6f, 0.3f, 0.75f);
            edge.effectDistance = new Vector2(3f, -3f);

            CanvasGroup group = root.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            GameObject tg = new GameObject("OdinsKnot_ScrollText", typeof(RectTransform));
            tg.transform.SetParent(panel, false);
            TextMeshProUGUI text = tg.AddComponent<TextMeshProUGUI>();
            text.font = src.font;
            text.fontSharedMaterial = src.fontSharedMaterial;
            text.fontSize = 17f;
            text.color = new Color(0.96f, 0.9f, 0.76f);  // parchment ink
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.richText = true;
            text.raycastTarget = false;
            text.outlineWidth = 0.15f;
            text.outlineColor = new Color32(0, 0, 0, 200);

            // The text fills the panel inset by Padding on every side, matching the width used for
            // measuring in Show.
            RectTransform tr = (RectTransform)tg.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(Padding, Padding);
            tr.offsetMax = new Vector2(-Padding, -Padding);

            // Kept inactive until Show turns it on.
            root.SetActive(false);
            return new RecapScroll(group, panel, text);
        }

        public void Show(string body, float seconds)
        {
            _text.text = body;

            // Measure it ourselves — the panel mustn't wait a frame for the layout.
            Vector2 size = _text.GetPreferredValues(body, Width - Padding * 2f, 0f);
            _panel.sizeDelta = new Vector2(Width, size.y + Padding * 2f);

            _shownAt = Time.unscaledTime;
            _seconds = seconds;
            _group.alpha = 0f;
            _dismissedAt = -1f;
            _panel.gameObject.SetActive(true);
            IsOpen = true;
        }

        public void Hide()
        {
            if (_panel != null) _panel.gameObject.SetActive(false);
            IsOpen = false;
        }

        /// <summary>
        /// Calling it again once a fade has started, or on a closed scroll, does nothing, so
        /// repeated damage or held keys do not restart the fade.
        /// </summary>
        public void Dismiss()
        {
            if (!IsOpen || _dismissedAt >= 0f) return;
            _dismissedAt = Time.unscaledTime;
            _dismissAlpha = _group.alpha;
        }

        public void Tick(bool blocked)
        {
            // Both paths measure unscaled time from their start, so a blocked screen does not
            // extend the timing. Blocked only forces alpha to 0 until the panel is clear again.
            if (!IsOpen) return;

            // A menu or inventory opens: the scroll waits where it is.
            if (_dismissedAt >= 0f)
            {
                // Example: dismissed at alpha 0.8, after 0.1 seconds t is 0.5 and the alpha is
                // 0.4. At 0.2 seconds the scroll hides.
                float t = (Time.unscaledTime - _dismissedAt) / QuickFade;
                if (t >= 1f) { Hide(); return; }
                _group.alpha = blocked ? 0f : _dismissAlpha * (1f - t);
                return;
            }

            float age = Time.unscaledTime - _shownAt;
            if (age >= _seconds) { Hide(); return; }

            // Example with 12 seconds: at age 0.3 the fade-in term gives 0.5, in the middle the
            // alpha is 1, and at age 11.4 the fade-out term gives 0.6 / 1.2 = 0.5.
            float alpha = Mathf.Min(1f, age / FadeIn, (_seconds - age) / FadeOut);
            _group.alpha = blocked ? 0f : Mathf.Clamp01(alpha);
        }

        // ------------------------------------------------------------------

        private static bool EnsureCanvas(Transform owner)
        {
            // Always returns true as written; creation happens only on the first call.
            if (_canvas != null) return true;

            GameObject go = new GameObject("OdinsKnot_Canvas");
            go.transform.SetParent(owner, false);
            _canvas = go.AddComponent<Canvas>();
            // Drawn as a screen overlay with a high sorting order, so it sits above canvases with
            // a lower order.
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5000;

            CanvasScaler s = go.AddComponent<CanvasScaler>();
            // Constant pixel size leaves scaleFactor entirely to the Scale component.
            s.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            go.AddComponent<Scale>().Scaler = s;
            Plugin.Log.LogInfo("On-screen scroll layer created.");
            return true;
        }

        /// <summary>
        /// Keeps the scroll in step with the screen: its size against 1920x1080,
        /// times the game's GUI scale (m_largeGuiScale, when it can be found)
        /// and the TextScale setting.
        /// </summary>
        private sealed class Scale : MonoBehaviour
        {
            private const float ReferenceWidth = 1920f;
            private const float ReferenceHeight = 1080f;

            /// <summary>
            /// Resolved once for the class; null when the field cannot be found, in which case the
            /// GUI scale counts as 1.
            /// </summary>
            private static readonly AccessTools.FieldRef<float> GameGuiScale = TryFindGuiScale();

            internal CanvasScaler Scaler;
            private float _logged = -1f;

            private void Update()
            {
                if (Scaler == null) return;

                float guiScale = GameGuiScale != null ? GameGuiScale() : 1f;
                // A zero or negative reading falls back to 1 so the scroll cannot collapse to
                // nothing.
                if (guiScale <= 0f) guiScale = 1f;

                float factor = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight)
                    * guiScale * Plugin.TextScale.Value;

                // Writes only when the value moves by more than 0.0001.
                if (Mathf.Abs(Scaler.scaleFactor - factor) > 0.0001f) Scaler.scaleFactor = factor;

                // Logs the first factor computed, once per component; later changes are applied
                // without logging.
                if (_logged < 0f)
                {
                    _logged = factor;
                    Plugin.Log.LogInfo(string.Format(
                        "Text scale {0:0.###}: screen {1}x{2}, game GUI scale {3:0.##}, TextScale {4:0.##}.",
                        factor, Screen.width, Screen.height, guiScale, Plugin.TextScale.Value));
                }
            }

            private static AccessTools.FieldRef<float> TryFindGuiScale()
            {
                // Accepted only as a static float field; anything else gets the warning and no
                // accessor.
                FieldInfo f = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
                if (f == null || f.FieldType != typeof(float) || !f.IsStatic)
                {
                    Plugin.Log.LogWarning("Couldn't find the game's GUI scale; text follows the screen size only.");
                    return null;
                }
                return AccessTools.StaticFieldRefAccess<float>(f);
            }
        }
    }
}
