using UnityEngine;

namespace CompetitiveRounds
{
    // Adds the mod's entry to the game's main menu; pressing it opens the mod's menu. Tried every
    // frame, so the entry comes back when a scene load brings a new main menu.
    internal static class MainMenuInjector
    {
        private static GameObject _entry;

        internal static void TryInject()
        {
            if (_entry != null) return;
            MainMenuHandler menu = Object.FindObjectOfType<MainMenuHandler>();
            if (menu == null) return;
            _entry = UIFactory.CreateButton("CompetitiveRounds_MenuEntry", menu.transform, I18n.Tr("COMPETITIVE"), 24f,
                Color.white, new Color(0.1f, 0.1f, 0.1f, 0.8f), () => NativeUI.Open(NativeUI.SettingsTab), new Vector2(300f, 50f));
            _entry.transform.position = new Vector3(40f, 40f, 0f);
            Plugin.Log.LogInfo("[UI] main menu entry added");
        }

        // A respawned host injects again.
        internal static void Reset()
        {
            _entry = null;
        }
    }
}
