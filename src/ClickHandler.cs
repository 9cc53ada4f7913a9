using System;
using System.Reflection;
using UnityEngine;

namespace CompetitiveRounds
{
    // Mouse-click hit detection against this element's RectTransform (plus its
    // mask / RectMask2D ancestors), in real screen space.
    public class ClickHandler : MonoBehaviour
    {
        public Action onClick;
        RectTransform rt;
        Camera canvasCamera = null;
        bool cameraResolved = false;

        // While true, clicks are ignored unless the clickable sets bypassModalBlock.
        public static bool ModalBlockInput = false;

        // When true, this element still receives clicks while ModalBlockInput is set.
        public bool bypassModalBlock = false;

        // While true, bypassModalBlock is ignored and every click is blocked
        // as long as ModalBlockInput is set.
        public static bool BypassSuspended = false;

        void Awake()
        {
            rt = GetComponent<RectTransform>();
        }

        /// One-time lazy resolve of this clickable's owning canvas camera, used by
        /// Update() to hit-test clicks against the RectTransform in real screen space.
        void ResolveCamera()
        {
            // Set first so a failed lookup is not retried every click; the camera is resolved once
            // for the life of this component.
            cameraResolved = true;
            canvasCamera = null;
            for (Transform t = transform; t != null; t = t.parent)
            {
                // The canvas type is looked up by reflection, so it is matched as a Component; the
                // nearest canvas up the hierarchy decides the camera and the loop stops there.
                Component canvas = t.GetComponent(UIFactory.tCanvas);
                if (canvas == null)
                {
                    continue;
                }
                try
                {
                    BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
                    object mode = UIFactory.tCanvas.GetProperty("renderMode", flags).GetValue(canvas);
                    // Render mode 0 is screen-space overlay, where world corners already are
                    // screen pixels, so the camera stays null and corners are used as they are.
                    if ((int)mode != 0)
                    {
                        canvasCamera = UIFactory.tCanvas.GetProperty("worldCamera", flags)
                            ?.GetValue(canvas) as Camera;
                        // A camera canvas without a worldCamera falls back to Camera.main, which
                        // may itself be null and then behaves like overlay.
                        if (canvasCamera == null)
                        {
                            canvasCamera = Camera.main;
                        }
                    }
                }
                catch
                {
                }
                // Only the first canvas found counts, even when reading its properties throws and
                // the camera is left null.
                break;
            }
        }

        bool ContainsScreenPoint(RectTransform target, Vector3 point)
        {
            if (target == null)
            {
                return false;
            }
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            float min_x = float.PositiveInfinity;
            float min_y = float.PositiveInfinity;
            float max_x = float.NegativeInfinity;
            float max_y = float.NegativeInfinity;
            for (int i = 0; i < corners.Length; i++)
            {
                // Corners are projected and boxed by min/max, so a rotated rect is tested by its
                // screen-aligned bounds, edges inclusive.
                Vector3 screenPoint = canvasCamera != null
                    ? canvasCamera.WorldToScreenPoint(corners[i])
                    : corners[i];
                min_x = Mathf.Min(min_x, screenPoint.x);
                min_y = Mathf.Min(min_y, screenPoint.y);
                max_x = Mathf.Max(max_x, screenPoint.x);
                max_y = Mathf.Max(max_y, screenPoint.y);
            }
            return point.x >= min_x && point.x <= max_x && point.y >= min_y && point.y <= max_y;
        }

        // A click outside the rect of any masking ancestor is ignored.
        bool IsInsideAncestorMasks(Vector3 point)
        {
            // With neither mask type available there is nothing to clip against, so every point
            // passes.
            if (UIFactory.tMask == null && UIFactory.tRectMask2D == null)
            {
                return true;
            }
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                try
                {
                    bool has_mask = (UIFactory.tMask != null && t.GetComponent(UIFactory.tMask) != null)
                        || (UIFactory.tRectMask2D != null && t.GetComponent(UIFactory.tRectMask2D) != null);
                    // A mask on a non-RectTransform ancestor casts to null and then rejects the
                    // click.
                    if (has_mask && !ContainsScreenPoint(t as RectTransform, point))
                    {
                        return false;
                    }
                }
                catch
                {
                }
            }
            return true;
        }

        void Update()
        {
            if (rt == null || onClick == null || !gameObject.activeInHierarchy)
            {
                return;
            }

            // While a modal has the input lock up, reject the click unless this
            // clickable opted in via bypassModalBlock and the bypass isn't suspended.
            if (ModalBlockInput && (!bypassModalBlock || BypassSuspended))
            {
                return;
            }

            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }

            // Hit-test the RectTransform (plus every mask/rectmask2d ancestor)
            // against the mouse position in real screen space.
            if (!cameraResolved)
            {
                ResolveCamera();
            }
            Vector3 mouse = Input.mousePosition;
            // An open profile card takes the click before any element's own rect is tested.
            if (ProfileCard.SwallowsClickAt(mouse))
            {
                return;
            }
            if (!ContainsScreenPoint(rt, mouse) || !IsInsideAncestorMasks(mouse))
            {
                return;
            }
            onClick();
        }
    }
}
