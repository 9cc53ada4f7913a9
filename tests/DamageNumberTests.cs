using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // Floating damage and heal numbers, drawn by the host object's DamageNumberDriver.
    public class DamageNumberTests
    {
        private static Player enemy;

        private static void GameWithLevel(string level)
        {
            World.Reset();
            World.MainCamera();
            DamageNumbers.Set(level);
            PhotonHost.EnterRoom("ranked_dmg");
            World.Fighter(World.Local, 1001);
            enemy = World.Fighter(PhotonHost.AddRemotePlayer(2, "Enemy", World.Ids(1)), 2001, x: 5f);
            GM_ArmsRace.instance.StartGame();
            EngineLoop.Step();
        }

        private static GUI.Drawing[] Numbers(string text) => GUI.Drawn.Where(d => d.text == text && d.color.a > 0f && d.color.r > 0f).ToArray();

        [Fact]
        public void DamageToAPlayerDrawsARisingRedNumberUnderEveryoneAndNoneUnderOff()
        {
            GameWithLevel(DamageNumbers.EVERYONE);
            // Hits within a quarter second show as one number.
            enemy.data.healthHandler.TakeDamage(new Vector2(15f, 0f), default(Vector2), null, null);
            enemy.data.healthHandler.TakeDamage(new Vector2(10f, 0f), default(Vector2), null, null);
            EngineLoop.Run(0.27f);
            GUI.Drawing first = Assert.Single(Numbers("-25"));
            Assert.True(first.color.r > 0.9f && first.color.g < 0.5f && first.color.b < 0.5f);
            EngineLoop.Run(0.2f);
            GUI.Drawing later = Assert.Single(Numbers("-25"));
            Assert.True(later.rect.y < first.rect.y);

            enemy.data.healthHandler.Heal(10f);
            EngineLoop.Run(0.8f);
            Assert.Contains(GUI.Drawn, d => d.text == "+10" && d.color.b > 0.9f);

            DamageNumbers.Set(DamageNumbers.OFF);
            EngineLoop.Run(1f);
            enemy.data.healthHandler.TakeDamage(new Vector2(25f, 0f), default(Vector2), null, null);
            EngineLoop.Run(0.5f);
            // Toasts of other parts may be up (an avatar switch for the unmodded enemy); no number is.
            Assert.DoesNotContain(GUI.Drawn, d => d.text == "-25");
        }

        [Fact]
        public void MeShowsOnlyTheLocalFighter()
        {
            GameWithLevel(DamageNumbers.ME);
            enemy.data.healthHandler.TakeDamage(new Vector2(25f, 0f), default(Vector2), null, null);
            PlayerManager.instance.players[0].data.healthHandler.TakeDamage(new Vector2(12f, 0f), default(Vector2), null, null);
            EngineLoop.Run(0.27f);
            Assert.Empty(Numbers("-25"));
            Assert.Single(Numbers("-12"));
            DamageNumbers.Set(DamageNumbers.OFF);
        }
    }
}
