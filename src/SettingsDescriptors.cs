/*
 * Holds a static catalogue of settings rows and the lookups that turn a row key into its text, its
 * default and its reset action. Each row in All records the row's kind, sub-tab, row group, help
 * target, how its recommendation is shown, and whether it stores a value or joins the bulk reset.
 * SettingsDescriptors maps a key to translated reason, help, when-to-press and exclusion text, and
 * a sub-tab id to its label. SettingsDescriptorWriters supplies the executable side: the writer
 * call that resets a key, the recommended operand, and labels that must be computed at runtime.
 * Each of these keeps its own key list, so adding a row means updating every switch that should
 * cover it.
 */
using System;
using UnityEngine;

namespace CompetitiveRounds
{
    /// <summary>
    /// One immutable record per settings row; the lookups in SettingsDescriptors and
    /// SettingsDescriptorWriters are keyed by Key, so these fields only say which of them applies
    /// to a row.
    /// </summary>
    internal sealed class SettingsDescriptor
    {
        /// <summary>
        /// Unique identifier matched with ordinal string equality by Find and by every switch in
        /// this file; no two entries in All share a key.
        /// </summary>
        internal readonly string Key;
        // SWITCH, DROPDOWN, SEGMENTED, SLIDER, DESTRUCTIVE, ACTION, DISCLOSURE.
        internal readonly string Kind;
        /// <summary>
        /// Sub-tab id. Its display text comes from SubTabLabelTr; the entries use privacy, visuals,
        /// ingame, chatmail, langmenus, perf and sound, and none uses controls.
        /// </summary>
        internal readonly string Home;
        /// <summary>
        /// Equals Key in every entry except the three delete buttons SDBtn, SDCBtn and SDXBtn,
        /// which all carry "SDR" and so belong to one shared row group.
        /// </summary>
        internal readonly string RowGroup;
        /// <summary>
        /// In every entry this is RowGroup followed by "_q". As a result, the three delete buttons
        /// point at the one help target "SDR_q".
        /// </summary>
        internal readonly string HelpTargetId;
        /// <summary>
        /// One of painted_literal, painted_runtime, painted_after_change or when_to_press. It
        /// decides whether RecValue holds the shown text or whether RenderExpression or
        /// WhenToPressTr supplies it.
        /// </summary>
        internal readonly string RecKind;
        /// <summary>
        /// Untranslated display text, not the stored operand. For example, SMenuMus shows "Default"
        /// while its operand is "vanilla", and SDateFmt shows "Month/Day/Year (US)" for "MDY". It
        /// is null for every painted_runtime row. For when_to_press rows it repeats the source
        /// string that WhenToPressTr translates.
        /// </summary>
        internal readonly string RecValue;
        /// <summary>
        /// True for exactly the keys that InvokeReset handles. Every key with false has a reason in
        /// ExclusionReasonTr, so a row should move between the two switches when this flag changes.
        /// </summary>
        internal readonly bool BulkReset;
        /// <summary>
        /// False for the eight button and disclosure rows. RecommendedOperand returns null for
        /// those rows and a value for every row with true.
        /// </summary>
        internal readonly bool StoresValue;

        /// <summary>
        /// The two bools come fourth and fifth, ahead of rowGroup. This differs from the field
        /// order, so a new entry must follow the parameter order or the string arguments will shift
        /// into the wrong fields.
        /// </summary>
        internal SettingsDescriptor(string key, string kind, string home, bool bulkReset, bool storesValue,
            string rowGroup, string helpTargetId, string recKind, string recValue)
        {
            Key = key; Kind = kind; Home = home; BulkReset = bulkReset; StoresValue = storesValue;
            RowGroup = rowGroup; HelpTargetId = helpTargetId; RecKind = recKind; RecValue = recValue;
        }
    }

