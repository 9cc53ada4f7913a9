using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Events;

namespace CompetitiveRounds
{
    // The shop's Title Ladders section: each ladder travels as one closed
    // parent row (its title, the action button on the right) with its whole
    // ladder under a dropdown.  Rung purchases go through
    // ApiClient.PurchaseItem (the existing confirmed SKU buy); clicking a
    // rung row's "Set Active" wears that rung.
    //
    // Everything is built once per Shop open and revealed, so no row is
    // created or destroyed while the shop is showing.
    internal static class TitleLaddersUI
    {
        /// <summary>
        /// Capacity of the ladder-row pool. PlanShopSection passes entries.Count to the planner, so
        /// a ladder past this count keeps its ordinary shop rows and a warning is logged once per
        /// change.
        /// </summary>
        private const int MAX_LINES = 40;          // pooled shop rows for the whole section
        /// <summary>
        /// Capacity of the dropdown tier rows. PaintDrop shows only the first eight rungs in tier
        /// order and logs a warning when a ladder has more.
        /// </summary>
        private const int MAX_RUNGS = 8;           // dropdown rows per ladder

        // Preferred heights for the layout.
        private const float DROP_PAD = 16f;
        /// <summary>
        /// Sizes for the dropdown. PaintDrop derives the panel height from DROP_ROW and DROP_PAD,
        /// so changing these changes the drop's preferred height.
        /// </summary>
        private const float DROP_HEAD = 24f;
        private const float DROP_LINE = 22f;
        /// <summary>
        /// Also sets the spacing in tier rows and the action button height (10 + 18 = 28). The buy
        /// and equip paths use it as the ten-second window for ignoring repeat clicks.
        /// </summary>
        private const float DROP_BAR = 10f;
        /// <summary>
        /// Each tier row's preferred height is DROP_ROW minus DROP_GAP (36 - 4 = 32), so one row
        /// plus its gap takes exactly DROP_ROW.
        /// </summary>
        private const float DROP_ROW = 36f;        // one dropdown tier row
        private const float DROP_GAP = 4f;

        // Text alignment codes passed to UIFactory.CreateText.
        private const int ALIGN_LEFT = 513;        // middle left
        private const int ALIGN_RIGHT = 516;       // middle right

        // ---- section rows (parents built once per shop open) ----
        private static GameObject noteRow;
        private static object txtNote;

        // The shop-relative plan for the ladders, recomputed with every shop
        // answer.
        private static TitleLadderRules.SectionPlan plan;
        /// <summary>
        /// Last logged plan summary. It is kept so the plan log line is written only when the
        /// summary changes.
        /// </summary>
        private static string planSig;
        /// <summary>
        /// The balance handed in by the last paint. Later click handlers decide with it, so a click
        /// uses the balance from the latest paint, not a fresh one.
        /// </summary>
        private static int? lastBalance;

        // A ladder row is a title and its ACTION button: Buy on the first
        // rung, Upgrade after.  The price sits just left of the button; a
        // rung state reads in the dropdown beside the progress.

        private class Entry
        {
            /// <summary>
            /// Pooled row. It is built once and rebound to a different ladder on each paint through
            /// line.
            /// </summary>
            public GameObject root;
            public GameObject btn;
            public object txtName;
            public object txtDesc;
            public object txtPrice;
            public object btnTxt;
            /// <summary>
            /// Mirrors the last painted decision. The root click handler reads it to tell a button
            /// click from a row click.
            /// </summary>
            public bool enabled;
            public string line;                    // bound ladder's line id (row may be rebound next paint)
            public string sig;                     // last logged label/enable/reason tuple
        }

        /// <summary>
        /// Filled only by BuildShopEntries. Its Count is the capacity handed to the section
        /// planner.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();

        // ---- dropdown (one per shop, bound to the open ladder's rungs) ----
        private static GameObject subHeader;
        private static GameObject drop;
        private static object dropCond;
        private static object dropProgress;
        private static object dropMsg;
        private static Component dropFill;
        private static TierRow[] dropRows;

        private class TierRow
        {
            public GameObject root;
            public GameObject wearBtn;
            public object txtTier;
            public object txtName;
            public object txtReq;
            public object txtState;
            public object wearTxt;
            /// <summary>
            /// Set only while PaintDrop binds this row. The Set Active handler reads this binding,
            /// not a fresh board lookup.
            /// </summary>
            public ApiClient.TitleLadderRung rung;   // bound rung (null when the slot is unused)
            /// <summary>
            /// OnWearClicked refuses any rung whose row is not painted owned, so this must be set
            /// in the same pass as rung.
            /// </summary>
            public bool owned;                       // painted owned (server flag OR'd with catalogue ownership)
        }

        /// <summary>
        /// At most one ladder is open at a time. Toggling a different line replaces the open one.
        /// </summary>
        private static string openLine;             // the open ladder's line id, null = closed
        private static string dropSig;
        /// <summary>
        /// Cleared by the purchase callback. If no callback comes, the flag is ignored after
        /// DROP_BAR seconds so the button does not lock for good.
        /// </summary>
        private static bool buyInFlight;
        private static bool equipInFlight;
        private static float buyAt;
        private static float equipAt;
        /// <summary>
        /// Kept so a repaint of the dropdown restores the last outcome line. It is cleared whenever
        /// a dropdown opens, closes or collapses.
        /// </summary>
        private static string lastMsg;              // raw last message text

        // ---- palette ----
        private static readonly Color C_PANEL = new Color(0.10f, 0.11f, 0.14f, 0.92f);
        private static readonly Color C_CARD = new Color(0.07f, 0.08f, 0.10f, 0.97f);
        private static readonly Color C_DROP = new Color(0.08f, 0.09f, 0.12f, 0.97f);  // solid: matches the native modal cards
        private static readonly Color C_WHITE = Color.white;
        private static readonly Color C_LABEL = new Color(0.70f, 0.70f, 0.75f);
        private static readonly Color C_DIM = new Color(0.45f, 0.45f, 0.50f);
        private static readonly Color C_GOLD = new Color(1f, 0.85f, 0.3f);
        private static readonly Color C_BARBG = new Color(0.2f, 0.2f, 0.25f, 0.85f);
        private static readonly Color C_OK = new Color(0.55f, 1f, 0.55f);
        private static readonly Color C_WARN = new Color(1f, 0.55f, 0.45f);
        private static readonly Color C_BUY = new Color(0.25f, 0.45f, 0.18f, 0.9f);
        private static readonly Color C_BUY_OFF = new Color(0.25f, 0.25f, 0.28f, 0.8f);
        private static readonly Color C_BUY_OFF_TXT = new Color(0.55f, 0.55f, 0.6f);
        private static readonly Color C_WEAR = new Color(0.30f, 0.30f, 0.50f, 0.9f);
        private static readonly Color C_WORN = new Color(0.20f, 0.55f, 0.20f, 0.95f);

