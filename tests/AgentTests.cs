/*
 * Runs the checkers agents on the built scene and checks their rewards, the swap to the endgame
 * model, the timer lines in the log and the sensor-grid dump. Each test lays a small board through
 * SceneTest.Start, whose first step already lets the agents act. It then steps the engine or moves
 * its clock, and reads back the agents, labels or files. RedTakesTheLastPiece is shared: Red's one
 * jump leaves White with nothing, so the next step ends the game.
 */
using System.IO;
using System.Linq;
using Unity.MLAgents.Policies;
using UnityEngine;
using Xunit;

public class AgentTests : SceneTest
{
    // Red's only move takes White's last piece.
    static readonly string[] RedTakesTheLastPiece = {
        "--------", "--------", "--------", "--------",
        "---w----",
        "--r-----",
        "--------", "--------" };

    [Fact]
    public void CrowningAndTakingRewardTheAgentAndTheEpisodeEndZeroesIt()
    {
        // Red's pawn on square 49 reaches row 7 in the first step and is crowned, and the test
        // expects a cumulative reward of 0.8 - 0.1, to five decimal places.
        WorldController world = Start(new[] {
            "------w-",
            "-r------",
            "--------", "--------", "--------", "--------", "--------", "--------" });
        Assert.Equal(CheckersController.PieceType.RedKing, world.RedCheckers[0].Type);
        Assert.Equal(0.8f - 0.1f, world.RedController.GetCumulativeReward(), 5);

        // Red jumps from 18 over 27 to 36 and gets a reward of 1. The next step counts the game,
        // and EndEpisode sets the cumulative reward back to 0.
        world = Start(RedTakesTheLastPiece);
        Assert.Equal(1f, world.RedController.GetCumulativeReward(), 5);
        Engine.Step();
        Assert.Equal("1", world.TotalGames.text);
        Assert.Equal(0f, world.RedController.GetCumulativeReward());
    }

    [Fact]
    public void InferenceModelSwitchesToTheEndgameOnceASideHasTakenSix()
    {
        // Each side has 7 pieces, so 12 - 7 = 5 pieces of each side count as taken before anything
        // moves.
        WorldController world = Start(new[] {
            "w-w-w-w-",
            "-w-w----",
            "--------", "--------",
            "---w----",
            "--r-----",
            "-r-r-r-r",
            "r-r-----" }, "inference", "step");
        BehaviorParameters parameters = world.WhiteController.GetComponent<BehaviorParameters>();
        Assert.Equal(("Game", world.Model), (world.ModelText.text, parameters.Model));

        // In step mode "space" plays one move. Red's only legal move is the jump from 18 over 27,
        // which raises Red's count from 5 to 6, so White's label and model change to the endgame
        // pair.
        Engine.Step("space");
        Assert.Equal(("Endgame", world.EndGameModel), (world.ModelText.text, parameters.Model));
    }

    [Fact]
    public void LogGetsATimerLineEachMinuteAndAppendResumesThePeriods()
    {
        // The game ends on the next step, and a clock moved 61 seconds ahead brings the first
        // timer line. Red's score of 12 is the 11 pieces missing from the board plus the jump.
        Start(RedTakesTheLastPiece);
        Engine.Step();
        Engine.MoveClock(61);
        Engine.Step();
        string line = File.ReadLines("log.txt").Last();
        Assert.StartsWith("TIMER:", line);
        Assert.Contains(" periods=1 games=1 redScore=12 ", line);
        Assert.Contains(" redReward=1 whiteReward=-1 redGames=1 ", line);

        // A second scene in the same directory appends to the log, and its timer line carries on
        // the period count at 2.
        Start(RedTakesTheLastPiece);
        Engine.MoveClock(61);
        Engine.Step();
        Assert.Contains(" periods=2 ", File.ReadLines("log.txt").Last());

        // Build is called directly rather than through Start, so OpenMode is set before the first
        // step. The log then starts over with two lines, and periods restarts at 1.
        Scene.Build().GetComponentInParent<UniverseController>().OpenMode = UniverseController.OpenModeEnum.Overwrite;
        Engine.Step();
        Engine.MoveClock(61);
        Engine.Step();
        Assert.Equal(2, File.ReadLines("log.txt").Count());
        Assert.Contains(" periods=1 ", File.ReadLines("log.txt").Last());
    }

    [Fact]
    public void SensorGridDumpShowsTheBoardAsWhiteSawIt()
    {
        WorldController world = Start(null, "full");
        // The expected rows are taken before Engine.Step moves any piece. Each run of eight
        // squares, starting at square 0, becomes one GRID line.
        string[] expected = Enumerable.Range(0, 8)
            .Select(row => "GRID: " + string.Concat(world.Squares.Skip(row * 8).Take(8).Select(Cell))).ToArray();
        Engine.Step();

        string[] output = Output(world.WhiteController.WriteSensorGrid).Split('\n');
        Assert.Equal(expected, output.Where(l => l.StartsWith("GRID:")));
        Assert.Contains("White count=24", output);
    }

    /// <summary>
    /// An empty square has null Checkers, so Type is null and falls to the blank cell: four spaces
    /// and a slash.
    /// </summary>
    static string Cell(SquareController square) => square.Checkers?.Type switch
    {
        CheckersController.PieceType.RedPawn => "RP/",
        CheckersController.PieceType.RedKing => "RK/",
        CheckersController.PieceType.WhitePawn => "WP/",
        CheckersController.PieceType.WhiteKing => "WK/",
        _ => "    /",
    };
}