    /// <summary>
    /// Read-only catalogue and the translated text lookups. Each text method builds its string
    /// through I18n.Tr on every call, so the result follows the language active at call time.
    /// </summary>
    internal static class SettingsDescriptors
    {
        /// <summary>
        /// Sixty rows sorted by ordinal key order, with upper-case letters before lower-case, which
        /// is why SPColor precedes SPcAnn. Find scans linearly, so lookup does not depend on this
        /// order. The readonly modifier fixes only the array reference, not its elements.
        /// </summary>
        internal static readonly SettingsDescriptor[] All = new SettingsDescriptor[]
        {
            new SettingsDescriptor("SAllowSpec", "SWITCH", "privacy", false, true, "SAllowSpec", "SAllowSpec_q", "painted_literal", "ON"),
            new SettingsDescriptor("SAnimCos", "SWITCH", "visuals", true, true, "SAnimCos", "SAnimCos_q", "painted_literal", "ON"),
            new SettingsDescriptor("SAppOff", "SWITCH", "privacy", false, true, "SAppOff", "SAppOff_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SAutoLog", "SWITCH", "privacy", false, true, "SAutoLog", "SAutoLog_q", "painted_literal", "ON"),
            new SettingsDescriptor("SAvAuto", "SWITCH", "visuals", false, true, "SAvAuto", "SAvAuto_q", "painted_literal", "ON"),
            new SettingsDescriptor("SAvMod", "DROPDOWN", "visuals", false, true, "SAvMod", "SAvMod_q", "painted_runtime", null),
            new SettingsDescriptor("SAvVan", "DROPDOWN", "visuals", false, true, "SAvVan", "SAvVan_q", "painted_runtime", null),
            new SettingsDescriptor("SBlkDbg", "SWITCH", "ingame", true, true, "SBlkDbg", "SBlkDbg_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SBloom", "SEGMENTED", "visuals", true, true, "SBloom", "SBloom_q", "painted_runtime", null),
            new SettingsDescriptor("SCT", "SWITCH", "privacy", false, true, "SCT", "SCT_q", "painted_after_change", "Granted"),
            new SettingsDescriptor("SChatTtl", "SLIDER", "chatmail", true, true, "SChatTtl", "SChatTtl_q", "painted_runtime", null),
            new SettingsDescriptor("SChromAb", "SWITCH", "visuals", true, true, "SChromAb", "SChromAb_q", "painted_literal", "ON"),
            new SettingsDescriptor("SCursor", "DROPDOWN", "visuals", true, true, "SCursor", "SCursor_q", "painted_runtime", null),
            new SettingsDescriptor("SDBtn", "DESTRUCTIVE", "privacy", false, false, "SDR", "SDR_q", "when_to_press", "only to leave for good"),
            new SettingsDescriptor("SDCBtn", "DESTRUCTIVE", "privacy", false, false, "SDR", "SDR_q", "when_to_press", "only after reading the armed warning"),
            new SettingsDescriptor("SDXBtn", "DESTRUCTIVE", "privacy", false, false, "SDR", "SDR_q", "when_to_press", "whenever you armed it by accident"),
            new SettingsDescriptor("SDateFmt", "DROPDOWN", "langmenus", false, true, "SDateFmt", "SDateFmt_q", "painted_literal", "Month/Day/Year (US)"),
            new SettingsDescriptor("SDeepIdle", "SWITCH", "perf", true, true, "SDeepIdle", "SDeepIdle_q", "painted_literal", "ON"),
            new SettingsDescriptor("SDmgNum", "SEGMENTED", "ingame", true, true, "SDmgNum", "SDmgNum_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SEBtn", "ACTION", "ingame", false, false, "SEBtn", "SEBtn_q", "when_to_press", "when the game thinks you are still queued"),
            new SettingsDescriptor("SFPS", "SWITCH", "perf", true, true, "SFPS", "SFPS_q", "painted_literal", "ON"),
            new SettingsDescriptor("SFPSCap", "SWITCH", "perf", true, true, "SFPSCap", "SFPSCap_q", "painted_literal", "ON"),
            new SettingsDescriptor("SHeavyFont", "SWITCH", "langmenus", true, true, "SHeavyFont", "SHeavyFont_q", "painted_literal", "ON"),
            new SettingsDescriptor("SHpPrec", "SEGMENTED", "ingame", true, true, "SHpPrec", "SHpPrec_q", "painted_literal", "ROUNDED"),
            new SettingsDescriptor("SIgChat", "SEGMENTED", "chatmail", true, true, "SIgChat", "SIgChat_q", "painted_literal", "ON"),
            new SettingsDescriptor("SInactiveLb", "SWITCH", "langmenus", true, true, "SInactiveLb", "SInactiveLb_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SInfoOpen", "ACTION", "langmenus", false, false, "SInfoOpen", "SInfoOpen_q", "when_to_press", "before asking in Discord"),
            new SettingsDescriptor("SInpOv", "SWITCH", "ingame", true, true, "SInpOv", "SInpOv_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SLagNotice", "SWITCH", "ingame", true, true, "SLagNotice", "SLagNotice_q", "painted_literal", "ON"),
            new SettingsDescriptor("SLang", "DROPDOWN", "langmenus", false, true, "SLang", "SLang_q", "painted_runtime", null),
            new SettingsDescriptor("SLight", "SWITCH", "visuals", true, true, "SLight", "SLight_q", "painted_literal", "ON"),
            new SettingsDescriptor("SMailBlocked", "DISCLOSURE", "chatmail", false, false, "SMailBlocked", "SMailBlocked_q", "when_to_press", "when you want to unblock someone"),
            new SettingsDescriptor("SMailFrom", "DROPDOWN", "chatmail", false, true, "SMailFrom", "SMailFrom_q", "painted_literal", "Everyone"),
            new SettingsDescriptor("SMailRelay", "SWITCH", "chatmail", false, true, "SMailRelay", "SMailRelay_q", "painted_literal", "On"),
            new SettingsDescriptor("SMenuMus", "SEGMENTED", "sound", true, true, "SMenuMus", "SMenuMus_q", "painted_literal", "Default"),
            new SettingsDescriptor("SMusCredit", "SWITCH", "sound", true, true, "SMusCredit", "SMusCredit_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SMuteBg", "SWITCH", "sound", true, true, "SMuteBg", "SMuteBg_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SNT", "SWITCH", "chatmail", true, true, "SNT", "SNT_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPColor", "SWITCH", "visuals", true, true, "SPColor", "SPColor_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPcAnn", "SWITCH", "privacy", false, true, "SPcAnn", "SPcAnn_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPcDnc", "DROPDOWN", "privacy", false, true, "SPcDnc", "SPcDnc_q", "painted_runtime", null),
            new SettingsDescriptor("SPcPre", "DROPDOWN", "privacy", false, true, "SPcPre", "SPcPre_q", "painted_runtime", null),
            new SettingsDescriptor("SPcPub", "SWITCH", "privacy", false, true, "SPcPub", "SPcPub_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPcTrd", "SWITCH", "privacy", false, true, "SPcTrd", "SPcTrd_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerfH", "DISCLOSURE", "perf", false, false, "SPerfH", "SPerfH_q", "when_to_press", "when the count beside it is not 7/7"),
            new SettingsDescriptor("SPerf_BulletCap", "SWITCH", "perf", true, true, "SPerf_BulletCap", "SPerf_BulletCap_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_EdgeBn", "SWITCH", "perf", true, true, "SPerf_EdgeBn", "SPerf_EdgeBn_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_HitSnd", "SWITCH", "perf", true, true, "SPerf_HitSnd", "SPerf_HitSnd_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_Master", "SWITCH", "perf", true, true, "SPerf_Master", "SPerf_Master_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_Menu", "SWITCH", "perf", true, true, "SPerf_Menu", "SPerf_Menu_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_OOB", "SWITCH", "perf", true, true, "SPerf_OOB", "SPerf_OOB_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SPerf_PoolInit", "SWITCH", "perf", true, true, "SPerf_PoolInit", "SPerf_PoolInit_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPerf_Stun", "SWITCH", "perf", true, true, "SPerf_Stun", "SPerf_Stun_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPing", "SWITCH", "ingame", true, true, "SPing", "SPing_q", "painted_literal", "ON"),
            new SettingsDescriptor("SPortal", "ACTION", "langmenus", false, false, "SPortal", "SPortal_q", "when_to_press", "when you want to help translate the mod"),
            new SettingsDescriptor("SPrefSC", "SWITCH", "ingame", false, true, "SPrefSC", "SPrefSC_q", "painted_literal", "OFF"),
            new SettingsDescriptor("SShad", "SWITCH", "visuals", true, true, "SShad", "SShad_q", "painted_literal", "ON"),
            new SettingsDescriptor("SShake", "SEGMENTED", "visuals", true, true, "SShake", "SShake_q", "painted_runtime", null),
            new SettingsDescriptor("SShowDc", "SWITCH", "privacy", false, true, "SShowDc", "SShowDc_q", "painted_literal", "OFF"),
            new SettingsDescriptor("STrail", "SWITCH", "visuals", true, true, "STrail", "STrail_q", "painted_literal", "ON"),
        };

