/*
 * Toggles a clickable box on mouse release, flipping On and swapping the renderer between the
 * active and inactive materials.
 */
using UnityEngine;
public class CheckBox : MonoBehaviour
{
    public Material InactiveColor;
    public Material ActiveColor;
    public bool On;

    Renderer rend;

    void Start()
    {
        rend = gameObject.GetComponent<Renderer>();
    }

    void OnMouseUp()
    {
        if (On == false)
        {
            On = true;
            rend.material = ActiveColor;
        }
        else
        {
            On = false;
            rend.material = InactiveColor;
        }
    }
}
