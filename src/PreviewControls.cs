using UnityEngine;
using UnityEngine.InputSystem;

namespace CosmeticsMenuPlus;

// Drag to spin and scroll to zoom over the preview panel. The panel catches no raycasts, so the
// mouse is read here directly.
internal class PreviewControls : MonoBehaviour
{
    // Degrees per pixel of horizontal movement.
    private const float SpinSpeed = 0.4f;
    private const float ZoomStep = 1.1f;
    private const float MinZoom = 0.5f;
    private const float MaxZoom = 2.5f;

    public Transform spinTarget;
    public Transform holder;
    public RectTransform space;
    public RectTransform area;

    private Quaternion startRotation;
    private Vector3 startScale;
    private bool dragging;

    public void Init()
    {
        startRotation = spinTarget.localRotation;
        startScale = holder.localScale;
    }

    public void ResetView()
    {
        dragging = false;
        spinTarget.localRotation = startRotation;
        holder.localScale = startScale;
    }

    private void OnDisable() { dragging = false; }

    private void Update()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || spinTarget == null || holder == null || space == null || area == null) return;
        Vector2 pos = mouse.position.ReadValue();

        // A drag belongs to the panel only if it started over it; it may then leave the panel.
        if (mouse.leftButton.wasPressedThisFrame) dragging = IsOver(pos);
        else if (!mouse.leftButton.isPressed) dragging = false;
        else if (dragging) spinTarget.Rotate(Vector3.up, -mouse.delta.ReadValue().x * SpinSpeed, Space.World);

        // Only the sign of the wheel counts, since devices report very different step sizes.
        float wheel = mouse.scroll.ReadValue().y;
        if (wheel != 0f && startScale.x > 0f && IsOver(pos))
        {
            float zoom = holder.localScale.x / startScale.x * (wheel > 0f ? ZoomStep : 1f / ZoomStep);
            holder.localScale = startScale * Mathf.Clamp(zoom, MinZoom, MaxZoom);
        }
    }

    // The pointer in space's coordinates, tested against the area's rectangle there (area is a
    // direct child of space).
    private bool IsOver(Vector2 screenPos)
    {
        Canvas canvas = space.GetComponentInParent<Canvas>(true);
        // Overlay canvases need a null camera for the conversion, as in SlotMenu.FitToScreen.
        Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera : null;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(space, screenPos, camera, out Vector2 local)) return false;
        Rect r = area.rect;
        Vector2 at = local - (Vector2)area.localPosition;
        return at.x >= r.xMin && at.x <= r.xMax && at.y >= r.yMin && at.y <= r.yMax;
    }
}
