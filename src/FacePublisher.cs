/*
 * Carries the local player's avatar face across the network in the cr_face player property and
 * applies a received copy to the card-pick visualizer. PublishLocal asks AvatarRules which carrier
 * action applies. It then either leaves the property untouched, clears it, or writes a
 * pipe-separated string of four part IDs with their offsets, optionally bound to the current card
 * pick through PopupCarriers. ApplySerialized reverses that format, rebuilds a PlayerFace and
 * equips it on the visualizer's item equipper.
 */
using System;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CompetitiveRounds
{
    internal static class FacePublisher
    {
        /// <summary>
        /// Player custom property key; PopupCarriers also checks it to detect face changes from
        /// other players.
        /// </summary>
        public const string PROP_FACE = "cr_face";

        /// <summary>
        /// Convenience overload for callers that do not need the sent value; it never binds the
        /// publish to a pick.
        /// </summary>
        public static FaceCarrierAction PublishLocal()
        {
            string published;
            return PublishLocal(out published);
        }

        // `published` is the value actually sent — base face, or the bound value when a
        // pick is live. `forPick` binds the publish to the current card pick.
        public static FaceCarrierAction PublishLocal(out string published, bool forPick = false)
        {
            // Stays null on every path except a successful publish, including the exception path
            // that reports Keep.
            published = null;
            try
            {
                bool specMode = RoomActors.LocalIsSpectator;
                var ch = CharacterCreatorHandler.instance;
                bool havePool = ch != null && ch.selectedPlayerFaces != null && ch.selectedPlayerFaces.Length > 0;
                var pf = havePool ? ch.selectedPlayerFaces[0] : null;
                // A missing pool or a null first face produces an empty AvatarFaceIds; only the
                // four part IDs feed the rules, and the offsets play no part in the decision.
                var faceIds = pf == null ? new AvatarFaceIds() : AvatarFaceIds.Of(pf.eyeID, pf.mouthID, pf.detailID, pf.detail2ID);
                var action = new AvatarRules().CarrierAction(specMode, ch != null, PhotonNetwork.LocalPlayer != null, havePool, faceIds);
                // Keep means nothing is written to Photon, and the existing carrier value stays as
                // it is.
                if (action == FaceCarrierAction.Keep)
                {
                    if (specMode) return action; // spectator: Keep without a diagnostic
                    Plugin.Log.LogInfo(ch == null
                        ? "[POPUP-DIAG] PublishLocal skipped: CharacterCreatorHandler.instance is null (game state not ready)"
                        : "[POPUP-DIAG] PublishLocal skipped: LocalPlayer is null");
                    return action;
                }
                // A null bound value means the publish goes out unbound, both when forPick is
                // false and when the ledger reports no pick.
                string bound = forPick ? PopupCarriers.PickNow() : null;
                if (forPick && bound == null)
                    Plugin.Log.LogInfo("[POPUP] card-pick publish unbound: this seat has seen no game start in this room, so no remote popup applies it");
                if (action == FaceCarrierAction.Clear)
                {
                    // Clear the carrier: null, or a bound clear value when a pick is live.
                    var props = new Hashtable();
                    props[PROP_FACE] = bound == null ? null : PopupCarrierLedger.BoundClear(bound);
                    PhotonNetwork.LocalPlayer.SetCustomProperties(props, null, null);
                    Plugin.Log.LogInfo("[2v2] FacePublisher: cleared the face carrier ("
                        + (!havePool ? "selectedPlayerFaces empty"
                            : pf == null ? "face[0] is null" : "face is all-zero defaults")
                        + (bound != null ? ", bound to " + bound : "")
                        + " — let vanilla RPC handle it)");
                    return action;
                }
                // Twelve fields in the order eye, mouth, detail, detail2, each written as the ID
                // followed by its X and Y offsets with three decimals in invariant culture. For
                // example, eye 3 at (0.1, -0.05) starts the string as 3|0.100|-0.050.
                // ApplySerialized reads the fields back in the same order.
                var s = string.Join("|", new string[]
                {
                    pf.eyeID.ToString(CultureInfo.InvariantCulture),
                    pf.eyeOffset.x.ToString("F3", CultureInfo.InvariantCulture),
                    pf.eyeOffset.y.ToString("F3", CultureInfo.InvariantCulture),
                    pf.mouthID.ToString(CultureInfo.InvariantCulture),
                    pf.mouthOffset.x.ToString("F3", CultureInfo.InvariantCulture),
                    pf.mouthOffset.y.ToString("F3", CultureInfo.InvariantCulture),
                    pf.detailID.ToString(CultureInfo.InvariantCulture),
                    pf.detailOffset.x.ToString("F3", CultureInfo.InvariantCulture),
                    pf.detailOffset.y.ToString("F3", CultureInfo.InvariantCulture),
                    pf.detail2ID.ToString(CultureInfo.InvariantCulture),
                    pf.detail2Offset.x.ToString("F3", CultureInfo.InvariantCulture),
                    pf.detail2Offset.y.ToString("F3", CultureInfo.InvariantCulture),
                });
                if (bound != null)
                    s = PopupCarrierLedger.BoundFace(s, bound);
                var props2 = new Hashtable();
                props2[PROP_FACE] = s;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props2, null, null);
                Plugin.Log.LogInfo("[2v2] Published local face to Photon: " + s);
                // Set only after SetCustomProperties has returned, so callers see the exact string
                // handed to Photon.
                published = s;
                return FaceCarrierAction.Publish;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2] Face publish failed: " + ex.Message); return FaceCarrierAction.Keep; }
        }

        /// <summary>
        /// Returns true only when the string parses, holds a non-zero part ID and an equipper
        /// exists under visualizerRoot; the picker actor number is used only in the log.
        /// </summary>
        public static bool ApplySerialized(string s, int pickerActorNumber, UnityEngine.GameObject visualizerRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return false;
                var parts = s.Split('|');
                // Fewer than twelve segments is rejected; extra segments are ignored because only
                // indices 0 to 11 are read.
                if (parts.Length < 12)
                {
                    Plugin.Log.LogInfo($"[POPUP-DIAG] Face apply skipped actor={pickerActorNumber}: cr_face has {parts.Length} parts (expected 12) — likely truncated");
                    return false;
                }
                var inv = CultureInfo.InvariantCulture;
                // A segment that does not parse throws, and the catch below turns that into a
                // false result.
                int eyeID = int.Parse(parts[0], inv);
                float eyeX = float.Parse(parts[1], inv);
                float eyeY = float.Parse(parts[2], inv);
                int mouthID = int.Parse(parts[3], inv);
                float mouthX = float.Parse(parts[4], inv);
                float mouthY = float.Parse(parts[5], inv);
                int detailID = int.Parse(parts[6], inv);
                float detailX = float.Parse(parts[7], inv);
                float detailY = float.Parse(parts[8], inv);
                int detail2ID = int.Parse(parts[9], inv);
                float detail2X = float.Parse(parts[10], inv);
                float detail2Y = float.Parse(parts[11], inv);
                // A face whose four IDs are all zero is treated as no face and is not applied.
                if (eyeID == 0 && mouthID == 0 && detailID == 0 && detail2ID == 0) return false;
                var face = PlayerFace.CreateFace(
                    eyeID, new UnityEngine.Vector2(eyeX, eyeY),
                    mouthID, new UnityEngine.Vector2(mouthX, mouthY),
                    detailID, new UnityEngine.Vector2(detailX, detailY),
                    detail2ID, new UnityEngine.Vector2(detail2X, detail2Y));
                // Searches inactive children too, so the equipper is found even while its object
                // is hidden.
                var equipper = visualizerRoot?.GetComponentInChildren<CharacterCreatorItemEquipper>(true);
                if (equipper == null) return false;
                equipper.EquipFace(face);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[2v2] Face apply failed: " + ex.Message); return false; }
        }
    }
}