        /// <summary>
        /// Linear search over All that returns the first descriptor whose Key equals the argument.
        /// </summary>
        internal static SettingsDescriptor Find(string key)
        {
            // With sixty entries a plain scan is enough. The comparison is ordinal and
            // case-sensitive, so "spcann" does not match "SPcAnn".
            foreach (var d in All)
                if (d.Key == key)
                    return d;
            // Reached for unknown keys and for a null key, because every Key is a non-null
            // literal; callers must handle null.
            return null;
        }

        // The recommendation reason per key; null for unknown keys.
        internal static string ReasonTr(string key)
        {
            // Each case passes an English source string to I18n.Tr, so the string itself is the
            // translation lookup; editing the wording changes which translation is found.
            switch (key)
            {
                case "SAllowSpec": return I18n.Tr("turning it off also removes spectators already watching");
                case "SAnimCos": return I18n.Tr("turn it off on a weak GPU; nothing is hidden");
                case "SAppOff": return I18n.Tr("it only hides you from Home lists; it does not hide matches");
                case "SAutoLog": return I18n.Tr("sends the same logs the report form sends without you filing one; worth turning on if you have ever filed a report");
                case "SAvAuto": return I18n.Tr("keeps a modded avatar out of games where it renders with holes");
                case "SAvMod": return I18n.Tr("any preset; this is the one you wear everywhere else");
                case "SAvVan": return I18n.Tr("only presets an unmodded opponent's own loader can resolve are visible to them");
                case "SBlkDbg": return I18n.Tr("a debugging overlay, not a HUD");
                case "SBloom": return I18n.Tr("painted-in glow stays whatever you pick");
                case "SCT": return I18n.Tr("ranked is disabled until you grant it; revoking it again turns ranked back off");
                // The 25-second default named here is the same 25f that InvokeReset writes and
                // RecommendedOperand returns for SChatTtl.
                case "SChatTtl": return I18n.Tr("the shipped default; 0 is a mode rather than a short timer, because chat then never appears in game");
                case "SChromAb": return I18n.Tr("off is crisper and slightly faster");
                case "SCursor": return I18n.Tr("it combines with an equipped cursor colour");
                case "SDBtn": return I18n.Tr("it deletes your rating, history and collection, and there is no undo");
                case "SDCBtn": return I18n.Tr("this is the press that performs the deletion");
                case "SDXBtn": return I18n.Tr("cancelling costs nothing and re-arms cleanly");
                case "SDateFmt": return I18n.Tr("the shipped default; menus only, never match data, so switch to the order you read fastest");
                case "SDeepIdle": return I18n.Tr("never active in a room or on match-found");
                case "SDmgNum": return I18n.Tr("Extra motion over the fight. Turn it on when you want to read exactly what a trade cost.");
                case "SEBtn": return I18n.Tr("it leaves every queue at once and costs nothing if you are not in one");
                case "SFPS": return I18n.Tr("it is the instrument you judge the rest of this tab with");
                case "SFPSCap": return I18n.Tr("it costs nothing while you are playing");
                case "SHeavyFont": return I18n.Tr("the SDF face drops thin glyphs when light");
                case "SHpPrec": return I18n.Tr("local display only; decimals help only when a card leaves max health on a fraction");
                case "SIgChat": return I18n.Tr("the Chat overlay mode control cycles the same state in game; Muted also tells the room you cannot read chat");
                case "SInactiveLb": return I18n.Tr("keeps boards to players you can actually meet");
                case "SInfoOpen": return I18n.Tr("the Info library answers most rules questions");
                case "SInpOv": return I18n.Tr("for streams and for spotting missed inputs");
                case "SLagNotice": return I18n.Tr("worth it while investigating one match; it is noisy, so turn it back off afterwards");
                // SLang's recommendation is computed at runtime from I18n.SuggestFromOs in
                // RecommendedOperand and RenderExpression, so this reason names no fixed language.
                case "SLang": return I18n.Tr("drafts are machine-translated until reviewed, and English is always complete");
                case "SLight": return I18n.Tr("off is flat but faster");
                case "SMailBlocked": return I18n.Tr("it is the only place a block can be lifted");
                case "SMailFrom": return I18n.Tr("blocked senders never reach you anyway");
                case "SMailRelay": return I18n.Tr("once Discord is linked, mail reaches you when the game is closed and you can reply from there");
                case "SMenuMus": return I18n.Tr("matches always use your picks regardless");
                case "SMusCredit": return I18n.Tr("one line, bottom-left, and only on custom tracks");
                case "SMuteBg": return I18n.Tr("the menu stays audible either way");
                case "SNT": return I18n.Tr("the Home chat log updates either way; this is the pop-up");
                case "SPColor": return I18n.Tr("off falls everyone back to orange/blue");
                case "SPcAnn": return I18n.Tr("only rare pulls, and only in one channel");
                case "SPcDnc": return I18n.Tr("a dance is your own choice; None keeps the card still");
                case "SPcPre": return I18n.Tr("follows the character you actually play");
                case "SPcPub": return I18n.Tr("lets trades find your binder");
                case "SPcTrd": return I18n.Tr("nothing moves until you accept a proposal");
                case "SPerfH": return I18n.Tr("it is the only place the individual patches can be seen");
                case "SPerf_BulletCap": return I18n.Tr("largest visible win in heavy firefights");
                case "SPerf_EdgeBn": return I18n.Tr("swallows the one null reference a destroyed bullet raises at a screen edge");
                case "SPerf_HitSnd": return I18n.Tr("swallows the one null reference the hit sound raises when its parent is gone");
                // The eight perf switches are the master plus seven patches, which matches the 7/7
                // count named for SPerfH.
                case "SPerf_Master": return I18n.Tr("master gate; off disables all seven");
                case "SPerf_Menu": return I18n.Tr("menu code cannot matter mid-match");
                // SPerf_OOB is the only perf patch whose recommended and reset value is off, in
                // line with this reason.
                case "SPerf_OOB": return I18n.Tr("host-only, and it despawns real bullets");
                case "SPerf_PoolInit": return I18n.Tr("removes allocation stutter");
                case "SPerf_Stun": return I18n.Tr("stops null-reference spam and changes nothing visible");
                case "SPing": return I18n.Tr("tells you which region you are on");
                case "SPortal": return I18n.Tr("it opens a browser; nothing in game changes");
                case "SPrefSC": return I18n.Tr("applies only when everyone in the room agrees");
                case "SShad": return I18n.Tr("off keeps lighting and drops the beams");
                case "SShake": return I18n.Tr("Reduced keeps the hit feedback without the camera motion");
                case "SShowDc": return I18n.Tr("opt-in, and it needs a linked Discord to do anything");
                case "STrail": return I18n.Tr("cosmetic only");
                default: return null;
            }
        }

