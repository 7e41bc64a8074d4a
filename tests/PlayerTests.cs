/*
 * Plays the scene through input lines: a person's clicks for Red, the stepping keys and the check
 * box. "click x y" names column x and row y, so "click 2 2" selects the red pawn on square 18 and
 * a second click names the target. A bad target prints Bad Person Move with its MoveReturn. The
 * tests then read the squares, the counters and the files the keys write.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerTests : SceneTest
{
    static readonly string[] RedBesideWhite = {
        "-------w",
        "--------", "--------", "--------",
        "-w------",
        "--r-----",
        "--------", "--------" };

    [Fact]
    public void PersonMovesAndJumpsRedByClicksAndWhiteAnswers()
    {
        WorldController world = Start(RedBesideWhite, "person");
        CheckersController red = world.Squares[18].Checkers;
        // The "w" key writes the board to moves.txt, with each row as a C# string literal.
        Engine.Step("w");
        Assert.Contains("new string (\"--r-----\"),", File.ReadAllText("moves.txt"));
        Engine.Step("click 2 2");
        // Square 9, back-left of 18, can be reached only by a king. Square 36 would mean jumping
        // the empty 27.
        Assert.Contains("Bad Person Move=MustBeKing", Output(() => Engine.Step("click 1 1")));
        Assert.Contains("Bad Person Move=CantJumpEmptySpot", Output(() => Engine.Step("click 4 4")));
        Assert.Same(red, world.Squares[18].Checkers);

        // A plain step to 27 moves the selected pawn. One more step lets White answer, and
        // trace.txt records the from square, the to square and the move type.
        Engine.Step("click 3 3");
        Engine.Step();
        Assert.Same(red, world.Squares[27].Checkers);
        Assert.Contains("18/27/FwdRight", File.ReadAllText("trace.txt"));
        Assert.Equal(1, world.WhiteMoves);

        world = Start(RedBesideWhite, "person");
        CheckersController white = world.Squares[25].Checkers;
        // Clicking 32 jumps over White's 25. With 10 of White's pieces already missing, Red's
        // score becomes 11.
        Engine.Step("click 2 2");
        Engine.Step("click 0 4");
        Assert.False(white.gameObject.activeSelf);
        Assert.True(world.Squares[32].Checkers.IsRed);
        Assert.Equal("11", world.RedScore.text);

        // A click two squares to the right is no move: the king stays and takes nothing.
        world = Start(new[] {
            "--------", "--------", "--------",
            "----R---",
            "---w----",
            "--------", "--------", "--------" }, "person");
        // The "R" on square 36 is a red king, and White's pawn stands on 27.
        Engine.Step("click 4 4");
        Assert.Contains("Bad Person Move=InvalidSquare", Output(() => Engine.Step("click 6 4")));
        Assert.True(world.Squares[36].Checkers.IsRed);
        Assert.True(world.Squares[27].Checkers.IsWhite);
    }

    [Fact]
    public void SteppingKeysMoveWriteTheBoardTheLegalMovesAndTheSensorGrid()
    {
        // Step mode on the full board: each "space" plays one move, first Red's and then White's.
        WorldController world = Start(null, "step", "full");
        Engine.Step("space");
        Assert.Equal((1, 0), (world.RedMoves, world.WhiteMoves));
        Engine.Step("space");
        Engine.Step("w");
        Engine.Step("l");
        // "w", "l" and "." write the board, the legal moves and the sensor grid. The output of "."
        // is captured to count its GRID lines.
        string output = Output(() => Engine.Step("."));

        Assert.Equal((1, 1), (world.RedMoves, world.WhiteMoves));
        Assert.Equal(10, File.ReadAllLines("moves.txt").Length);
        Assert.Contains("RED ----", File.ReadAllText("legalMoves.txt"));
        Assert.Equal(8, output.Split('\n').Count(l => l.StartsWith("GRID:")));
        Assert.Contains("White count=24", output);

        // In step mode, a minute on the clock adds no TIMER line to the log.
        Engine.MoveClock(61);
        Engine.Step();
        Assert.DoesNotContain("TIMER", File.ReadAllText("log.txt"));
    }

    [Fact]
    public void ClickOnTheCheckBoxTogglesIt()
    {
        Start(null, "step");
        // A click at column 9, row 0, past the board's columns, lands on the box. Each click flips
        // On and switches its material between Active and Inactive.
        CheckBox box = Engine.Objects.Single(o => o.name == "CheckBox").GetComponent<CheckBox>();
        Engine.Step("click 9 0");
        Assert.Equal((true, "Active"), (box.On, box.GetComponent<Renderer>().material.name));
        Engine.Step("click 9 0");
        Assert.Equal((false, "Inactive"), (box.On, box.GetComponent<Renderer>().material.name));
    }
}
