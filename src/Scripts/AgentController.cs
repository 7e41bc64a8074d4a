/*
 * Drives one side of a checkers game as an ML-Agents agent. It masks the 96-way discrete action
 * down to the legal moves the WorldController reports, decodes the chosen action into a checker
 * and a move type, applies the move, and shapes the reward from promotions, jumps and the change
 * in the other side's jump count. WriteSensorGrid reads private ML-Agents fields by reflection to
 * print the grid sensor's buffer as a board. Start must run before the first mask or action,
 * because both use worldController.
 */
using System;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using System.Reflection;
using System.Collections.Generic;
using System.IO;

public class AgentController : Agent
{
    readonly Queue<string> previousMoves = new Queue<string>();
    public GameObject World;
    public SideEnum side;
    protected WorldController worldController;
    protected UniverseController universeController;
    public AgentController otherAgent;
    GridSensorBase gridSensorBase;
    public enum SideEnum { Red, White };

    public SideEnum OtherSide
    {
        get { return side == SideEnum.White ? SideEnum.Red : SideEnum.White; }
    }
    void Start()
    {
        // The universe controller comes from World's parent, while worldController is searched
        // upward starting at World itself.
        universeController = World.transform.parent.GetComponent<UniverseController>();
        worldController = World.GetComponentInParent<WorldController>();
    }

    void InitGrids()
    {
        // Assumes the first registered sensor is a StackingSensor wrapping a GridSensorBase; any
        // other layout throws InvalidCastException on these casts.
        List<ISensor> sensors = GetSensors(this);
        var stackingSensor = (StackingSensor)sensors[0];
        gridSensorBase = (GridSensorBase)GetWrappedSensor(stackingSensor);
    }
    public void WriteSensorGrid()
    {
        // Only the White agent prints; the Red agent returns at once.
        if (side == SideEnum.Red)
            return;

        // The grid sensor is looked up on first use and then cached.
        if (gridSensorBase == null)
            InitGrids();

        var percepts = GetPerceptionBuffer(gridSensorBase);
        WriteSensorSection(percepts);
    }

    public void WriteSensorSection(float[] f)
    {
        int count = 0;
        string tot = "";
        string values = "";
        // Reads the first 256 values as 64 cells of four one-hot channels; for example 0,0,1,0
        // forms "0010" and prints as WP, while any other pattern, including all zeros, prints as
        // four spaces.
        for (int i = 1; i <= 256; i++)
        {
            values += f[i - 1].ToString();
            if ((i % 4) == 0)
            {
                string cell;
                if (values.Equals("1000"))
                    cell = "RP";
                else if (values.Equals("0100"))
                    cell = "RK";
                else if (values.Equals("0010"))
                    cell = "WP";
                else if (values.Equals("0001"))
                    cell = "WK";
                else
                    cell = "    ";

                tot += cell + "/";
                values = "";
            }
            // Every 32 values, which is eight cells, one board row is logged and the row buffer
            // cleared.
            if (i % 32 == 0)
            {
                Debug.Log("GRID: " + tot);
                tot = "";
            }
            // count tallies the nonzero entries among the 256 values.
            if (f[i - 1] == 0)
                continue;
            count++;
        }
        Debug.Log(side + " count=" + count);
    }