        // The longer help body for the rows that have one.
        internal static string HelpBodyTr(string key)
        {
            // Only eleven keys have a long body; every other key, including SDCBtn, gets null, and
            // the caller must treat null as no help body.
            switch (key)
            {
                case "SAvAuto": return I18n.Tr(
                    "Modded eyes, mouths and details are drawn by the mod. A player without the mod sees an empty slot where each one should be. This picks the plain preset for you in games where that would happen, and gives you your own face back when you leave.");
                case "SAvMod": return I18n.Tr(
                    "The preset you wear everywhere the mod is running: ranked, 2v2, 1v2, FFA and private games where everyone has the mod.");
                case "SAvVan": return I18n.Tr(
                    "The preset you wear in Quick Match and in any game where somebody does not have the mod. Only presets a base-game player's own game can load are offered here, because those are the only ones an unmodded opponent can actually see. To make a preset an unmodded opponent can see: open the character menu, choose an empty preset, and build the face from base-game eyes, mouths and details only.");
                // Describes the arming step: SDBtn itself deletes nothing. SDCBtn, which shares
                // the SDR row group, performs the deletion, and SDXBtn cancels it.
                case "SDBtn": return I18n.Tr(
                    "Arms the deletion. This press deletes nothing: the row swaps to a confirm button and a cancel button, and only the confirm performs it.");
                case "SDXBtn": return I18n.Tr(
                    "Puts the delete row back to its normal state. Nothing has been deleted at this point, so cancelling costs nothing and the row can be armed again.");
                case "SEBtn": return I18n.Tr(
                    "Leaves every queue this client believes it is in - ranked, casual and tournament - and clears the local queue state with them. It is safe to press when you are not queued.");
                case "SInfoOpen": return I18n.Tr(
                    "Opens the in-game library: how a pick lands, what each ranked state means, the leave rules, and the card and damage notes players have contributed.");
                case "SMailBlocked": return I18n.Tr(
                    "Expands the senders you have blocked. It is the only place a block can be lifted, and unblocking takes effect for the next message that sender writes.");
                case "SMailFrom": return I18n.Tr(
                    "Chooses who may start a new mail thread with you: everyone, only players you have played, or nobody. Threads you already have are unaffected, and blocked senders never reach you.");
                case "SMailRelay": return I18n.Tr(
                    "With a linked Discord account, mail also reaches you there while the game is closed, and a reply written from Discord lands back in this inbox.");
                case "SPerfH": return I18n.Tr(
                    "Expands the seven individual performance patches. The count beside the row is how many are active, and the master switch above flips all seven at once.");
                default: return null;
            }
        }

