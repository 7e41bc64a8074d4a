/*
 * Turns a performed fire action into a click. It casts a ray from the main camera through the
 * mouse position and calls OnMouseDown on the hit object's IMouseDown component, if it has one.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class InputController : MonoBehaviour
{
    public interface IMouseDown
    {
        void OnMouseDown();
    }
    public void OnFire(InputAction.CallbackContext ctx)
    {
        if (ctx.phase == InputActionPhase.Performed)
        {
            Ray ray = Camera.main.ScreenPointToRay(Mouse.current.position.ReadValue());
            if (Physics.Raycast(ray, out RaycastHit hit))
            {
                IMouseDown mouseDown = hit.collider.gameObject.GetComponent<IMouseDown>();
                Debug.LogFormat("You hit {0} with cb={1}", hit.collider.gameObject.name, mouseDown);
                if (mouseDown != null)
                {
                    mouseDown.OnMouseDown();
                }
            }
        }
    }
}
