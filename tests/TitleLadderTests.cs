using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The shop's Title Ladders section against the server stand-in: the shop opens with a closed
    // row per ladder, an unpaid buy is refused by the server, a bought rung is worn; then the
    // section's pool limits.
    public class TitleLadderTests
    {
        private static ApiServer.ApiServer Server => ApiTests.Server;
        private static string Me => ApiTests.Me;

        // Opens the shop once the player is signed in and has the test's gold (the tests leave
        // none behind), and waits for both of the shop's answers.
        private static void OpenShop(int gold)
        {
            ApiTests.SignedIn();
            Server.Grant(Me, gold);
            NativeUI.DevOpenTab(NativeUI.ShopTab);
            ApiTests.Until(() => ApiClient.CachedTitleLadders != null && ApiClient.CachedShopItems != null && ApiClient.ShopBalance == gold);
            EngineLoop.Step();
        }

        private static void CloseShop()
        {
            NativeUI.Close();
            ApiTests.Settle();
        }

        internal static GameObject[] Shown(string pattern) =>
            UnityEngine.Object.FindObjectsOfType<RectTransform>().Select(t => t.gameObject).Where(g => Regex.IsMatch(g.name, "^" + pattern + "$")).ToArray();

        internal static string Text(string name) =>
            UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == name)?.text;

        // A click on a showing object, away from any button on it, as its click handler takes it.
        internal static void Click(string name)
        {
            ClickHandler click = Shown(name).Single().GetComponent<ClickHandler>();
            Assert.True(click.enabled);
            Input.mousePosition = new Vector3(-100f, -100f, 0f);
            click.onClick();
            EngineLoop.Step();
        }

        // A text under a showing row, by name.
        private static string Text(string row, string name) =>
            Shown(row).Single().GetComponentsInChildren<TMPro.TextMeshProUGUI>(false).First(t => t.gameObject.name == name).text;

        [Fact]
        public void TheShopOpensWithAClosedRowPerLadderAndARowClickShowsItsRungs()
        {
            OpenShop(0);
            try
            {
                Assert.Equal(new[] { "TLE0", "TLE1" }, Shown("TLE\\d+").Select(g => g.name).OrderBy(n => n));
                Assert.Contains("Rookie</color>  <color=#888>(2 tiers - click to see them all)", Text("tln0"));
                Assert.Contains("Veteran</color>  <color=#888>(2 tiers - click to see them all)", Text("tln1"));
                Assert.Empty(Shown("TLDrop"));
                Assert.Empty(Shown("Item_title_.*"));

                Click("TLE1");
                Assert.Single(Shown("TLDrop"));
                Assert.Equal(new[] { "Veteran", "Veteran II" }, new[] { Text("TLT0", "Nm"), Text("TLT1", "Nm") });
                Assert.Empty(Shown("TLT2"));
            }
            finally { CloseShop(); }
        }

        [Fact]
        public void ABuyWithGoldTheServerNoLongerHasIsRefusedInTheServersWords()
        {
            OpenShop(100);
            try
            {
                // The gold leaves on the server after the shop showed it (spent from another
                // client), so the buy the row allows reaches the server unpaid.
                Server.Grant(Me, -100);
                int sent = Server.Posts("/api/v1/items/title_rookie_1/purchase").Count;
                Click("tlb0");
                ApiTests.Until(() => NativeUI.ShopStatus.Contains("Purchase failed"));
                EngineLoop.Step();
                Assert.Equal("<color=#FF8888>Purchase failed: Insufficient gold</color>", Text("ShopStatus"));
                Assert.Equal(sent + 1, Server.Posts("/api/v1/items/title_rookie_1/purchase").Count);
            }
            finally { CloseShop(); }
        }

        [Fact]
        public void ARungBoughtWithTheGrantedGoldIsWornBySetActive()
        {
            OpenShop(500);
            try
            {
                Click("tlb1");
                ApiTests.Until(() => ApiClient.CachedTitleLadders.lines[1].rungs[0].owned);
                Click("TLE1");
                Assert.Equal("Set Active", Text("TLT0", "TLW0Text"));
                Click("TLW0");
                ApiTests.Until(() => Text("TLW0Text") == "In use");
                var (status, body) = Server.Call("GET", "/api/v1/title-ladders?steam_id=" + Me, null, Server.SessionOf(Me));
                Assert.Equal(200, status);
                Assert.True(ApiClient.ParseTitleLadders(body).lines[1].rungs[0].active);
                Assert.Equal("Gold: 0", Text("ShopBalance"));
            }
            finally { CloseShop(); }
        }

        // Past the 40-row pool a ladder keeps its rungs among the ordinary rows (they are not
        // folded into the section); past eight rungs the dropdown shows the first eight.
        [Fact]
        public void TheSectionShowsFortyLaddersAndEightRungsAndSaysWhatItLeftOut()
        {
            var json = new StringBuilder("{\"lines\":[");
            for (int l = 0; l < 41; l++)
            {
                json.Append(l > 0 ? "," : "").Append("{\"line\":\"l" + l + "\",\"rungs\":[");
                for (int r = 1; r <= (l == 0 ? 9 : 1); r++)
                    json.Append(r > 1 ? "," : "").Append("{\"sku\":\"fx_" + l + "_" + r + "\",\"tier\":" + r + ",\"price\":10}");
                json.Append("]}");
            }
            OpenShop(0);
            string fixture = Path.Combine(Paths.ConfigPath, "scr-ladder-fixture.json");
            File.WriteAllText(fixture, json.Append("]}").ToString());
            try
            {
                TitleLaddersUI.DevDirective("fixture:l0");
                EngineLoop.Step();
                Assert.Equal(40, Shown("TLE\\d+").Length);
                var folded = TitleLaddersUI.PlanShopSection();
                Assert.Contains("fx_39_1", folded);
                Assert.DoesNotContain("fx_40_1", folded);
                Assert.Contains("[LADDER] 1 ladder(s) past the 40-entry pool keep their ordinary rows (raise MAX_LINES)", Host.Log);

                Assert.Equal(8, Shown("TLT\\d").Length);
                Assert.Equal("fx_0_8", Text("TLT7", "Nm"));
                Assert.Contains("[LADDER] l0: 9 rungs for 8 dropdown rows (raise MAX_RUNGS)", Host.Log);
            }
            finally
            {
                TitleLaddersUI.DevDirective("live");
                File.Delete(fixture);
                CloseShop();
            }
        }
    }
}