        // The separate WHEN-TO-PRESS line for the ACTION, DESTRUCTIVE and DISCLOSURE rows.
        internal static string WhenToPressTr(string key)
        {
            // Covers the same eight keys that have RecKind when_to_press. Each string equals that
            // row's RecValue, so a wording change must be made in both places or the translated
            // and stored texts diverge.
            switch (key)
            {
                case "SDBtn": return I18n.Tr("only to leave for good");
                case "SDCBtn": return I18n.Tr("only after reading the armed warning");
                case "SDXBtn": return I18n.Tr("whenever you armed it by accident");
                case "SEBtn": return I18n.Tr("when the game thinks you are still queued");
                case "SInfoOpen": return I18n.Tr("before asking in Discord");
                case "SMailBlocked": return I18n.Tr("when you want to unblock someone");
                case "SPerfH": return I18n.Tr("when the count beside it is not 7/7");
                case "SPortal": return I18n.Tr("when you want to help translate the mod");
                default: return null;
            }
        }

        // Why a key is kept out of the bulk reset; null for keys that are not excluded.
        internal static string ExclusionReasonTr(string key)
        {
            // Covers exactly the twenty-six keys whose BulkReset is false and groups them by
            // shared reason through case fall-through. A key newly excluded from the bulk reset
            // needs a case here, or it gets null.
            switch (key)
            {
                case "SAvAuto":
                case "SAvMod":
                case "SAvVan":
                case "SPcPre":
                    return I18n.Tr("a picture choice has no right answer");
                case "SLang":
                    // SLang is excluded even though RecommendedOperand has a value for it; the row
                    // is applied individually instead.
                    return I18n.Tr("applying a language rebuilds the page, so it cannot be part of one atomic bulk write; press this row to apply the detected id");
                case "SCT":
                    return I18n.Tr("consent is the player's own decision, never bulk-written");
                case "SAutoLog":
                    return I18n.Tr("sending your logs automatically is your own decision, never bulk-written");
                case "SDateFmt":
                    return I18n.Tr("there is no region detection to reset TO, and a deliberate regional choice should not revert to the shipped US default");
                case "SPerfH":
                case "SMailBlocked":
                    return I18n.Tr("this row only opens and closes a list; it stores no value");
                case "SPortal":
                case "SEBtn":
                case "SInfoOpen":
                    return I18n.Tr("this row performs an action and stores no value, so there is nothing for a reset to write");
                case "SDCBtn":
                case "SDXBtn":
                case "SDBtn":
                    return I18n.Tr("this row stores no value, and nothing bulk may ever arm or confirm a deletion");
                case "SAppOff":
                case "SPrefSC":
                case "SShowDc":
                case "SPcPub":
                case "SPcAnn":
                case "SPcDnc":
                case "SPcTrd":
                case "SMailFrom":
                case "SAllowSpec":
                case "SMailRelay":
                    // Ten server-held privacy and mail values share this reason, and none of them
                    // has a case in InvokeReset.
                    return I18n.Tr("this value lives on the server: a bulk privacy write is one round trip per value, each able to fail on its own, and a half-failed bulk change leaves the page claiming a state the server never stored");
                default: return null;
            }
        }

