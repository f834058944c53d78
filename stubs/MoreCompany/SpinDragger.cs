// Stand-in for the cosmetics mod's drag area that spins the preview model.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MoreCompany.Behaviors;

public class SpinDragger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public float speed = 1f;
    public float dragSpeed = 1f;
    public float airDrag = 0.99f;
    public GameObject target;
    private bool dragging;
    private float velocity;

    public void OnPointerDown(PointerEventData eventData) { dragging = true; }

    public void OnPointerUp(PointerEventData eventData) { dragging = false; }

    // Held, the model follows the mouse; let go, it keeps turning and slows down.
    private void Update()
    {
        velocity = dragging ? -Mouse.current.delta.ReadValue().x * dragSpeed : velocity * airDrag;
        if (target != null) target.transform.rotation = Quaternion.Euler(0f, velocity * speed, 0f) * target.transform.rotation;
    }
}