    public static float[] GetPerceptionBuffer(GridSensorBase obj)
    {
        // If no field of this name exists, GetField returns null and GetValue throws
        // NullReferenceException.
        return (float[])typeof(GridSensorBase).GetField("m_PerceptionBuffer",
            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
    }

    public static List<ISensor> GetSensors(Agent obj)
    {
        return (List<ISensor>)typeof(Agent).GetField("sensors",
            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
    }
    public static ISensor GetWrappedSensor(StackingSensor obj)
    {
        return (ISensor)typeof(StackingSensor).GetField("m_WrappedSensor",
            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
    }

    public static T CreateInstance<T>(params object[] args)
    {
        var type = typeof(T);
        // Invokes a non-public instance constructor matching args, finding the type
        // case-sensitively by full name in T's own assembly.
        var instance = type.Assembly.CreateInstance(
            type.FullName, false,
            BindingFlags.Instance | BindingFlags.NonPublic,
            null, args, null, null);
        return (T)instance;
    }

    public override void OnEpisodeBegin()
    {
        base.OnEpisodeBegin();
        // The queue is emptied and reseeded with the same five entries at the start of every
        // episode.
        previousMoves.Clear();
        previousMoves.Enqueue("1");
        previousMoves.Enqueue("2");
        previousMoves.Enqueue("3");
        previousMoves.Enqueue("4");
        previousMoves.Enqueue("5");
    }

    public override void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
    {
        const int branch = 0;
        // All 96 actions, 12 checker slots of 8 move types each, start disabled, and only legal
        // moves are re-enabled.
        for (int i = 0; i < 96; i++) // disable all
        {
            actionMask.SetActionEnabled(branch, i, false);
        }
        List<Move> moves = worldController.GetAllLegalMoves(side);
        foreach (var move in moves)
        {
            SquareController square = worldController.Squares[move.squareIndex];
            // Action index is the checker's position in its side's list times 8 plus the move type
            // value; the checker at position 3 with move type 5 enables action 29.
            var index = worldController.ColorCheckers(side).IndexOf(square.Checkers);
            index *= 8;
            index += (int)move.moveType;
            actionMask.SetActionEnabled(branch, index, true);
        }
    }

    public override void CollectObservations(VectorSensor sensor)
    {
        sensor.AddObservation(side == SideEnum.Red);
        // Scores are divided by 12, so a count of 6 is observed as 0.5.
        sensor.AddObservation((float)worldController.RedScoreCount / 12);
        sensor.AddObservation((float)worldController.WhiteScoreCount / 12);
    }

    public override void OnActionReceived(ActionBuffers actionBuffers)
    {
        var act = actionBuffers.DiscreteActions;
        int nn = act[0];
        // Reverses the mask encoding: action 29 gives checker index 3 and move type 5.
        int index = nn / 8;
        int move = nn % 8;
        var checker = worldController.ColorCheckers(side)[index];
        int snum = checker.CurrentSquare.Index;
        WorldController.MoveType dir = (WorldController.MoveType)move;
        int takenBefore = worldController.GetCountOfJumps(OtherSide);
        WorldController.MoveReturn ret = worldController.Move(side, snum, dir);

        // A move the WorldController rejects ends the turn with no reward and skips promotion,
        // trace and jump scoring.
        if (ret != WorldController.MoveReturn.OK)
        {
            Debug.Log($"MOVE: {side} nnMove={nn} square={snum} move={move} move={dir} ret={ret}");
            worldController.SignalAgentDone(side);
            return;
        }

        // Checked after the move, so CurrentSquare is the landing square; reaching row 7 for Red
        // or row 0 for White makes a king and adds 0.8.
        if (checker.Type == CheckersController.PieceType.RedPawn && checker.CurrentSquare.Row == 7)
        {
            checker.Type = CheckersController.PieceType.RedKing;
            Reward(0.8f);
        }

        if (checker.Type == CheckersController.PieceType.WhitePawn && checker.CurrentSquare.Row == 0)
        {
            checker.Type = CheckersController.PieceType.WhiteKing;
            Reward(0.8f);
        }

        if (WorldController.Stepping || WorldController.PersonIsPlaying)
        {
            using StreamWriter sw = File.AppendText(@"trace.txt");
            // Red lines are indented three spaces; each line holds the checker name and the
            // from/to square indices.
            string sep = (checker.Side == SideEnum.White) ? "" : "   ";
            int snum2 = checker.CurrentSquare.Index;
            sw.WriteLine($"{checker.name} {sep}{snum}/{snum2}/{dir}");
        }
        int takenAfter = worldController.GetCountOfJumps(OtherSide);
        // Giving the other side more captures costs 0.8; lowering its count with a plain move
        // earns 0.8, which nets 0.7 after the -0.1 below.
        if (takenAfter > takenBefore)
            Reward(-0.8f);
        if (takenAfter < takenBefore)
        {
            switch (dir)
            {
                case WorldController.MoveType.BackLeft:
                case WorldController.MoveType.BackRight:
                case WorldController.MoveType.FwdLeft:
                case WorldController.MoveType.FwdRight:
                    Reward(0.8f);
                    break;
            }
        }

        switch (dir)
        {
            case WorldController.MoveType.BackLeft:
            case WorldController.MoveType.BackRight:
            case WorldController.MoveType.FwdLeft:
            case WorldController.MoveType.FwdRight:
                Reward(-0.1f); // if a normal move
                break;
            case WorldController.MoveType.JumpBackLeft:
            case WorldController.MoveType.JumpBackRight:
            case WorldController.MoveType.JumpFwdLeft:
            case WorldController.MoveType.JumpFwdRight:
                // A jump that also promotes earns 1.8 in total.
                Reward(1f);
                break;
        }
        worldController.SignalAgentDone(side);
    }
    void Reward(float reward)
    {
        AddReward(reward);
    }
    /// <summary>
    /// Writes nothing into actionsOut.
    /// </summary>
    public override void Heuristic(in ActionBuffers actionsOut)
    {
    }
}
