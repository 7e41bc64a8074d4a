/*
 * Checks the board rules of the scene through WorldController: a whole self-play game, the laying
 * of boards, the list of legal moves, and the codes that Move returns. Boards are given from row 7
 * down, and a square's index is row * 8 + column. So "--r-----" as the sixth string puts a red
 * pawn on square 18. Move and GetAllLegalMoves are called directly, once Start has run its first
 * step.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static WorldController;

public class GameTests : SceneTest
{
    [Fact]
    public void SelfPlayGameRunsToItsEndAndLaysTheNextBoard()
    {
        WorldController world = Start(null);
        // The loop stops after at most 400 steps, so a game that never ends fails the assertion
        // instead of hanging. It stops sooner once the first game is counted.
        for (int i = 0; i < 400 && world.TotalGames.text != "1"; i++)
            Engine.Step();

        Assert.Equal("1", world.TotalGames.text);
        // After the game both move counters are zero and pieces are visible again, which the test
        // takes to mean the next board has been laid.
        Assert.Equal(0, world.RedMoves + world.WhiteMoves);
        Assert.Contains(world.Checkers, c => c.gameObject.activeSelf);
    }

    [Fact]
    public void BoardSetupLaysThePiecesAndCountsTheMissingOnesAsTaken()
    {
        // The "full" board has 12 pieces a side and none taken. Pieces stand where row plus column
        // is even, so square 0 holds a red pawn, square 1 is empty and square 63 holds a white
        // pawn.
        WorldController world = Start(null, "full");
        Assert.Equal(12, world.RedCheckers.Count(c => c.gameObject.activeSelf));
        Assert.Equal(12, world.WhiteCheckers.Count(c => c.gameObject.activeSelf));
        Assert.Equal((0, 0), (world.RedScoreCount, world.WhiteScoreCount));
        Assert.Equal(CheckersController.PieceType.RedPawn, world.Squares[0].Checkers.Type);
        Assert.Null(world.Squares[1].Checkers);
        Assert.Equal(CheckersController.PieceType.WhitePawn, world.Squares[63].Checkers.Type);

        // With no board and no words the scene lays a board of its own. Each piece missing from it
        // counts as taken by the other side, and the RedScore label shows Red's count.
        world = Start(null);
        Assert.Equal(12 - world.WhiteCheckers.Count(c => c.gameObject.activeSelf), world.RedScoreCount);
        Assert.Equal(12 - world.RedCheckers.Count(c => c.gameObject.activeSelf), world.WhiteScoreCount);
        Assert.Equal(world.RedScoreCount.ToString(), world.RedScore.text);
    }

    [Fact]
    public void LegalMovesAreOnlyJumpsWhenAJumpExists()
    {
        // Red stands on 18 and 0. White's pawn on 27 can be jumped from 18 into the empty square
        // 36.
        WorldController world = Start(new[] {
            "--------", "--------", "--------", "--------",
            "---w----",
            "--r-----",
            "--------",
            "r-------" }, "step");

        // Red's step from 0 to 9 would be legal by itself, but because a jump exists the list
        // holds only the jump.
        Assert.Equal(new[] { "18-JumpFwdRight" }, world.GetAllLegalMoves(AgentController.SideEnum.Red).Select(m => m.Printable()));
        Assert.Equal(1, world.GetCountOfJumps(AgentController.SideEnum.Red));
    }

    [Fact]
    public void MoveReturnsItsErrorsAndAJumpTakesThePiece()
    {
        WorldController world = Start(new[] {
            "--------", "--------", "--------", "--------",
            "-w-w----",
            "--r-r---",
            "-r------",
            "r-------" }, "step");
        // White stands on 25 and 27; Red stands on 18, 20, 9 and 0.
        var red = AgentController.SideEnum.Red;

        // Each call fails for one reason. 64 is past the last square, 1 is empty and 25 is
        // White's. 18 is a pawn moving back, and 0 would leave the left edge. From 9,
        // forward-right lands on 18, which is taken. 20 would jump the empty 29, and 9 would jump
        // its own piece on 18.
        Assert.Equal(MoveReturn.InvalidSquare, world.Move(red, 64, MoveType.FwdLeft));
        Assert.Equal(MoveReturn.NoPieceAtThatSquare, world.Move(red, 1, MoveType.FwdLeft));
        Assert.Equal(MoveReturn.PlayingWrongSide, world.Move(red, 25, MoveType.FwdLeft));
        Assert.Equal(MoveReturn.MustBeKing, world.Move(red, 18, MoveType.BackLeft));
        Assert.Equal(MoveReturn.MoveOffBoard, world.Move(red, 0, MoveType.FwdLeft));
        Assert.Equal(MoveReturn.PieceAlreadyThere, world.Move(red, 9, MoveType.FwdRight));
        Assert.Equal(MoveReturn.CantJumpEmptySpot, world.Move(red, 20, MoveType.JumpFwdRight));
        Assert.Equal(MoveReturn.MustJumpOponentsPiece, world.Move(red, 9, MoveType.JumpFwdRight));
        CheckersController taken = world.Squares[25].Checkers;

        // Forward-left adds 7, so the jump goes from 18 over 25 to 32. White already had 10 pieces
        // missing, so Red's score becomes 11, and the eight failed calls above count as invalid.
        Assert.Equal(MoveReturn.OK, world.Move(red, 18, MoveType.JumpFwdLeft));
        Assert.False(taken.gameObject.activeSelf);
        Assert.Null(world.Squares[25].Checkers);
        Assert.True(world.Squares[32].Checkers.IsRed);
        Assert.Equal("11", world.RedScore.text);
        Assert.Equal((1, 8), (world.RedValidCount, world.RedInvalidCount));
    }
}
