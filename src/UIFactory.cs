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
