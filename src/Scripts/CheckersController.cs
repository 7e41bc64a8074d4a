/*
 * A checker piece whose Type setter keeps its material and tag in step with the piece type.
 * Clicking it registers it as the WorldController's current piece. Side is derived from IsRed.
 */
using System;
using UnityEngine;
public class CheckersController : MonoBehaviour, InputController.IMouseDown
{
    WorldController worldController;
    [HideInInspector]
    public SquareController CurrentSquare;
    public Material WhitePawnMaterial;
    public Material WhiteKingMaterial;
    public Material RedPawnMaterial;
    public Material RedKingMaterial;
    private PieceType _type;

    public void Start()
    {
        worldController = GetComponentInParent<WorldController>();
    }

    public PieceType Type
    {
        get => _type;
        set
        {
            // Setting None stores the value but leaves the material and tag unchanged.
            _type = value;
            switch (_type)
            {
                case PieceType.RedKing:
                    gameObject.GetComponent<Renderer>().material = RedKingMaterial;
                    gameObject.tag = "redKing";
                    break;
                case PieceType.WhiteKing:
                    gameObject.GetComponent<Renderer>().material = WhiteKingMaterial;
                    gameObject.tag = "whiteKing";
                    break;
                case PieceType.RedPawn:
                    gameObject.GetComponent<Renderer>().material = RedPawnMaterial;
                    gameObject.tag = "redPawn";
                    break;
                case PieceType.WhitePawn:
                    gameObject.GetComponent<Renderer>().material = WhitePawnMaterial;
                    gameObject.tag = "whitePawn";
                    break;
                default:
                    break;
            }
        }
    }
    public bool IsRed;
    public bool IsWhite { get => !IsRed; }
    public AgentController.SideEnum Side { get => IsRed ? AgentController.SideEnum.Red : AgentController.SideEnum.White; }

    /// <summary>
    /// Reached through the IMouseDown raycast path; Start must already have found the
    /// WorldController.
    /// </summary>
    public void OnMouseDown()
    {
        worldController.CurrentPiece = this;
    }
    /// <summary>
    /// Counts every enum name including None, giving 5.
    /// </summary>
    public static readonly int PieceTypeLength = Enum.GetNames(typeof(PieceType)).Length;
    public enum PieceType
    {
        None,
        RedKing,
        RedPawn,
        WhitePawn,
        WhiteKing
    }
}