        // The sub-tab label per home id.
        internal static string SubTabLabelTr(string home)
        {
            // Maps a sub-tab id to its translated label; controls has a label even though no entry
            // in All is homed there.
            switch (home)
            {
                case "ingame": return I18n.Tr("In game");
                case "chatmail": return I18n.Tr("Chat & mail");
                case "sound": return I18n.Tr("Sound");
                case "visuals": return I18n.Tr("Visuals");
                case "perf": return I18n.Tr("Performance");
                case "langmenus": return I18n.Tr("Language & menus");
                case "privacy": return I18n.Tr("Privacy & account");
                case "controls": return I18n.Tr("Controls");
                // An unknown id is returned as is and untranslated, so a new home id appears as
                // its raw id until a case is added.
                default: return home;
            }
        }
    }

    /// <summary>
    /// Executable counterpart to the catalogue: reset writers, recommended operands and
    /// runtime-computed labels, each selected by the row key.
    /// </summary>
    internal static class SettingsDescriptorWriters
    {
        // Puts one value back to its default by calling its writer with the default
        // operand. Returns false when the key has no such writer.
        internal static bool InvokeReset(string key)
        {
            // Each case calls that setting's own writer with its default and returns true. The
            // thirty-four cases are exactly the keys with BulkReset true, and each written value
            // equals RecommendedOperand for the same key.
            switch (key)
            {
                case "SAnimCos": PlayerEffectCosmetic.SetAnimatedCosmetics(true); return true;
                case "SBlkDbg": NativeUI.SetShowBlockDebug(false); return true;
                case "SBloom": MapPhysicalColorPatch.BloomStrengthSetting.Set("Full"); return true;
                // The float 25f is seconds; RecommendedOperand and RenderExpression use the same
                // figure.
                case "SChatTtl": Plugin.SetChatOverlaySeconds(25f); return true;
                case "SChromAb": MapPhysicalColorPatch.ChromaticAberrationSetting.Set(true); return true;
                case "SCursor": CursorColorCosmetic.SetShape("default"); return true;
                case "SDeepIdle": NativeUI.SetDeepIdleUnfocused(true); return true;
                case "SDmgNum": DamageNumbers.Set("Off"); return true;
                case "SFPS": NativeUI.SetShowFps(true); return true;
                case "SFPSCap": NativeUI.SetCapFpsUnfocused(true); return true;
                case "SHeavyFont": NativeUI.SetUiHeavyFont(true); return true;
                case "SHpPrec": TabStatsOverlay.HealthPrecisionSetting.Set("Rounded"); return true;
                // This writer takes the enum, not a string. RecommendedOperand boxes the same enum
                // value for this key.
                case "SIgChat": CompetitiveUI.SetChatOverlayMode(CompetitiveUI.ChatOverlayMode.Normal); return true;
                case "SInactiveLb": NativeUI.SetShowInactiveOnBoards(false); return true;
                case "SInpOv": NativeUI.SetShowInputOverlay(false); return true;
                case "SLagNotice": LagNotices.SetEnabled(true); return true;
                case "SLight": MapPhysicalColorPatch.RenderPerfSettings.SetLighting(true); return true;
                // The operand is "vanilla", while the row's painted text is "Default"; the two are
                // separate by design of RecValue.
                case "SMenuMus": NativeUI.SetMenuMusicMode("vanilla"); return true;
                case "SMusCredit": NativeUI.SetMusicCreditToast(false); return true;
                case "SMuteBg": NativeUI.SetMuteAudioInBackground(false); return true;
                case "SNT": NativeUI.SetShowNotifications(true); return true;
                case "SPColor": PlayerColorCosmetic.SetShowPlayerColors(true); return true;
                case "SPerf_BulletCap": PerfPatches.SetPatch("BulletCap", true); return true;
                case "SPerf_EdgeBn": PerfPatches.SetPatch("EdgeBn", true); return true;
                case "SPerf_HitSnd": PerfPatches.SetPatch("HitSnd", true); return true;
                // Resetting the master is one call among the perf cases; the other patches are
                // reset by their own cases rather than through the master.
                case "SPerf_Master": PerfPatches.SetPatch("Master", true); return true;
                case "SPerf_Menu": PerfPatches.SetPatch("Menu", true); return true;
                // The only perf patch reset to false.
                case "SPerf_OOB": PerfPatches.SetPatch("OOB", false); return true;
                case "SPerf_PoolInit": PerfPatches.SetPatch("PoolInit", true); return true;
                case "SPerf_Stun": PerfPatches.SetPatch("Stun", true); return true;
                case "SPing": NativeUI.SetShowRegionPing(true); return true;
                case "SShad": MapPhysicalColorPatch.RenderPerfSettings.SetShadows(true); return true;
                case "SShake": ScreenshakerDisablePatch.Set("Full"); return true;
                case "STrail": TrailCosmetic.SetShowTrails(true); return true;
                // False tells the caller that nothing was written, which covers excluded keys,
                // action rows and unknown keys alike.
                default: return false;
            }
        }

