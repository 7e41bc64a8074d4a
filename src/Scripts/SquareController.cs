/*
 * A board square that knows its row and column and passes itself to the WorldController when
 * clicked. Index flattens Row*8+Col, so row 2, column 5 gives 21.
 */
using UnityEngine;
public class SquareController : MonoBehaviour, InputController.IMouseDown
{
    [HideInInspector]
    public CheckersController Checkers;
    [HideInInspector]
    public int Row;
    [HideInInspector]
    public int Col;
    WorldController worldController;

    public void Start()
    {
        worldController = GetComponentInParent<WorldController>();
    }

    public int Index { get => Row * 8 + Col; }
    public void OnMouseDown()
    {
        worldController.SignalPersonIsDone(this);
    }
}
