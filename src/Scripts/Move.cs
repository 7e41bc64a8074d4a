/// <summary>
/// Plain record of a move: the side, the origin square index and the move type, printed as
/// "index-type".
/// </summary>
public class Move
{
    public AgentController.SideEnum side;
    public int squareIndex;
    public WorldController.MoveType moveType;
    public Move(AgentController.SideEnum side, int squareIndex, WorldController.MoveType moveType)
    {
        this.side = side;
        this.squareIndex = squareIndex;
        this.moveType = moveType;
    }
    public string Printable() => $"{squareIndex}-{moveType}";
}
