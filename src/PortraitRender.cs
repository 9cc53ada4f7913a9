using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CompetitiveRounds
{
    // The character menu's portraits.
    internal static class PortraitRender
    {
        // One preset slot per face in the game's face table; none before the menu has loaded.
        internal static int PresetSlotCount()
        {
            try
            {
                PlayerFace[] faces = CharacterCreatorHandler.instance?.playerFaces;
                return faces == null ? 0 : faces.Length;
            }
            catch { return 0; }
        }

        // One portrait a preset slot: a body dressed in the slot's face, kept under the host.
        private static readonly Dictionary<int, CharacterCreatorItemEquipper> _portraits = new Dictionary<int, CharacterCreatorItemEquipper>();
        private static GameObject _root;

        internal static CharacterCreatorItemEquipper Render(int slot)
        {
            CharacterCreatorHandler cch = CharacterCreatorHandler.instance;
            PlayerFace[] faces = cch != null ? cch.playerFaces : null;
            if (faces == null || slot < 0 || slot >= faces.Length) return null;
            if (!_portraits.TryGetValue(slot, out CharacterCreatorItemEquipper p) || p == null)
            {
                if (_root == null)
                {
                    _root = new GameObject("CompetitiveRounds_Portraits");
                    _root.transform.parent = Plugin.Instance.transform;
                }
                var go = new GameObject("Portrait_" + slot);
                go.transform.parent = _root.transform;
                p = go.AddComponent<CharacterCreatorItemEquipper>();
                _portraits[slot] = p;
            }
            p.EquipFace(faces[slot]);
            return p;
        }

        // The portraits live under the host and go with it; the next render builds them under the
        // new one.
        internal static void OnHostDestroyed(MonoBehaviour host)
        {
            if (_root != null && _root.transform.root != host.transform.root) return;
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _portraits.Clear();
        }

        // While a dance plays, one missing portrait a frame is rendered ahead, so the card that
        // shows the dancer never waits on a render.
        internal static void DanceWarmTick()
        {
            if (DanceEmotes.ActiveCount == 0) return;
            int n = PresetSlotCount();
            for (int i = 0; i < n; i++)
            {
                if (_portraits.TryGetValue(i, out CharacterCreatorItemEquipper p) && p != null) continue;
                Render(i);
                return;
            }
        }

        // Test lever: renders one slot, or "all".
        internal static void DevRun(string arg)
        {
            string a = (arg ?? "").Trim();
            int n = PresetSlotCount();
            if (a == "all")
            {
                int done = 0;
                for (int i = 0; i < n; i++) if (Render(i) != null) done++;
                Plugin.Log.LogInfo("[PC] portraits rendered: " + done + " of " + n);
                return;
            }
            if (int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) && Render(slot) != null)
                Plugin.Log.LogInfo("[PC] portrait slot " + slot + " rendered");
            else
                Plugin.Log.LogInfo("[PC] portrait " + a + ": no such preset slot (" + n + " slots)");
        }

        // Test lever: what a rendered portrait wears now.
        internal static void DevShot(string arg)
        {
            string a = (arg ?? "").Trim();
            if (!int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                || !_portraits.TryGetValue(slot, out CharacterCreatorItemEquipper p) || p == null || p.face == null)
            {
                Plugin.Log.LogInfo("[PC] shot " + a + ": no portrait rendered");
                return;
            }
            PlayerFace f = p.face;
            Plugin.Log.LogInfo("[PC] shot slot " + slot + ": eyes " + f.eyeID + " mouth " + f.mouthID
                + " details " + f.detailID + "/" + f.detail2ID);
        }

        // Sentinel: every preset slot has its option id (after the "not set" sentinel) and a
        // portrait wearing that slot's face.
        internal static void DevPresetSlotSentinelTest()
        {
            int n = PresetSlotCount();
            string[] ids = AvatarDefaults.ModdedOptionIds();
            bool pass = n > 0 && ids.Length == n + 1 && ids[0] == AvatarRules.DefaultNotSet.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; pass && i < n; i++)
            {
                CharacterCreatorItemEquipper p = Render(i);
                pass = ids[i + 1] == i.ToString(CultureInfo.InvariantCulture) && p != null
                    && p.face == CharacterCreatorHandler.instance.playerFaces[i];
            }
            string line = "[PRESET-SLOT-SENTINEL] " + (pass ? "PASS" : "FAIL") + ": " + n + " preset slots, "
                + (ids.Length - 1) + " option ids, portraits wear their slot's face";
            if (pass) Plugin.Log.LogInfo(line);
            else Plugin.Log.LogWarning(line);
        }
    }
}