        // The recommended operand per key, boxed; null for rows that store no value.
        internal static object RecommendedOperand(string key)
        {
            // Returns the value boxed in its own type: bool, float, string, int, or the
            // ChatOverlayMode enum. A caller must unbox with the exact type, since unboxing a
            // boxed float as double throws InvalidCastException.
            switch (key)
            {
                case "SAllowSpec": return true;
                case "SAnimCos": return true;
                case "SAppOff": return false;
                case "SAutoLog": return true;
                case "SBlkDbg": return false;
                case "SBloom": return "Full";
                case "SCT": return true;
                // Boxed float, so it must be compared or unboxed as float, not as int or double.
                case "SChatTtl": return 25f;
                case "SChromAb": return true;
                case "SCursor": return "default";
                // Stored operand code for SDateFmt; the matching painted text is the row's
                // RecValue.
                case "SDateFmt": return "MDY";
                case "SDeepIdle": return true;
                case "SDmgNum": return "Off";
                case "SFPS": return true;
                case "SFPSCap": return true;
                case "SHeavyFont": return true;
                case "SHpPrec": return "Rounded";
                // Boxed enum; comparing it against an int or a string fails even when the
                // underlying value matches.
                case "SIgChat": return CompetitiveUI.ChatOverlayMode.Normal;
                case "SInactiveLb": return false;
                case "SInpOv": return false;
                case "SLagNotice": return true;
                // Computed from the operating system on each call rather than fixed, so two calls
                // can differ if the suggestion changes.
                case "SLang": return I18n.SuggestFromOs();
                case "SLight": return true;
                case "SMailRelay": return true;
                case "SMenuMus": return "vanilla";
                case "SMusCredit": return false;
                case "SMuteBg": return false;
                case "SNT": return true;
                case "SPerf_BulletCap": return true;
                case "SPerf_EdgeBn": return true;
                case "SPerf_HitSnd": return true;
                case "SPerf_Master": return true;
                case "SPerf_Menu": return true;
                case "SPerf_OOB": return false;
                case "SPerf_PoolInit": return true;
                case "SPerf_Stun": return true;
                case "SPing": return true;
                case "SPrefSC": return false;
                case "SShad": return true;
                case "SShake": return "Full";
                case "SShowDc": return false;
                case "STrail": return true;
                case "SPColor": return true;
                case "SPcAnn": return true;
                // SPcDnc's operand is the string "0", while SPcPre, SAvMod and SAvVan use the int
                // -1; mixing the two types breaks equality checks against a stored value.
                case "SPcDnc": return "0";
                // Boxed int -1. The same -1 is passed to PresetLabel in RenderExpression to paint
                // this row.
                case "SPcPre": return -1;
                case "SPcPub": return true;
                case "SPcTrd": return true;
                case "SAvAuto": return true;
                case "SAvMod": return -1;
                case "SAvVan": return -1;
                case "SMailFrom": return "everyone";
                // Reached for the eight rows with StoresValue false and for unknown keys.
                default: return null;
            }
        }

