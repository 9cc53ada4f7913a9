using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // Builds the mod's uGUI objects. The UI and TextMeshPro types are found by name, so the mod
    // binds to neither assembly; without them a panel is a bare rect and no text is made.
    internal static class UIFactory
    {
        internal static Type tImage = AccessTools.TypeByName("UnityEngine.UI.Image");
        internal static Type tLE = AccessTools.TypeByName("UnityEngine.UI.LayoutElement");
        private static Type tText = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
        internal static Type tCanvas = AccessTools.TypeByName("UnityEngine.Canvas");
        internal static Type tMask = AccessTools.TypeByName("UnityEngine.UI.Mask");
        internal static Type tRectMask2D = AccessTools.TypeByName("UnityEngine.UI.RectMask2D");

        // TextMeshPro's font weights: the heavy setting keeps thin glyphs of the SDF face visible.
        private const int RegularWeight = 400;
        private const int HeavyWeight = 600;

        private static object _font;
        private static bool _weightChecked;

        // Looked up again once Unity has loaded every assembly.
        internal static void InitTypes()
        {
            tImage = AccessTools.TypeByName("UnityEngine.UI.Image");
            tLE = AccessTools.TypeByName("UnityEngine.UI.LayoutElement");
            tText = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
            tCanvas = AccessTools.TypeByName("UnityEngine.Canvas");
            tMask = AccessTools.TypeByName("UnityEngine.UI.Mask");
            tRectMask2D = AccessTools.TypeByName("UnityEngine.UI.RectMask2D");
            tHLG = AccessTools.TypeByName("UnityEngine.UI.HorizontalLayoutGroup");
            tVLG = AccessTools.TypeByName("UnityEngine.UI.VerticalLayoutGroup");
            Plugin.Log.LogInfo("[UI] types: canvas=" + (tCanvas != null) + " image=" + (tImage != null) + " text=" + (tText != null) + " mask=" + (tMask != null));
        }

        // The first TextMeshPro font asset loaded becomes the font of every text made here;
        // without one, texts keep TextMeshPro's default.
        internal static void InitFont()
        {
            Type tFont = AccessTools.TypeByName("TMPro.TMP_FontAsset");
            if (tFont != null)
            {
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
                    if (tFont.IsInstanceOfType(o)) { _font = o; break; }
            }
            Plugin.Log.LogInfo("[UI] font: " + (_font is UnityEngine.Object f ? f.name : "TextMeshPro default"));
        }

        // Once text can be made: a text made now carries the weight the heavy-font setting asks for.
        internal static void EnsureWeightSelfTest()
        {
            if (_weightChecked || tText == null) return;
            _weightChecked = true;
            var probe = new GameObject("CR_WeightProbe");
            object text = CreateText("probe", probe.transform, "Aa", 14f, Color.white, 0, new Vector2(10f, 10f));
            int want = Plugin.UiHeavyFont.Value ? HeavyWeight : RegularWeight;
            object got = text?.GetType().GetProperty("fontWeight")?.GetValue(text);
            UnityEngine.Object.Destroy(probe);
            bool pass = got != null && Convert.ToInt32(got) == want;
            if (pass) Plugin.Log.LogInfo("[UI] weight self-test pass (" + want + ")");
            else Plugin.Log.LogWarning("[UI] weight self-test FAIL: want " + want + ", text has " + (got ?? "no weight"));
        }

        // A 1x1 blank sprite, standing in for art this repository does not carry.
        internal static Sprite BlankSprite()
        {
            return Sprite.Create(new Texture2D(1, 1, TextureFormat.ARGB32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, default(Vector4));
        }

        // A panel that runs onClick when clicked (ClickHandler's hit test).
        internal static void AddClick(GameObject go, Action onClick)
        {
            ClickHandler click = go.GetComponent<ClickHandler>() ?? go.AddComponent<ClickHandler>();
            click.onClick = onClick;
        }

        // A clickable panel with its label as its first child.
        internal static GameObject CreateButton(string name, Transform parent, string label, float fontSize,
            Color textColor, Color color, Action onClick, Vector2 size)
        {
            GameObject go = CreatePanel(name, parent, color);
            ((RectTransform)go.transform).sizeDelta = size;
            CreateText(name + "Text", go.transform, label, fontSize, textColor, 0, size, true);
            AddClick(go, onClick);
            return go;
        }

        internal static object GetButtonText(GameObject button)
        {
            if (button == null || tText == null) return null;
            foreach (Transform child in button.transform)
            {
                Component text = child.gameObject.GetComponent(tText);
                if (text != null) return text;
            }
            return null;
        }

        internal static GameObject CreatePanel(string name, Transform parent, Color color, Sprite sprite = null)
        {
            GameObject go = UIObject(name, parent);
            if (tImage == null) return go;
            Component image = go.AddComponent(tImage);
            Set(image, "color", color);
            if (sprite != null) Set(image, "sprite", sprite);
            return go;
        }

        // The text component, or null when TextMeshPro is not loaded.
        internal static object CreateText(string name, Transform parent, string text, float fontSize,
            Color color, int alignment, Vector2 size, bool richText = false)
        {
            if (tText == null) return null;
            GameObject go = UIObject(name, parent);
            ((RectTransform)go.transform).sizeDelta = size;
            Component tmp = go.AddComponent(tText);
            Set(tmp, "text", text);
            Set(tmp, "fontSize", fontSize);
            Set(tmp, "color", color);
            Set(tmp, "alignment", alignment);
            Set(tmp, "richText", richText);
            Set(tmp, "fontWeight", Plugin.UiHeavyFont != null && Plugin.UiHeavyFont.Value ? HeavyWeight : RegularWeight);
            if (_font != null) Set(tmp, "font", _font);
            return tmp;
        }

        internal static void SetImageSprite(GameObject go, Sprite sprite)
        {
            if (go == null || tImage == null) return;
            Set(go.GetComponent(tImage), "sprite", sprite);
        }

        // The text as given, rich-text tags included.
        internal static void SetTextRaw(object text, string value)
        {
            Set(text, "richText", true);
            Set(text, "text", value);
        }

        // The text a label shows now; null when it is not a text component.
        internal static string GetTmpText(object text)
        {
            return text?.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance)?.GetValue(text) as string;
        }

        // Writes a label the game owns; the text goes in as given, untranslated.
        internal static void SetTextNoHook(object text, string value)
        {
            Set(text, "text", value);
        }

        // === Layout and restyling (the shop's ladder section) ===

        private static Type tHLG = AccessTools.TypeByName("UnityEngine.UI.HorizontalLayoutGroup");
        private static Type tVLG = AccessTools.TypeByName("UnityEngine.UI.VerticalLayoutGroup");

        // A row: children side by side; the two flags make them fill the width or the height.
        internal static void AddHLG(GameObject go, float spacing, int left, int right, int top, int bottom, bool expandWidth, bool expandHeight)
        {
            AddGroup(go, tHLG, spacing, new RectOffset(left, right, top, bottom), expandWidth, expandHeight);
        }

        // A column, as AddHLG.
        internal static void AddVLG(GameObject go, float spacing, int left, int right, int top, int bottom, bool expandWidth, bool expandHeight)
        {
            AddGroup(go, tVLG, spacing, new RectOffset(left, right, top, bottom), expandWidth, expandHeight);
        }

        // The group sizes its children from their layout elements.
        private static void AddGroup(GameObject go, Type type, float spacing, RectOffset padding, bool expandWidth, bool expandHeight)
        {
            if (go == null || type == null) return;
            Component g = go.GetComponent(type) ?? go.AddComponent(type);
            Set(g, "spacing", spacing);
            Set(g, "padding", padding);
            Set(g, "childControlWidth", true);
            Set(g, "childControlHeight", true);
            Set(g, "childForceExpandWidth", expandWidth);
            Set(g, "childForceExpandHeight", expandHeight);
        }

        // The sizes a layout group reads; -1 leaves one unset.
        internal static void AddLE(GameObject go, float minWidth, float minHeight, float preferredWidth, float preferredHeight, float flexibleWidth, float flexibleHeight)
        {
            Component le = LayoutElementOf(go);
            Set(le, "minWidth", minWidth);
            Set(le, "minHeight", minHeight);
            Set(le, "preferredWidth", preferredWidth);
            Set(le, "preferredHeight", preferredHeight);
            Set(le, "flexibleWidth", flexibleWidth);
            Set(le, "flexibleHeight", flexibleHeight);
        }

        internal static void SetFlexW(GameObject go, float flexibleWidth) => Set(LayoutElementOf(go), "flexibleWidth", flexibleWidth);

        internal static void SetPrefH(GameObject go, float preferredHeight) => Set(LayoutElementOf(go), "preferredHeight", preferredHeight);

        private static Component LayoutElementOf(GameObject go)
        {
            if (go == null || tLE == null) return null;
            return go.GetComponent(tLE) ?? go.AddComponent(tLE);
        }

        // A bar: its background panel, and the filled image SetFill moves, which is returned.
        internal static Component CreateFillBar(string name, Transform parent, Color background, Color fill, float height)
        {
            GameObject bar = CreatePanel(name, parent, background);
            AddLE(bar, -1, height, -1, height, 1f, 0f);
            GameObject inner = CreatePanel(name + "Fill", bar.transform, fill);
            Component image = tImage != null ? inner.GetComponent(tImage) : null;
            Set(image, "type", 3);          // Filled
            Set(image, "fillMethod", 0);    // Horizontal
            Set(image, "fillAmount", 0f);
            return image;
        }

        internal static void SetFill(Component fill, float share) => Set(fill, "fillAmount", Mathf.Clamp01(share));

        internal static void SetBold(object text, bool bold) => Set(text, "fontStyle", bold ? 1 : 0);

        // One line that shrinks to its box instead of wrapping.
        internal static void FitOneLine(object text)
        {
            object size = text?.GetType().GetProperty("fontSize")?.GetValue(text);
            Set(text, "enableWordWrapping", false);
            if (size is float max)
            {
                Set(text, "fontSizeMax", max);
                Set(text, "fontSizeMin", max / 2f);
            }
            Set(text, "enableAutoSizing", true);
        }

        // Plain words: a tag in the value shows as typed.
        internal static void SetText(object text, string value)
        {
            Set(text, "richText", false);
            Set(text, "text", value);
        }

        internal static void SetColor(object text, Color color) => Set(text, "color", color);

        internal static void SetImageColor(GameObject go, Color color)
        {
            if (go == null || tImage == null) return;
            Set(go.GetComponent(tImage), "color", color);
        }

        private static GameObject UIObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        // An enum property (TextMeshPro's alignment) takes its number.
        private static void Set(object target, string property, object value)
        {
            PropertyInfo p = target?.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) return;
            p.SetValue(target, p.PropertyType.IsEnum ? Enum.ToObject(p.PropertyType, value) : value);
        }
    }
}
