using System;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The mod's language: the language row's setter announces the change, and the game's own
    // labels follow it through GameLocaleCatalogues once the injector is armed.
    public class LocaleTests
    {
        [Fact]
        public void GameLabelsFollowTheModsLanguageAndGoBackToEnglish()
        {
            World.Reset();
            var go = new GameObject("Victory");
            var text = go.AddComponent<TMPro.TextMeshProUGUI>();
            var label = go.AddComponent<UILocalizedString>();
            label.m_text = text;
            label.SetReference("Victory!");
            int changes = 0;
            Action counted = () => changes++;
            I18n.LocaleChanged += counted;
            try
            {
                // As the start does once the other-mod check passes.
                GameLocaleInjector.OnCompatCleared();
                NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "SLang");
                NativeUI.DevPressButton("SLang");
                Assert.Equal("es", I18n.Locale);
                while (I18n.Locale != "sv") NativeUI.DevPressButton("SLang");
                EngineLoop.Run(0.6f);
                Assert.Equal("Seger!", text.text);

                I18n.SetLocale("en");
                EngineLoop.Run(0.6f);
                Assert.Equal("Victory!", text.text);
                Assert.Equal(5, changes);
            }
            finally
            {
                I18n.LocaleChanged -= counted;
                I18n.SetLocale("en");
                NativeUI.Close();
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