        // The server's answer, unless the dev harness has loaded a local board.
        private static ApiClient.TitleLadders devBoard;
        /// <summary>
        /// A loaded dev board hides the server answer for painting, planning and clicks until the
        /// "live" directive drops it.
        /// </summary>
        private static ApiClient.TitleLadders Board => devBoard ?? ApiClient.CachedTitleLadders;
        private static string LocalId
        {
            get
            {
                // The literal "unknown" is treated like an empty id, so no fetch, buy or equip is
                // sent without a resolved account.
                string id = MatchTracker.LocalSteamId;
                return string.IsNullOrEmpty(id) || id == "unknown" ? null : id;
            }
        }

        // Tier colour: the tier's own reward colour (server `preview_color`),
        // which also colours the rung's name in the dropdown.
        private static Color RungColor(ApiClient.TitleLadderRung r)
        {
            // Accepts the server colour with or without a leading '#'. A null rung, empty colour
            // or unparsable string falls back to a neutral grey.
            if (string.IsNullOrEmpty(r?.preview_color) || !ColorUtility.TryParseHtmlString(r.preview_color.StartsWith("#") ? r.preview_color : "#" + r.preview_color, out var c))
                return new Color(0.45f, 0.47f, 0.55f);
            // Alpha is forced to opaque so a server colour cannot make the row or name
            // see-through.
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Scales only RGB and pins alpha at 0.95. For example, (1, 0.5, 0) at 0.35 gives (0.35,
        /// 0.175, 0, 0.95).
        /// </summary>
        private static Color Dimmed(Color c, float f) =>
            new Color(c.r * f, c.g * f, c.b * f, 0.95f);

        /// <summary>
        /// Build the Title Ladders UI at the end of the Shop content: a sub header,
        /// a pool of ladder-entry rows, and the shared dropdown panel.  Everything
        /// starts hidden; PaintShopEntries reveals it from the cached answer.
        /// </summary>
        internal static void BuildShopEntries(Transform container)
        {
            // A shop open rebuilds the section from scratch. The old plan, open ladder and log
            // signatures are dropped so nothing points at the previous shop's rows.
            entries.Clear();
            plan = null;
            planSig = null;
            openLine = null;
            dropSig = null;

            // Header: same panelled title card as the ban/leaderboard sections -
            // it is what separates this block from the ordinary shop rows above.
            subHeader = UIFactory.CreatePanel("TLHead", container, new Color(0, 0, 0, 0));
            // The header panel is transparent, so only its gold bold text marks the section.
            UIFactory.AddHLG(subHeader, 10f, 10, 10, 4, 0, false, true);
            UIFactory.AddLE(subHeader, -1, -1, -1, 30f, -1, 0);
            object tHead = UIFactory.CreateText("TLHeadT", subHeader.transform, I18n.Tr("Title Ladders"), DROP_PAD, C_GOLD, ALIGN_LEFT, new Vector2(900, 26));
            UIFactory.SetBold(tHead, true);
            UIFactory.FitOneLine(tHead);   // title text always fits on one line
            subHeader.SetActive(false);

            // Entry pool
            for (int i = 0; i < MAX_LINES; i++)
            {
                // All MAX_LINES rows are created now, hidden, so painting only reveals and rebinds
                // them and never creates objects while the shop shows.
                entries.Add(BuildEntry(container, i));
            }

            // Shared dropdown (one instance, shop-scoped)
            BuildDrop(container);

            // The note row is built last and hidden. It appears only while there is no board, and
            // PaintShopEntries places it by sibling index.
            noteRow = UIFactory.CreatePanel("TLNote", container, C_PANEL);
            UIFactory.AddHLG(noteRow, 10f, 10, 10, 6, 6, false, true);
            UIFactory.AddLE(noteRow, -1, -1, -1, 44f, -1, 0);
            txtNote = UIFactory.CreateText("TLNoteT", noteRow.transform, "", 15f, C_LABEL, ALIGN_LEFT, new Vector2(900, 30));
            UIFactory.SetBold(txtNote, true);
            UIFactory.FitOneLine(txtNote);
            noteRow.SetActive(false);
        }

        private static Entry BuildEntry(Transform parent, int idx)
        {
            Entry e = new Entry();
            // A padded panelled row, like the leaderboard rows: its own card so
            // the title and the Upgrade button share ONE card.
            e.root = UIFactory.CreatePanel("TLE" + idx, parent, C_PANEL);
            UIFactory.AddHLG(e.root, 10f, 10, 10, 6, 6, false, true);
            UIFactory.AddLE(e.root, -1, -1, -1, 44f, -1, 0f);
            // The click is bound to the Entry object, not a line id, so it follows whichever
            // ladder the row is rebound to.
            UIFactory.AddClick(e.root, () =>
            {
                // A click that landed on the action button goes through
                // OnActionClicked, not the dropdown.
                if (e.enabled && NativeUI.PointerOverActive(e.btn)) return;
                ToggleDropdown(e.line);
            });

            // Left column: title + description.
            GameObject info = new GameObject("info");
            info.transform.SetParent(e.root.transform, false);
            info.AddComponent<RectTransform>();
            UIFactory.AddVLG(info, 0, 0, 0, 0, 0, true, false);
            UIFactory.AddLE(info, -1, -1, -1, -1, 1f, -1);
            e.txtName = UIFactory.CreateText("tln" + idx, info.transform, "", 17f, C_WHITE, ALIGN_LEFT, new Vector2(500, DROP_LINE));
            UIFactory.SetBold(e.txtName, true);
            UIFactory.FitOneLine(e.txtName);

            e.txtDesc = UIFactory.CreateText("tld" + idx, info.transform, "", 13f, C_DIM, ALIGN_LEFT, new Vector2(500, 18));
            UIFactory.SetBold(e.txtDesc, true);
            UIFactory.FitOneLine(e.txtDesc);

            // Right column: the price, then the action button.
            e.txtPrice = UIFactory.CreateText("tlp" + idx, e.root.transform, "", 17f, C_GOLD, ALIGN_RIGHT, new Vector2(120, 30));
            UIFactory.SetBold(e.txtPrice, true);

            // Buy - Upgrade
            e.btn = UIFactory.CreateButton("tlb" + idx, e.root.transform, I18n.Tr("Buy"), 14f, C_WHITE, C_BUY, () => OnActionClicked(e.line), new Vector2(100, 28));
            // The button has a fixed preferred width of 100 and no flex, so the price text and
            // title take up the rest of the row.
            UIFactory.AddLE(e.btn, -1, -1, 100f, DROP_BAR + 18f, 0, 0);
            e.btnTxt = UIFactory.GetButtonText(e.btn);
            UIFactory.FitOneLine(e.btnTxt);   // fixed-width button: make it fit
            e.root.SetActive(false);
            return e;
        }

        private static void BuildDrop(Transform parent)
        {
            // NOT a flex slot: the drop is PREFERRED-height (PaintDrop sizes it
            // from the rung count) and emits no flex, so the layout cannot hand
            // it spare height.
            drop = UIFactory.CreatePanel("TLDrop", parent, C_DROP);
            // One vertical stack: condition, progress, bar, tier rows, message. The sibling order
            // here is the order on screen.
            UIFactory.AddVLG(drop, DROP_GAP, 24, 10, 8, 8, true, false);
            // 200 is only the starting height. PaintDrop overrides it from the visible row count
            // on every paint.
            UIFactory.AddLE(drop, -1, -1, -1, 200f, -1, 0f);

            dropCond = UIFactory.CreateText("Cond", drop.transform, "", 15f, C_WHITE, ALIGN_LEFT, new Vector2(870, DROP_HEAD));
            UIFactory.SetBold(dropCond, true);
            UIFactory.FitOneLine(dropCond);

            dropProgress = UIFactory.CreateText("Prog", drop.transform, "", 14f, C_LABEL, ALIGN_LEFT, new Vector2(870, DROP_LINE));
            UIFactory.SetBold(dropProgress, true);
            UIFactory.FitOneLine(dropProgress);

            dropFill = UIFactory.CreateFillBar("Bar", drop.transform, C_BARBG, C_GOLD, 8f);

            GameObject tiers = new GameObject("Tiers");
            tiers.transform.SetParent(drop.transform, false);
            tiers.AddComponent<RectTransform>();
            UIFactory.AddVLG(tiers, DROP_GAP, 0, 0, 0, 0, true, false);
            UIFactory.AddLE(tiers, -1, -1, -1, -1, -1, 0);

            // A fixed pool of tier rows. PaintDrop hides the rows it does not bind instead of
            // destroying them.
            dropRows = new TierRow[MAX_RUNGS];
            for (int i = 0; i < MAX_RUNGS; i++)
            {
                dropRows[i] = BuildTierRow(tiers.transform, i);
            }

            dropMsg = UIFactory.CreateText("Msg", drop.transform, "", 14f, C_LABEL, ALIGN_LEFT, new Vector2(870, DROP_LINE));
            UIFactory.SetBold(dropMsg, true);
            UIFactory.FitOneLine(dropMsg);

            drop.SetActive(false);   // built, then revealed by PaintShopEntries
        }

        private static TierRow BuildTierRow(Transform parent, int idx)
        {
            TierRow tr = new TierRow();
            tr.root = UIFactory.CreatePanel("TLT" + idx, parent, C_CARD);
            UIFactory.AddHLG(tr.root, DROP_BAR, 10, 10, 4, 4, false, true);
            // The preferred height leaves DROP_GAP for the parent's spacing, so the row count
            // times DROP_ROW matches the drop height formula.
            UIFactory.AddLE(tr.root, -1, -1, -1, DROP_ROW - DROP_GAP, -1, 0);

            tr.txtTier = UIFactory.CreateText("Ti", tr.root.transform, "", 15f, C_LABEL, ALIGN_LEFT, new Vector2(80, 26));
            UIFactory.SetBold(tr.txtTier, true);
            UIFactory.FitOneLine(tr.txtTier);

            tr.txtName = UIFactory.CreateText("Nm", tr.root.transform, "", 17f, C_WHITE, ALIGN_LEFT, new Vector2(260, 26));
            UIFactory.SetBold(tr.txtName, true);
            UIFactory.FitOneLine(tr.txtName);
            UIFactory.SetFlexW((tr.txtName as Component)?.gameObject, 1f);   // soak up the row

            tr.txtReq = UIFactory.CreateText("Rq", tr.root.transform, "", 15f, C_LABEL, ALIGN_RIGHT, new Vector2(240, 26));
            UIFactory.SetBold(tr.txtReq, true);
            UIFactory.FitOneLine(tr.txtReq);

            tr.txtState = UIFactory.CreateText("St", tr.root.transform, "", 14f, C_LABEL, ALIGN_RIGHT, new Vector2(130, 26));
            UIFactory.SetBold(tr.txtState, true);
            UIFactory.FitOneLine(tr.txtState);

            // Fixed slot so the Set Active buttons right-align in one column.
            GameObject slot = new GameObject("Slot");
            slot.transform.SetParent(tr.root.transform, false);
            slot.AddComponent<RectTransform>();
            // The slot keeps its 120 width even when the button inside is hidden, so the columns
            // stay aligned on unowned rows.
            UIFactory.AddLE(slot, 120f, -1, 120f, 26f, 0, 0);

            // Set the rung worn (same confirmed flow the Titles tab uses).
            tr.wearBtn = UIFactory.CreateButton("TLW" + idx, slot.transform, I18n.Tr("Set Active"), 13f, C_WHITE, C_WEAR, () => OnWearClicked(tr), new Vector2(120, 26));
            tr.wearTxt = UIFactory.GetButtonText(tr.wearBtn);
            UIFactory.FitOneLine(tr.wearTxt);   // fixed-width button: make it fit
            // Hidden until PaintTierRow finds the bound rung owned.
            tr.wearBtn.SetActive(false);

            tr.root.SetActive(false);
            return tr;
        }

        // ---- refresh on Shop entry ----

        internal static void OnShopEntered()
        {
            string steamId = LocalId;
            // No fetch without a resolved account id.
            if (steamId == null) return;
            ApiClient.FetchTitleLadders(steamId);
        }

        // ---- dropdown ----

        private static void ToggleDropdown(string lineId)
        {
            // Hidden pool rows have a null line, so a click on one is dropped here.
            if (string.IsNullOrEmpty(lineId)) return;   // blank/unbuilt entry rows ignore clicks
            if (FindLine(Board, lineId) == null) return; // the row left the board; its click is stale
            // Clicking the open ladder closes it, and clicking another ladder switches to that
            // one. The old message is cleared either way.
            openLine = (openLine == lineId) ? null : lineId;
            lastMsg = null;
            Plugin.Log.LogInfo(openLine == null ? "[LADDER] dropdown closed (" + lineId + ")" : "[LADDER] dropdown open: " + lineId);
            // MarkDirty failures are swallowed so a UI refresh problem cannot throw out of a click
            // handler.
            try { NativeUI.MarkDirty(); } catch { }
        }

        /// <summary>Close any open ladder dropdown and hide the dropdown panel.</summary>
        internal static void CollapseDropdown()
        {
            // Returns early when already closed and hidden, so repeat calls do not force a
            // repaint.
            if (openLine == null && (drop == null || !drop.activeSelf)) return;
            openLine = null;
            lastMsg = null;
            try { if (drop != null) drop.SetActive(false); } catch { }
            try { NativeUI.MarkDirty(); } catch { }
        }

        // ---- data ----

        private static ApiClient.TitleLadderLine FindLine(ApiClient.TitleLadders b, string lineId)
        {
            if (b == null || string.IsNullOrEmpty(lineId)) return null;
            // Assumes lines is non-null on any board it is given. Null entries are skipped, and
            // the first line with a matching id wins.
            for (int i = 0; i < b.lines.Count; i++)
                if (b.lines[i] != null && b.lines[i].line == lineId) return b.lines[i];
            return null;
        }

        // The live catalogue: SKU - price, plus the SKUs it marks owned.
        private static Dictionary<string, int> Listing(out HashSet<string> owned)
        {
            owned = null;
            List<ApiClient.ShopItemData> listed = ApiClient.CachedShopItems;
            // Returns null, not an empty map, when there is no catalogue. The rules and price
            // display then fall back to the board's own prices and ownership.
            if (listed == null) return null;   // catalogue empty: the server's answer stands alone
            Dictionary<string, int> m = new Dictionary<string, int>(StringComparer.Ordinal);
            owned = new HashSet<string>(StringComparer.Ordinal);
            foreach (ApiClient.ShopItemData i in listed)
            {
                if (i == null || string.IsNullOrEmpty(i.sku)) continue;
                // A repeated SKU keeps the last listed price.
                m[i.sku] = i.price;
                if (i.owned) owned.Add(i.sku);
            }
            return m;
        }

        // Ownership: the server's own flag, OR'd with the catalogue's.  Dev
        // boards skip the catalogue fold (they are not the live ownership).
        private static List<TitleLadderRules.Rung> RulesRungs(ApiClient.TitleLadderLine ln, HashSet<string> listedOwned)
        {
            List<TitleLadderRules.Rung> rungs = new List<TitleLadderRules.Rung>(ln.rungs.Count);
            for (int i = 0; i < ln.rungs.Count; i++)
            {
                ApiClient.TitleLadderRung r = ln.rungs[i];
                // A null rung becomes a default Rung so indices stay aligned with ln.rungs.
                // PaintEntry and PaintDrop index both lists with the same value.
                if (r == null) { rungs.Add(new TitleLadderRules.Rung()); continue; }
                // Catalogue ownership only counts for a live board. A dev board keeps exactly the
                // ownership its fixture says.
                bool listedOwns = devBoard == null && listedOwned != null
                    && !string.IsNullOrEmpty(r.sku) && listedOwned.Contains(r.sku);
                rungs.Add(new TitleLadderRules.Rung { Tier = r.tier, Sku = r.sku, Price = r.price,
                    Threshold = r.threshold, Owned = r.owned || listedOwns, Active = r.active });
            }
            return rungs;
        }

        private static TitleLadderRules.Decision DecideFor(ApiClient.TitleLadderLine ln,
            out List<TitleLadderRules.Rung> rungs, out Dictionary<string, int> listing)
        {
            listing = Listing(out HashSet<string> listedOwned);
            rungs = RulesRungs(ln, listedOwned);
            // Every decision is made fresh from the board, the catalogue and the last painted
            // balance. Painting and clicking share this path so the button state matches what a
            // click does.
            return TitleLadderRules.Decide(rungs, ln.games, LocalId != null, listing, lastBalance);
        }

        private static string ActionLabel(TitleLadderRules.Decision d)
        {
            if (d.Label == TitleLadderRules.Label.Maxed) return I18n.Tr("Maxed");
            if (d.Label == TitleLadderRules.Label.Upgrade) return I18n.Tr("Upgrade");
            return I18n.Tr("Buy");
        }

        private static string UnitCount(string unit, int n)
        {
            switch (unit)
            {
                case "games": return I18n.TrF("{0} games", n);
                case "wins": return I18n.TrF("{0} wins", n);
                case "losses": return I18n.TrF("{0} losses", n);
                case "gold": return I18n.TrF("{0} gold", n);
                case "streak": return I18n.TrF("{0} wins in a row", n);
                // Any unit not listed, including null, reads as series.
                default: return I18n.TrF("{0} series", n);
            }
        }

        // Why the action is locked, in words.  null when there is nothing to
        // say.
        private static string ReasonText(TitleLadderRules.Decision d, string unit)
        {
            switch (d.Reason)
            {
                // Maps each locking reason to a player-facing line. Reasons not listed return
                // null, so callers show nothing.
                case TitleLadderRules.Reason.NoRungs: return I18n.Tr("No tiers listed");
                case TitleLadderRules.Reason.NoAccount: return I18n.Tr("No Steam account resolved yet.");
                case TitleLadderRules.Reason.ShopLoading: return I18n.Tr("Shop still loading");
                case TitleLadderRules.Reason.NotOnSale: return I18n.Tr("Not on sale yet");
                case TitleLadderRules.Reason.NotEnoughGold: return I18n.Tr("Not enough gold");
                case TitleLadderRules.Reason.EarnedByPlay: return I18n.TrF("Earned at {0}", UnitCount(unit, d.Threshold));
                default: return null;
            }
        }

        private static void OnActionClicked(string lineId)
        {
            var ln = FindLine(Board, lineId);
            if (ln == null) return;
            // The decision is recomputed at click time, so a board or catalogue change since the
            // last paint is respected.
            TitleLadderRules.Decision d = DecideFor(ln, out _, out _);
            if (!d.Enabled || string.IsNullOrEmpty(d.TargetSku))
            {
                string why = ReasonText(d, ln.unit);
                // A locked action only explains itself in the message line and sends nothing.
                if (why != null) SetMsg(why, C_WARN);
                return;
            }
            // The target rung, from the board (its display name backs every
            // outcome line, and PurchaseItem needs the same rung).
            ApiClient.TitleLadderRung target = null;
            for (int i = 0; i < ln.rungs.Count; i++)
                if (ln.rungs[i] != null && ln.rungs[i].sku == d.TargetSku) { target = ln.rungs[i]; break; }
            if (target == null) return;
            // A dev board never sends a purchase. It only logs what would have been bought.
            if (devBoard != null) { Plugin.Log.LogInfo("[LADDER] local board: purchase of " + target.sku + " not sent"); return; }
            string steamId = LocalId;
            if (steamId == null) return;

            // A second buy is ignored while the first is in flight, unless more than DROP_BAR (10)
            // seconds have passed since it started.
            if (buyInFlight && (Time.realtimeSinceStartup - buyAt) < DROP_BAR) return;
            buyInFlight = true;
            buyAt = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[LADDER] {d.Label} {ln.line} to tier {d.NextTier}: buying {target.sku} at {d.Price}g");
            SetMsgRaw(I18n.TrF("Buying {0}...", LadderName(target.name)));

            void Done(bool ok, string resp)
            {
                buyInFlight = false;
                Plugin.Log.LogInfo($"[LADDER] purchase complete ok={ok}");
                // A "price_changed" refusal gets its own message. Other refusals go through the
                // shop's refusal translation and fall back to the raw response.
                if (!ok && resp == "price_changed") SetMsgRaw(I18n.Tr("<color=#FF8888>The price changed - check the new price and buy again.</color>"));
                else SetMsgRaw(ok ? I18n.Tr("<color=#88FF88>Purchased!</color>") : I18n.TrF("<color=#FF8888>Purchase failed: {0}</color>", NativeUI.TrShopRefusal(resp) ?? resp));
                // Only a successful buy refetches, bypassing the cooldown, so the new tier shows
                // without waiting.
                if (ok) { var id = LocalId; if (id != null) ApiClient.FetchTitleLadders(id, bypassCooldown: true); }
            }
            // The cast picks the Action<bool, string> overload for the local function.
            ApiClient.PurchaseItem(steamId, target.sku, (Action<bool, string>)Done);
        }

        private static void OnWearClicked(TierRow row)
        {
            ApiClient.TitleLadderRung r = row?.rung;
            // Only a bound rung that is painted owned and not already worn.
            if (r == null || !row.owned || r.active) return;   // unowned rungs have no Set Active button
            // The equip request is keyed by item_id, so a rung without a positive id cannot be
            // sent.
            if (r.item_id <= 0) { SetMsg(I18n.Tr("This rung has no shop row on the server, so it cannot be worn."), C_WARN); return; }
            if (devBoard != null) { Plugin.Log.LogInfo("[LADDER] local board: equip of " + r.sku + " not sent"); return; }
            string steamId = LocalId;
            if (steamId == null) { SetMsg(I18n.Tr("No Steam account resolved yet."), C_WARN); return; }

            // Same ten-second in-flight guard as the buy path, tracked separately so a buy and an
            // equip can run at once.
            if (equipInFlight && (Time.realtimeSinceStartup - equipAt) < DROP_BAR) return;
            equipInFlight = true;
            equipAt = Time.realtimeSinceStartup;
            SetMsg(I18n.TrF("Putting on {0}...", LadderName(r.name)), C_LABEL);

            // The name is captured now, because the row may be rebound to another rung before the
            // callback runs.
            string wanted = r.name;
            ApiClient.SetActiveTitle(steamId, r.item_id, (ok, resp) =>
            {
                equipInFlight = false;
                if (ok)
                {
                    SetMsg(I18n.TrF("{0} is now your title.", LadderName(wanted)), C_OK);
                    var id = LocalId;
                    // A refetch is needed because the active flags on every rung of the ladder
                    // change with one equip.
                    if (id != null) ApiClient.FetchTitleLadders(id, bypassCooldown: true); // refresh held/active
                }
                else
                    SetMsg(I18n.Tr("The server refused the title change."), C_WARN);
                try { NativeUI.MarkDirty(); } catch { }
            });
        }

        // ---- helpers ----

        // Server names translate through the key Title Display already ships.
        private static string LadderName(string serverName)
        {
            if (string.IsNullOrEmpty(serverName)) return serverName;
            // If translation throws, the raw server name is shown instead.
            try { return I18n.Tr(serverName); } catch { return serverName; }
        }

        private static string TierNames(ApiClient.TitleLadderLine ln, int tier)
        {
            string s = "";
            for (int i = 0; i < ln.rungs.Count; i++)
            {
                ApiClient.TitleLadderRung r = ln.rungs[i];
                if (r == null || r.tier != tier || string.IsNullOrEmpty(r.name)) continue;
                // Joins every named rung at that tier with " / ". It returns an empty string when
                // none is found, and ProgressText then leaves the name out.
                s += (s.Length > 0 ? " / " : "") + LadderName(r.name);
            }
            return s;
        }

        private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        // The message line: kept for the dropdown, mirrored to the shop status.
        private static void SetMsgRaw(string s)
        {
            lastMsg = s;
            try { NativeUI.SetShopStatus(s ?? ""); } catch { }
            // The message is written to both the shop status and the dropdown line, so the player
            // sees it whether or not a ladder is open.
            if (dropMsg != null) UIFactory.SetTextRaw(dropMsg, s ?? "");
            try { NativeUI.MarkDirty(); } catch { }
        }

        private static void SetMsg(string s, Color c)
        {
            // Empty or null text is passed through unwrapped, so clearing the message does not
            // leave an empty colour tag.
            SetMsgRaw(string.IsNullOrEmpty(s) ? s : "<color=" + Hex(c) + ">" + s + "</color>");
        }

        // ---- painting ----

        // Plans the section for the current board: which ladders get a section
        // row and which SKUs the shop folds away from its ordinary rows.  Logs
        // the outcome once per change.
        internal static HashSet<string> PlanShopSection()
        {
            ApiClient.TitleLadders b = Board;
            List<string> lines = null;
            List<IList<string>> rungsPerLine = null;
            if (b != null)
            {
                lines = new List<string>(b.lines.Count);
                rungsPerLine = new List<IList<string>>(b.lines.Count);
                for (int i = 0; i < b.lines.Count; i++)
                {
                    ApiClient.TitleLadderLine ln = b.lines[i];
                    // Null lines are still added, as null entries, so plan indices match b.lines
                    // indices, which PaintShopEntries relies on.
                    lines.Add(ln?.line);
                    var skus = new List<string>();
                    if (ln != null)
                        for (int j = 0; j < ln.rungs.Count; j++)
                            if (ln.rungs[j] != null) skus.Add(ln.rungs[j].sku);
                    rungsPerLine.Add(skus);
                }
            }
            // The plan is stored, and both ShopSectionRows and PaintShopEntries read it. This must
            // run before those in a shop pass.
            plan = TitleLadderRules.PlanSection(lines, rungsPerLine, entries.Count);
            // The summary holds counts only, so it changes only when the plan's shape changes, not
            // on every repaint.
            string sig = $"answer={(b == null ? -1 : b.lines.Count)} rendered={plan.Lines.Count} folded={plan.Folded.Count} unrendered={plan.Unrendered} repeats={plan.Repeats} board={(devBoard != null ? "local" : (b != null ? "server" : "none"))}";
            if (sig != planSig)
            {
                planSig = sig;
                Plugin.Log.LogInfo("[LADDER] shop section: " + sig);
                if (plan.Unrendered > 0)
                    Plugin.Log.LogWarning($"[LADDER] {plan.Unrendered} ladder(s) past the {entries.Count}-entry pool keep their ordinary rows (raise MAX_LINES)");
            }
            // The caller hides these SKUs from the ordinary shop rows, so each ladder rung appears
            // in only one place.
            return plan.Folded;
        }

        // Rows this section adds to the shop: rendered plan rows + the sub
        // header + the dropdown when open, or the note row when there is no
        // board yet.
        internal static int ShopSectionRows
        {
            get
            {
                int shown = plan != null ? plan.Lines.Count : 0;
                // With ladders shown: one row per ladder, plus the header, plus one for the open
                // dropdown. For example, 3 ladders with one open gives 5.
                if (shown > 0) return shown + 1 + (openLine != null ? 1 : 0);
                // With no ladders shown, only the note row can count, and only when NoteText would
                // produce text.
                return NoteText(Board) != null && noteRow != null ? 1 : 0;
            }
        }

        // Only shown while there is no answer yet and an account is known, so
        // an accountless client leaves no layout footprint.
        private static string NoteText(ApiClient.TitleLadders b)
        {
            // Any board, even one with no lines, suppresses the note.
            if (b != null) return null;
            if (LocalId == null) return null;
            return EmptyText();
        }

        internal static int PaintShopEntries(bool show, int sibling, int? balance)
        {
            // The balance is stored before anything else so decisions made later from clicks use
            // this paint's balance.
            lastBalance = balance;
            bool openVisible = false;
            try
            {
                ApiClient.TitleLadders b = Board;
                // Fetches again only while there is no board and no recorded error. After an
                // error, the note shows the error instead of retrying on every paint.
                if (b == null && ApiClient.TitleLaddersError == null && LocalId != null && devBoard == null)
                    ApiClient.FetchTitleLadders(LocalId);

                // The section only renders the ladders the shop-relative plan
                // renders; past the pool capacity (MAX_LINES) a ladder keeps
                // its ordinary rows.
                string noteText = show ? NoteText(b) : null;
                if (noteRow != null)
                {
                    noteRow.SetActive(noteText != null);
                    if (noteText != null)
                    {
                        // sibling is advanced for every revealed row so the section stacks in
                        // order. The final value is returned for the caller's next rows.
                        noteRow.transform.SetSiblingIndex(sibling++);
                        UIFactory.SetText(txtNote, noteText);
                    }
                }

                // b is checked as well, because plan indices are only valid against a board that
                // exists.
                int linesShown = plan != null && b != null ? plan.Lines.Count : 0;
                if (subHeader != null)
                {
                    bool subShow = show && linesShown > 0;
                    subHeader.SetActive(subShow);
                    if (subShow) subHeader.transform.SetSiblingIndex(sibling++);
                }

                // The open ladder is gone from the board (or the section is
                // hidden): close it rather than leaking a stale ladder.
                if (openLine != null && !(show && FindLine(b, openLine) != null))
                    openLine = null;

                for (int i = 0; i < entries.Count; i++)
                {
                    Entry entry = entries[i];
                    if (entry == null || entry.root == null) continue;
                    // Pool slots past the plan's count get -1 and are hidden and unbound, so a
                    // stale click finds no line.
                    int lineIdx = i < linesShown ? plan.Lines[i] : -1;
                    // Guards against a plan computed for a different board than the one being
                    // painted now.
                    if (!show || lineIdx < 0 || lineIdx >= b.lines.Count || b.lines[lineIdx] == null)
                    {
                        entry.line = null;
                        entry.enabled = false;
                        entry.root.SetActive(false);
                        continue;
                    }

                    ApiClient.TitleLadderLine ln = b.lines[lineIdx];
                    entry.line = ln.line;
                    entry.root.SetActive(true);
                    entry.root.transform.SetSiblingIndex(sibling++);
                    PaintEntry(entry, ln);

                    // Dropdown, right after this entry
                    if (drop != null && ln.line == openLine)
                    {
                        // The drop is moved to the sibling index just after its ladder's row, so
                        // it opens beneath that row.
                        drop.SetActive(true);
                        drop.transform.SetSiblingIndex(sibling++);
                        PaintDrop(ln);
                        openVisible = true;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LADDER] section paint failed: " + e.Message); }

            // Runs outside the try so that a failed paint still hides the drop when no ladder was
            // painted open.
            try { if (drop != null && !openVisible) drop.SetActive(false); } catch { }
            return sibling;
        }

        private static void PaintEntry(Entry e, ApiClient.TitleLadderLine ln)
        {
            TitleLadderRules.Decision d = DecideFor(ln, out List<TitleLadderRules.Rung> rungs, out _);
            // held can be null even when something is held, if the rung at that index is null on
            // the board. The code then reads as not started.
            int heldIdx = TitleLadderRules.HeldRungIndex(rungs, d.Held);
            ApiClient.TitleLadderRung held = heldIdx >= 0 && heldIdx < ln.rungs.Count ? ln.rungs[heldIdx] : null;
            bool isOpen = ln.line == openLine;
            // The held rung's colour tints the ladder's name.
            string col = held != null ? NativeUI.ReadableNameColor(held.preview_color) : Hex(C_DIM);

            // Parent row: title, open/close hint, action button
            int max = ln.max_tier;
            // The tier count shown is the larger of max_tier and the highest rung tier, so a board
            // with a low max_tier still counts every rung.
            for (int i = 0; i < rungs.Count; i++) if (rungs[i].Tier > max) max = rungs[i].Tier;
            string click = isOpen ? I18n.Tr("click to close") : I18n.TrF("{0} tiers - click to see them all", max);
            UIFactory.SetTextRaw(e.txtName, "<color=" + col + ">" + LadderName(ln.name ?? ln.line) + "</color>  <color=#888>(" + click + ")</color>");

            string heldLine = held != null ? I18n.TrF("Current tier: {0} - {1}", d.Held, LadderName(held.name)) : I18n.Tr("Not started");
            string hint = d.Label == TitleLadderRules.Label.Maxed ? I18n.Tr("Top of the ladder.") : ReasonText(d, ln.unit);
            UIFactory.SetTextRaw(e.txtDesc, string.IsNullOrEmpty(hint) ? heldLine : heldLine + "  -  " + hint);
            // A maxed ladder keeps the bright label colour even though its action is disabled.
            UIFactory.SetColor(e.txtDesc, (d.Enabled || d.Label == TitleLadderRules.Label.Maxed) ? C_LABEL : C_DIM);

            // The price lives here: the action button sits at the far right.
            if (d.Label == TitleLadderRules.Label.Maxed || d.Reason == TitleLadderRules.Reason.NoRungs) UIFactory.SetTextRaw(e.txtPrice, "");
            else if (d.Reason == TitleLadderRules.Reason.EarnedByPlay) { UIFactory.SetTextRaw(e.txtPrice, $"{ln.games}/{d.Threshold}"); UIFactory.SetColor(e.txtPrice, C_LABEL); }
            else { UIFactory.SetTextRaw(e.txtPrice, $"{d.Price}g"); UIFactory.SetColor(e.txtPrice, d.Enabled ? C_GOLD : C_DIM); }

            // An opened ladder's row takes its held rung's colour, dimmed, so
            // the row and its dropdown read as one unit.
            UIFactory.SetImageColor(e.root, isOpen ? Dimmed(RungColor(held), 0.35f) : C_PANEL);

            PaintAction(e.btn, e.btnTxt, d);

            // Written after painting so the row click guard matches the button's painted
            // interactable state.
            e.enabled = d.Enabled;
            // Decision components only, never the target sku.
            string sig = $"held={d.Held} next={d.NextTier} label={d.Label} enabled={d.Enabled} reason={d.Reason} price={d.Price}";
            if (sig != e.sig) { e.sig = sig; Plugin.Log.LogInfo("[LADDER] entry " + ln.line + ": " + sig); }
        }

        private static void PaintAction(GameObject btn, object txt, TitleLadderRules.Decision d)
        {
            if (btn == null) return;
            UIFactory.SetText(txt, ActionLabel(d));
            UIFactory.SetColor(txt, d.Enabled ? C_WHITE : C_BUY_OFF_TXT);
            UIFactory.SetBold(txt, true);
            UIFactory.SetImageColor(btn, d.Enabled ? C_BUY : C_BUY_OFF);
            // The visual state and the interactable state are set together, so a disabled-looking
            // button cannot be clicked through to a buy.
            NativeUI.SetButtonInteractable(btn, d.Enabled);
        }

        // ---- text ----

        private static string EmptyText()
        {
            switch (ApiClient.TitleLaddersError)
            {
                // A null error means the request is still pending. Unrecognised codes read as
                // unreachable.
                case null: return I18n.Tr("Loading...");
                case "route": return I18n.Tr("Ladders unavailable: this server does not serve the ladder route yet.");
                case "empty": return I18n.Tr("No ladder yet - buy a title line in the Shop to start one.");
                case "parse": return I18n.Tr("Ladders unavailable: the server's answer could not be read.");
                default: return I18n.Tr("Ladders unavailable: the server could not be reached.");
            }
        }

        // ---- dropdown ----

        private static void PaintDrop(ApiClient.TitleLadderLine ln)
        {
            TitleLadderRules.Decision d = DecideFor(ln, out List<TitleLadderRules.Rung> rungs, out Dictionary<string, int> listing);
            UIFactory.SetTextRaw(dropCond, (string.IsNullOrEmpty(ln.condition) ? I18n.Tr("Wear it and finish ranked series") : LadderName(ln.condition)) + "   <color=#888>" + I18n.Tr("(only the ladder you are wearing counts)") + "</color>");
            UIFactory.SetTextRaw(dropProgress, ProgressText(ln, d));
            UIFactory.SetColor(dropProgress, d.Held > 0 ? (d.NextTier == 0 ? C_GOLD : C_LABEL) : C_DIM);
            // The fill comes from the same decision as the progress text, so the bar and text
            // agree.
            UIFactory.SetFill(dropFill, TitleLadderRules.Progress(rungs, ln.games, d));

            // Rungs ordered by tier, then by server order; capped at MAX_RUNGS.
            List<int> order = new List<int>(ln.rungs.Count);
            for (int i = 0; i < ln.rungs.Count; i++)
                if (ln.rungs[i] != null) order.Add(i);
            // Sorted by tier, and rungs with the same tier keep their server order through the
            // index tiebreak, so the sort is stable.
            order.Sort((a, b) => ln.rungs[a].tier != ln.rungs[b].tier
                ? ln.rungs[a].tier.CompareTo(ln.rungs[b].tier) : a.CompareTo(b));
            if (order.Count > MAX_RUNGS)
                Plugin.Log.LogWarning($"[LADDER] {ln.line}: {order.Count} rungs for {MAX_RUNGS} dropdown rows (raise MAX_RUNGS)");

            List<string> states = new List<string>();
            int shown = 0;
            for (int i = 0; i < MAX_RUNGS; i++)
            {
                TierRow row = dropRows[i];
                if (row == null) continue;
                // Unused slots are unbound as well as hidden, so a stale Set Active click on them
                // returns early.
                if (i >= order.Count) { row.rung = null; row.owned = false; row.root.SetActive(false); continue; }
                int ri = order[i];
                ApiClient.TitleLadderRung r = ln.rungs[ri];
                // rungs is indexed by the raw board index ri, which works because RulesRungs keeps
                // one entry per board rung.
                TitleLadderRules.Rung rr = rungs[ri];
                TitleLadderRules.TierState state = TitleLadderRules.StateOf(rr, d.Held, d.NextTier);
                states.Add(state.ToString());
                row.rung = r;
                row.owned = rr.Owned;
                row.root.SetActive(true);
                shown++;

                PaintTierRow(row, r, rr, state, listing, ln.unit);
            }

            UIFactory.SetTextRaw(dropMsg, lastMsg ?? "");

            // Sized to the row count, so the layout has no spare height to
            // hand the drop.
            UIFactory.SetPrefH(drop, 94 + (shown * DROP_ROW) + DROP_PAD);

            string sig = $"line={ln.line} unit={ln.unit ?? "series"} tiers={order.Count} held={d.Held} next={d.NextTier} count={ln.games} threshold={d.Threshold} rows={string.Join(",", states.ToArray())}";
            if (sig != dropSig) { dropSig = sig; Plugin.Log.LogInfo("[LADDER] dropdown: " + sig); }
        }

        private static void PaintTierRow(TierRow row, ApiClient.TitleLadderRung r,
            TitleLadderRules.Rung rr, TitleLadderRules.TierState state,
            Dictionary<string, int> listing, string unit)
        {
            UIFactory.SetTextRaw(row.txtTier, I18n.TrF("Tier {0}", r.tier));
            Color rc = RungColor(r);
            UIFactory.SetText(row.txtName, r.name ?? r.sku);
            // Unowned rungs are greyed. Owned ones show their tier colour lifted 35% toward white.
            UIFactory.SetColor(row.txtName, rr.Owned ? Color.Lerp(rc, Color.white, 0.35f) : C_DIM);
            // Price reads the same catalogue the buy path does (what is on sale
            // right now); threshold-earned rungs show no price.
            if (r.price > 0)
            {
                // The catalogue price is preferred over the board price, and it falls back to the
                // board price when the SKU is not listed.
                UIFactory.SetTextRaw(row.txtReq, $"{(listing != null && r.sku != null && listing.TryGetValue(r.sku, out int p) ? p : r.price)}g");
                UIFactory.SetColor(row.txtReq, rr.Owned ? C_DIM : C_GOLD);
            }
            else
            {
                UIFactory.SetTextRaw(row.txtReq, I18n.TrF("Earned at {0}", UnitCount(unit, r.threshold)));
                UIFactory.SetColor(row.txtReq, rr.Owned ? C_DIM : C_LABEL);
            }

            string stateText;
            Color stateCol;
            switch (state)
            {
                case TitleLadderRules.TierState.Current: stateText = I18n.Tr("Current tier"); stateCol = C_GOLD; break;
                case TitleLadderRules.TierState.Owned: stateText = I18n.Tr("Owned"); stateCol = C_OK; break;
                case TitleLadderRules.TierState.Next: stateText = I18n.Tr("Next tier"); stateCol = C_WHITE; break;
                default: stateText = I18n.Tr("Locked"); stateCol = C_DIM; break;
            }
            UIFactory.SetTextRaw(row.txtState, stateText);
            UIFactory.SetColor(row.txtState, stateCol);
            // Locked rows are tinted with their own tier colour at 45%, so players can preview a
            // tier's colour before owning it.
            UIFactory.SetImageColor(row.root, state == TitleLadderRules.TierState.Locked ? Dimmed(rc, 0.45f) : C_CARD);

            // "Set Active" only on owned rungs; the worn rung reads "In use".
            // Ownership is the painted binding (server flag OR catalogue).
            bool showWear = rr.Owned;
            row.wearBtn.SetActive(showWear);
            if (showWear)
            {
                // The worn rung shows "In use" but is not clickable. An owned rung without an item
                // id shows a disabled Set Active.
                bool canWear = !r.active && r.item_id > 0;
                UIFactory.SetText(row.wearTxt, r.active ? I18n.Tr("In use") : I18n.Tr("Set Active"));
                UIFactory.SetImageColor(row.wearBtn, r.active ? C_WORN : (canWear ? C_WEAR : C_BUY_OFF));
                UIFactory.SetColor(row.wearTxt, (r.active || canWear) ? C_WHITE : C_BUY_OFF_TXT);
                NativeUI.SetButtonInteractable(row.wearBtn, canWear);
            }
        }

        private static string ProgressText(ApiClient.TitleLadderLine ln, TitleLadderRules.Decision d)
        {
            if (d.Held <= 0)
            {
                ApiClient.TitleLadderRung lowest = null;
                for (int i = 0; i < ln.rungs.Count; i++)
                    if (ln.rungs[i] != null && ln.rungs[i].tier <= 1) { lowest = ln.rungs[i]; break; }
                return lowest != null
                    ? I18n.TrF("Not started - buy {0} in the Shop to begin this ladder.", LadderName(lowest.name))
                    : I18n.Tr("Not started.");
            }
            string peak = ln.has_streak ? ("   " + I18n.TrF("Current run: {0}", ln.streak)) : "";
            // NextTier 0 means no next tier, which reads as the top of the ladder.
            if (d.NextTier == 0) return I18n.TrF("{0} - top of the ladder.", UnitCount(ln.unit, ln.games)) + peak;
            string next = TierNames(ln, d.NextTier);
            // For streak ladders the count is the best run, and the current run is appended
            // separately when has_streak is set.
            string count = ln.unit == "streak" ? I18n.TrF("Best run: {0}", ln.games) : ln.games.ToString();
            return (string.IsNullOrEmpty(next)
                ? I18n.TrF("{0} of {1} - {2} to go.", count, UnitCount(ln.unit, d.Threshold), d.SeriesToGo)
                : I18n.TrF("{0} of {1} to {2} - {3} to go.", count, UnitCount(ln.unit, d.Threshold), next, d.SeriesToGo)) + peak;
        }

        // ---- harness ----

        /// <summary>
        /// Smoke harness seams:
        /// "fixture" installs the bench fixture as a LOCAL board (no HTTP, active
        /// flags untouched), "ladder:&lt;line&gt;" opens that ladder, "close" closes it,
        /// "live" drops the local board.
        /// </summary>
        internal static void DevDirective(string directive)
        {
            try
            {
                string d = (directive ?? "").Trim();
                if (d.Length == 0) return;
                // Splits at the first ':' only, so the argument can itself contain colons.
                int sep = d.IndexOf(':');
                string verb = (sep < 0 ? d : d.Substring(0, sep)).Trim().ToLowerInvariant();
                string arg = sep < 0 ? "" : d.Substring(sep + 1).Trim();
                if (verb == "fixture")
                {
                    string path = Path.Combine(Paths.ConfigPath, "scr-ladder-fixture.json");
                    if (!File.Exists(path)) { Plugin.Log.LogWarning("[LADDER] dev: no fixture at " + Path.GetFileName(path)); return; }
                    ApiClient.TitleLadders f = ApiClient.ParseTitleLadders(File.ReadAllText(path));
                    if (f == null) { Plugin.Log.LogWarning("[LADDER] dev: the fixture did not parse"); return; }
                    // Collapses before swapping boards, so an open ladder id from the old board
                    // does not carry over.
                    CollapseDropdown();
                    devBoard = f;
                    Plugin.Log.LogInfo("[LADDER] dev: local board loaded, " + f.lines.Count + " lines");
                    // Opens the named ladder on the newly loaded board in the same directive.
                    if (arg.Length > 0) OpenDropdown(arg);
                }
                else if (verb == "ladder") OpenDropdown(arg);
                else if (verb == "close") CollapseDropdown();
                else if (verb == "live") { CollapseDropdown(); devBoard = null; Plugin.Log.LogInfo("[LADDER] dev: local board dropped"); }
                else Plugin.Log.LogWarning("[LADDER] dev: unknown directive " + verb);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LADDER] dev directive failed: " + e.Message); }
            try { NativeUI.MarkDirty(); } catch { }
        }

        private static void OpenDropdown(string lineId)
        {
            if (FindLine(Board, lineId) == null)
            {
                Plugin.Log.LogWarning("[LADDER] dev: no line " + lineId + " on the board");
                return;
            }
            // Does nothing when the ladder is already open. A plain toggle would close it.
            if (openLine != lineId) ToggleDropdown(lineId);
        }
    }
}
