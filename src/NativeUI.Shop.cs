using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The shop view: the server's items as rows, then the Title Ladders section, which takes the
    // ladders' rungs out of the ordinary rows. The view is built once per open; an answer from
    // the server marks it dirty and the rows are painted again.
    internal static partial class NativeUI
    {
        internal const int ShopTab = 4;

        private static readonly Color C_GOLD = new Color(1f, 0.85f, 0.3f);

        private static GameObject _shopList;
        private static object _shopBalance;
        private static object _shopStatus;
        private static readonly List<GameObject> _shopRows = new List<GameObject>();

        private static void OpenShop()
        {
            foreach (Transform child in _root.transform) Object.Destroy(child.gameObject);
            _shopRows.Clear();
            GameObject panel = ViewPanel(I18n.Tr("Shop"));
            _shopBalance = UIFactory.CreateText("ShopBalance", panel.transform, "", 18f, C_GOLD, 0, new Vector2(RowWidth, RowHeight));
            _shopStatus = UIFactory.CreateText("ShopStatus", panel.transform, "", 16f, C_TEXT, 0, new Vector2(RowWidth, RowHeight), true);

            _shopList = new GameObject("ShopList", typeof(RectTransform));
            _shopList.transform.SetParent(panel.transform, false);
            UIFactory.AddVLG(_shopList, 4f, 0, 0, 0, 0, true, false);
            TitleLaddersUI.BuildShopEntries(_shopList.transform);

            BackButtons();

            string sid = MatchTracker.LocalSteamId;
            if (!string.IsNullOrEmpty(sid)) ApiClient.FetchShopItems(sid);
            TitleLaddersUI.OnShopEntered();
            PaintShop();
            Plugin.Log.LogInfo("[UI] shop opened");
        }

        // The ordinary rows are the items the ladder section does not carry; the section follows
        // them, painted with the balance once the shop has answered.
        private static void PaintShop()
        {
            HashSet<string> folded = TitleLaddersUI.PlanShopSection();
            foreach (GameObject row in _shopRows) Object.Destroy(row);
            _shopRows.Clear();
            List<ApiClient.ShopItemData> items = ApiClient.CachedShopItems;
            int sibling = 0;
            if (items != null)
            {
                foreach (ApiClient.ShopItemData item in items)
                {
                    if (item == null || folded.Contains(item.sku)) continue;
                    GameObject row = UIFactory.CreatePanel("Item_" + item.sku, _shopList.transform, C_ROW);
                    UIFactory.AddLE(row, -1, -1, -1, RowHeight, -1, 0);
                    UIFactory.CreateText("Item_" + item.sku + "Text", row.transform,
                        item.name + "   " + (item.owned ? I18n.Tr("Owned") : item.price + "g"), 18f, C_TEXT, 0, new Vector2(RowWidth, RowHeight));
                    string sku = item.sku;
                    if (!item.owned)
                        UIFactory.CreateButton("Buy_" + sku, row.transform, I18n.Tr("Buy"), 14f, C_TEXT, C_FOCUS, () => BuyItem(sku), new Vector2(100f, 28f));
                    row.transform.SetSiblingIndex(sibling++);
                    _shopRows.Add(row);
                }
            }
            TitleLaddersUI.PaintShopEntries(true, sibling, items != null ? ApiClient.ShopBalance : (int?)null);
            UIFactory.SetTextRaw(_shopBalance, items != null ? I18n.TrF("Gold: {0}", ApiClient.ShopBalance) : I18n.Tr("Loading..."));
            UIFactory.SetTextRaw(_shopStatus, ShopStatus);
        }

        // An ordinary row's buy: the server refuses it unpaid (the refusal goes to the shop's
        // line); a bought item shows owned once the shop answers again.
        private static void BuyItem(string sku)
        {
            string sid = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(sid)) return;
            ApiClient.PurchaseItem(sid, sku, (ok, resp) => { if (ok) SetShopStatus(I18n.Tr("<color=#88FF88>Purchased!</color>")); });
        }

        // Test lever for the shop's category; this shop lists every item on one page.
        internal static void DevSetShopCategory(int category)
        {
            Plugin.Log.LogInfo("[UI] shop category " + category + ": the shop has one page in this build");
        }

        // Whether the pointer is over the object, while it shows.
        internal static bool PointerOverActive(GameObject go)
        {
            if (go == null || !go.activeInHierarchy || !(go.transform is RectTransform rt)) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 m = Input.mousePosition;
            return m.x >= corners[0].x && m.x <= corners[2].x && m.y >= corners[0].y && m.y <= corners[2].y;
        }

        // A title's colour as a rich-text colour that reads on the dark panels: a dark colour is
        // lifted toward white until it is half bright; an unreadable colour is white.
        internal static string ReadableNameColor(string color)
        {
            if (string.IsNullOrEmpty(color) || !ColorUtility.TryParseHtmlString(color.StartsWith("#") ? color : "#" + color, out Color c))
                return "#FFFFFF";
            float luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            if (luma < 0.5f) c = Color.Lerp(c, Color.white, (0.5f - luma) / (1f - luma));
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        // A button that can't be used takes no clicks: its click handler stops.
        internal static void SetButtonInteractable(GameObject button, bool interactable)
        {
            ClickHandler click = button != null ? button.GetComponent<ClickHandler>() : null;
            if (click != null) click.enabled = interactable;
        }
    }
}