        // The same-frame label for the runtime-painted rows; null for the rest.
        internal static string RenderExpression(string key)
        {
            // Covers exactly the nine painted_runtime rows, whose RecValue is null. Each label is
            // built from the same operand RecommendedOperand returns, so the painted text and the
            // value agree within one frame.
            switch (key)
            {
                case "SAvMod": return AvatarDefaults.PresetLabel(-1);
                case "SAvVan": return AvatarDefaults.PresetLabel(-1);
                // The operand is upper-cased before translation, "Full" becoming "FULL", so the
                // lookup uses "FULL" as its source string, not "Full".
                case "SBloom": return I18n.Tr("Full".ToUpperInvariant());
                case "SChatTtl": return Plugin.ChatOverlaySecondsLabel(25f);
                // The shape label for "default" is produced first and then passed through I18n.Tr,
                // so that label text is the translation lookup.
                case "SCursor": return I18n.Tr(CursorColorCosmetic.ShapeLabel("default"));
                // Uses the same OS suggestion as RecommendedOperand and shows it as a language
                // name rather than an id.
                case "SLang": return NativeUI.LanguageName(I18n.SuggestFromOs());
                case "SPcDnc": return PlayerCardsUI.DanceOptionLabel("0");
                case "SPcPre": return PlayerCardsUI.PresetLabel(-1);
                case "SShake": return I18n.Tr("Full".ToUpperInvariant());
                // Null tells the caller to use RecValue or the when-to-press text instead.
                default: return null;
            }
        }
    }
}
