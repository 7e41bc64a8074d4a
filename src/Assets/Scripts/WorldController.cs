/*
 * Runs one board of checkers between two ML-Agents players, Red and White, and acts as the rules
 * engine they play through. LocalUpdate is a turn loop: it asks one agent at a time for a
 * decision, waits for the AgentIsDone flag, and ends the episode with rewards when a stop
 * condition holds. Agents act through the public Move, which checks the request and goes through
 * MoveTest, JumpTest, Jump and MoveMake. All of these read and write the shared CurrentPiece
 * cursor, so that cursor must point at the moving piece before any test or move runs. SetupBoard
 * lays out the pieces from a text layout, and WriteBoard writes the live board back in the same
 * format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Barracuda;
using Unity.MLAgents.Policies;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

public class WorldController : MonoBehaviour
{
    /// <summary>
    /// Parent controller that receives the per-episode statistics in LocalUpdate.
    /// </summary>
    private UniverseController universeController;

    [HideInInspector]
    public List<CheckersController> RedCheckers = new List<CheckersController>();
    [HideInInspector]
    public List<CheckersController> WhiteCheckers = new List<CheckersController>();

    /// <summary>
    /// Red agent; when PersonIsPlaying is set, a human plays Red's turns instead and this agent
    /// only gets rewards and episode ends.
    /// </summary>
    public AgentController RedController;
    public AgentController WhiteController;
    /// <summary>
    /// Network used by both agents in inference mode until either side has captured six pieces;
    /// EndGameModel is used after that (see UpdateModel).
    /// </summary>
    public NNModel Model;
    public NNModel EndGameModel;
    /// <summary>
    /// Taken from WhiteController only; its BehaviorType decides whether UpdateModel swaps networks
    /// for both sides.
    /// </summary>
    private BehaviorParameters behaviorParameters;
    public TextMeshPro RedScore;
    public TextMeshPro WhiteScore;
    public TextMeshPro ActiveScore;
    public TextMeshPro RedValid;
    public TextMeshPro RedInvalid;
    public TextMeshPro WhiteValid;
    public TextMeshPro WhiteInvalid;
    public TextMeshPro TotalGames;
    public TextMeshPro ModelText;

    /// <summary>
    /// Pieces captured by each side: SetupBoard counts each missing red checker toward
    /// WhiteScoreCount and each missing white checker toward RedScoreCount, and a score of 12 ends
    /// the game.
    /// </summary>
    [HideInInspector]
    public int RedScoreCount, WhiteScoreCount;
    /// <summary>
    /// ActiveScoreCount is reset to 24 on every setup and drops by one per capture in Jump.
    /// </summary>
    private int ActiveScoreCount, TotalGamesCount;
    /// <summary>
    /// Turns requested per side in this game; reaching MovesPerGame ends it as expired.
    /// </summary>
    [HideInInspector]
    public int RedMoves, WhiteMoves;
    /// <summary>
    /// Accepted and rejected move requests, used for the valid ratio sent to the universe
    /// controller.
    /// </summary>
    [HideInInspector]
    public int RedValidCount, RedInvalidCount, WhiteValidCount, WhiteInvalidCount;
    /// <summary>
    /// Zeroed by every SetupBoard, so the values reported at episode end only cover the game that
    /// just ended.
    /// </summary>
    [HideInInspector]
    public int RedGameCount, WhiteGameCount, DrawGameCount, ExpiredGameCount;
    
    /// <summary>
    /// Every checker under this object, captured or not; captured ones stay in the array with their
    /// GameObject inactive.
    /// </summary>
    [HideInInspector]
    public CheckersController[] Checkers;
    /// <summary>
    /// Sorted in Start so that the array index equals row * 8 + col, which every index calculation
    /// here relies on.
    /// </summary>
    [HideInInspector]
    public SquareController[] Squares;


    /// <summary>
    /// Shared cursor for MoveTest, JumpTest, Jump and MoveMake; GetAllLegalMoves and Move overwrite
    /// it.
    /// </summary>
    [HideInInspector]
    public CheckersController CurrentPiece { get; set; }

    /// <summary>
    /// Returns the live list for the side, not a copy, so changes through it affect SetupBoard's
    /// placement order.
    /// </summary>
    public List<CheckersController> ColorCheckers(AgentController.SideEnum side) {
        if (side == AgentController.SideEnum.Red) {
            return RedCheckers;
        } else {
            return WhiteCheckers;
        }
    }

    /// <summary>
    /// When true, the next LocalUpdate ends the game; SetupBoard clears it.
    /// </summary>
    [HideInInspector]
    public bool AgentRepeating { get; set; }



    /// <summary>
    /// Directions are from the moving side's point of view, since MoveTest mirrors them for White;
    /// Reset rebuilds the board instead of moving a piece.
    /// </summary>
    public enum MoveType { FwdLeft, FwdRight, BackLeft, BackRight, JumpFwdLeft, JumpFwdRight, JumpBackLeft, JumpBackRight, Reset };
    public enum MoveReturn { OK, MoveOffBoard, PieceAlreadyThere, MustBeKing, InvalidSquare, NoPieceAtThatSquare, PlayingWrongSide, CantJumpEmptySpot, MustJumpOponentsPiece };

    /// <summary>
    /// True only for the four two-square capture moves.
    /// </summary>
    private bool IsJump(MoveType moveType) {
        bool r = false;

        switch (moveType) {
            case MoveType.JumpFwdLeft: 
            case MoveType.JumpFwdRight: 
            case MoveType.JumpBackLeft: 
            case MoveType.JumpBackRight:
                r = true;
                break;
            default:
                break;
        }

        return r;

    }

    // Start is called before the first frame update
    void Start() {
        // Start builds the colour lists, orders the squares and lays out the first game, so it
        // must run before any move request.
        universeController = GetComponentInParent<UniverseController>();

        Checkers = GetComponentsInChildren<CheckersController>();
        foreach (CheckersController cc in Checkers) {
            if (cc.IsRed)
                RedCheckers.Add(cc);
            if (cc.IsWhite)
                WhiteCheckers.Add(cc);
        }

        Squares = GetComponentsInChildren<SquareController>();
        // Orders squares by the number after the first four characters of each name, compared as
        // numbers: a suffix of 10 sorts after 9, not after 1.
        Array.Sort(Squares, delegate(SquareController m, SquareController n) {
            short mm = Int16.Parse(m.name.Substring(4));
            short nn = Int16.Parse(n.name.Substring(4));

            return mm-nn;
        } );

        


        // Must be set before SetupBoard, because SetupBoard ends with UpdateModel, which reads it.
        behaviorParameters = WhiteController.GetComponent<BehaviorParameters>();
        SetupBoard();

        // Stepping is read only here, so setting it later does not start the key handler.
        if (Stepping) {
            StartCoroutine(SteppingHandler());
        }
    }

    /// <summary>
    /// Manual control: each key press runs at most one action, with space advancing the turn loop
    /// by a single LocalUpdate.
    /// </summary>
    IEnumerator SteppingHandler() {
        while (true) {
            yield return new WaitUntil(() => Keyboard.current.anyKey.wasPressedThisFrame);

            if (Keyboard.current.spaceKey.wasPressedThisFrame) {
                LocalUpdate();
            } else if (Keyboard.current.periodKey.wasPressedThisFrame) {
                WhiteController.WriteSensorGrid();
            } else if (Keyboard.current.wKey.wasPressedThisFrame) {
                WriteBoard();
            } else if (Keyboard.current.lKey.wasPressedThisFrame) {
                PrintLegalMoves();
            }
        }
    }

    /// <summary>
    /// Appends White's and then Red's legal moves to legalMoves.txt; as a side effect CurrentPiece
    /// ends up on the last checker in Checkers.
    /// </summary>
    public void PrintLegalMoves() {
        List<Move> moves;

        moves = GetAllLegalMoves(AgentController.SideEnum.White);
        using (StreamWriter sw = File.AppendText("legalMoves.txt")) {
            sw.WriteLine("WHITE --------------------------------------------");
            foreach (Move m in moves) {
                sw.WriteLine(m.Printable());
            }
        }

        moves = GetAllLegalMoves(AgentController.SideEnum.Red);
        using (StreamWriter sw = File.AppendText("legalMoves.txt")) {
            sw.WriteLine("RED --------------------------------------------");
            foreach (Move m in moves) {
                sw.WriteLine(m.Printable());
            }
        }
    }

    /// <summary>
    /// Because GetAllLegalMoves drops plain moves whenever a jump exists, the result is either 0 or
    /// the full count of legal moves.
    /// </summary>
    public int GetCountOfJumps(AgentController.SideEnum side) {
        int ret = 0;
        List<Move> moves = GetAllLegalMoves(side);
        foreach (Move m in moves) {
            switch (m.moveType) {
                case MoveType.JumpFwdLeft:
                case MoveType.JumpFwdRight:
                case MoveType.JumpBackLeft:
                case MoveType.JumpBackRight:
                    ret++;
                    break;
            }
        }

        return ret;
    }

    /// <summary>
    /// The side argument is ignored; any call releases LocalUpdate to start the next turn.
    /// </summary>
    public void SignalAgentDone(AgentController.SideEnum side) {
        AgentIsDone = true;
    }

    bool PersonIsDone;
    /// <summary>
    /// Turns a clicked destination square into a Red move type from the index difference, using the
    /// +7/+9 per-row steps of the row * 8 + col layout. Example: a piece on 10 (row 1, col 2)
    /// clicked to 17 gives +7, FwdLeft, which lands on row 2, col 1 = 17.
    /// </summary>
    public void SignalPersonIsDone(SquareController newSquareController) {
        SquareController clickedSquareController = newSquareController;
        SquareController oldSquareController = CurrentPiece.CurrentSquare;
        int idx = newSquareController.Index - oldSquareController.Index;
        // A difference that matches no case keeps this default, so the move is tested as a
        // backward-left jump.
        MoveType moveType = MoveType.JumpBackLeft;
        switch (idx) {
            case -18:
                moveType = MoveType.JumpBackLeft;
                break;
            case -14:
                moveType = MoveType.JumpBackRight;
                break;
            case -9:
                moveType = MoveType.BackLeft;
                break;
            case -7:
                moveType = MoveType.BackRight;
                break;
            case 7:
                moveType = MoveType.FwdLeft;
                break;
            case 9:
                moveType = MoveType.FwdRight;
                break;
            case 14:
                moveType = MoveType.JumpFwdLeft;
                break;
            case 18:
                moveType = MoveType.JumpFwdRight;
                break;
        }

        Debug.Log(oldSquareController.Index.ToString() + "->" + newSquareController.Index.ToString() + "=" + idx.ToString());

        // After either test, oldSquareController is the piece's square and newSquareController the
        // square the rules would land on.
        MoveReturn moveReturn = IsJump(moveType) ? JumpTest(moveType, out oldSquareController, out newSquareController) : MoveTest(moveType, out oldSquareController, out newSquareController);
        // Rejects clicks whose index difference matches but whose real target differs, such as a
        // step that would wrap across a board edge.
        if (moveReturn == MoveReturn.OK && newSquareController != clickedSquareController) {
            moveReturn = MoveReturn.InvalidSquare;
        }
        if (moveReturn != MoveReturn.OK) {
            Debug.Log("Bad Person Move=" + moveReturn.ToString());
            return;
        }

        // The jumped square is one diagonal step from the start, half of the 14 or 18 jump offset.
        if (IsJump(moveType)) {
            int idx2 = 0;
            switch (moveType) {
                case WorldController.MoveType.JumpBackLeft:
                    idx2 = oldSquareController.Index - 9;
                    break;
                case WorldController.MoveType.JumpBackRight:
                    idx2 = oldSquareController.Index - 7;
                    break;
                case WorldController.MoveType.JumpFwdLeft:
                    idx2 = oldSquareController.Index + 7;
                    break;
                case WorldController.MoveType.JumpFwdRight:
                    idx2 = oldSquareController.Index + 9;
                    break;
            }

            SquareController squareControllerTake = Squares[idx2];

            Debug.Log("Take: " + CurrentPiece.name + " takes " + squareControllerTake.Checkers.name + " from " + oldSquareController.Index.ToString() + " to " + newSquareController.Index.ToString() + " over " + squareControllerTake.Index.ToString());

            squareControllerTake.Checkers.gameObject.SetActive(false);
            squareControllerTake.Checkers = null;
            squareControllerTake.gameObject.SetActive(true);

            // Only Red's score goes up here, since this path runs on Red's turn when a human
            // plays.
            RedScoreCount++;
            RedScore.text = RedScoreCount.ToString() ;
        }

        MoveMake(oldSquareController, newSquareController);
        using (StreamWriter sw = File.AppendText("trace.txt")) {
            string str = oldSquareController.Index.ToString() + "/" + newSquareController.Index.ToString() + "/" + moveType.ToString();
            string sep = "   ";
            sw.WriteLine(CurrentPiece.name + " " + sep + str);
        }

        // Promotes a red pawn that reaches row 7, the far row for Red.
        if (CurrentPiece.Type == CheckersController.PieceType.RedPawn && CurrentPiece.CurrentSquare.Row == 7) {
            CurrentPiece.Type = CheckersController.PieceType.RedKing;
        }

        PersonIsDone = true;
    }


    /// <summary>
    /// Runs during a human Red turn; while it waits, AgentIsDone stays false, so LocalUpdate does
    /// nothing until a move is accepted.
    /// </summary>
    IEnumerator PersonIsPlayingHandler() {
        do {
            yield return new WaitUntil(() => { return PersonIsDone || Keyboard.current.anyKey.wasPressedThisFrame; });

            if (Keyboard.current.anyKey.wasPressedThisFrame) {
                if (Keyboard.current.wKey.wasPressedThisFrame) {
                    WriteBoard();
                } else if (Keyboard.current.lKey.wasPressedThisFrame) {
                    Debug.Log("Print Legal Moves");
                    PrintLegalMoves();
                }
            }
        } while (!PersonIsDone);

        // Clears the flag for the next human turn and then hands control back to LocalUpdate,
        // which gives White its turn.
        PersonIsDone = false;
        AgentIsDone = true;
    }

    /// <summary>
    /// Outside stepping mode, the turn loop advances once per physics step.
    /// </summary>
    public void FixedUpdate() {
        if (!Stepping) {
            LocalUpdate();
        }
    }

    /// <summary>
    /// Alternates turns: Red is asked first after every setup.
    /// </summary>
    private bool RedIsNext = true;
    /// <summary>
    /// Starts true so the first LocalUpdate issues a request; it is set false when a decision is
    /// requested and true again by SignalAgentDone or the human handler.
    /// </summary>
    private bool AgentIsDone = true;

    /// <summary>
    /// Static, so it applies to every board in the scene.
    /// </summary>
    [HideInInspector]
    public static bool PersonIsPlaying = false;
    [HideInInspector]
    public static bool Stepping = false;
    /// <summary>
    /// Turn limit per side; SetupBoard sets it to 150 for a full 24-piece layout and 80 for any
    /// partial one.
    /// </summary>
    private int MovesPerGame = 150;
    /// <summary>
    /// Does nothing while a turn is pending; otherwise it either ends the game or requests the next
    /// side's decision.
    /// </summary>
    private void LocalUpdate() {
        if (AgentIsDone) {

            // Calls GetAllLegalMoves for both sides, which moves CurrentPiece.
            bool bothCanMove = CanBothSidesMove();

            // The game ends when a side has no legal move, the agent is flagged as repeating, a
            // side has captured 12 pieces, or a side has used MovesPerGame turns.
            if (!bothCanMove || AgentRepeating || RedScoreCount == 12 || WhiteScoreCount == 12 || RedMoves >= MovesPerGame || WhiteMoves >= MovesPerGame) {
                TotalGamesCount++;
                TotalGames.text = TotalGamesCount.ToString() ;

                float redRatio = 0;
                if (RedInvalidCount + RedValidCount != 0) {
                    // Share of accepted requests: 30 valid and 10 invalid gives 30 / 40 = 0.75;
                    // with no requests the ratio stays 0.
                    redRatio = (float)RedValidCount / (RedInvalidCount + RedValidCount);
                }

                float whiteRatio = 0;
                if (WhiteInvalidCount + WhiteValidCount != 0) {
                    whiteRatio = (float)WhiteValidCount / (WhiteInvalidCount + WhiteValidCount);
                }

                bool bInterrupted = false;

                // The turn limit is checked first, so a game that runs out of turns counts as
                // expired even when one side is ahead.
                if (RedMoves >= MovesPerGame || WhiteMoves >= MovesPerGame) {
                    ExpiredGameCount++;
                    bInterrupted = true;
                    WhiteController.SetReward(0);
                    RedController.SetReward(0);
                } else if (WhiteScoreCount == RedScoreCount) {
                    DrawGameCount++;
                    bInterrupted = true;
                    WhiteController.SetReward(0);
                    RedController.SetReward(0);
                } else if (WhiteScoreCount > RedScoreCount) {
                    WhiteGameCount++;
                    WhiteController.SetReward(1);
                    RedController.SetReward(-1);
                } else {
                    RedGameCount++;
                    RedController.SetReward(1);
                    WhiteController.SetReward(-1);
                }

                if (Stepping || PersonIsPlaying) {
                    Debug.Log("END GAME: CanBothMove=" + bothCanMove.ToString() + " Repeating=" + AgentRepeating.ToString() + " redMoves=" + RedMoves + " whiteMoves=" + WhiteMoves + " redScore=" + RedScoreCount + " whiteScore=" + WhiteScoreCount + " redGames=" + RedGameCount + " whiteGames=" + WhiteGameCount + " drawGames=" + DrawGameCount + " expiredGames=" + ExpiredGameCount);
                }

                // this needs to happen before the ep is ended because that zeros the cumulative reward
                universeController.OnEpisodeEnd(RedScoreCount, WhiteScoreCount, redRatio, whiteRatio, RedMoves, WhiteMoves,
                                               RedController.GetCumulativeReward(), WhiteController.GetCumulativeReward(),
                                               RedGameCount, WhiteGameCount, DrawGameCount, ExpiredGameCount);

                // Expired and drawn games are reported as interrupted, so they are not treated as
                // real episode ends.
                if (bInterrupted) {
                    RedController.EpisodeInterrupted();
                    WhiteController.EpisodeInterrupted();
                } else {
                    RedController.EndEpisode();
                    WhiteController.EndEpisode();
                }

                // The new layout is placed right after the episode ends, before the next decision
                // is requested.
                SetupBoard();

                AgentIsDone = true;
                RedIsNext = true;
            } else {
                AgentIsDone = false;

                if (RedIsNext) {
                    RedIsNext = false;
                    
                    if (PersonIsPlaying) {
                        StartCoroutine(PersonIsPlayingHandler());
                    } else {
                        RedController.RequestDecision();
                    }

                    // The counter goes up when the decision is requested, not when the move is
                    // accepted.
                    RedMoves++;
                } else {
                    RedIsNext = true;

                    WhiteController.RequestDecision();
                    WhiteMoves++;
                }
            }
        }
    }

    /// <summary>
    /// Adds a plain move for CurrentPiece only if the target square is on the board and empty.
    /// </summary>
    void MoveTestPlus(AgentController.SideEnum side, MoveType moveType, List<Move> moves) {
        SquareController oldSquareController;
        SquareController newSquareController;
        if (MoveTest(moveType, out oldSquareController, out newSquareController) == MoveReturn.OK) {
            moves.Add(new Move(side, oldSquareController.Index, moveType));
        }
    }

    /// <summary>
    /// Returns whether the jump was legal, so the caller can tell that a capture exists.
    /// </summary>
    bool JumpTestPlus(AgentController.SideEnum side, MoveType moveType, List<Move> moves) {
        bool r = false;
        SquareController oldSquareController;
        SquareController newSquareController;
        if (JumpTest(moveType, out oldSquareController, out newSquareController) == MoveReturn.OK) {
            r = true;
            moves.Add(new Move(side, oldSquareController.Index, moveType));
        }

        return r;
    }

    /// <summary>
    /// Builds the legal moves for one side by pointing CurrentPiece at each active checker of that
    /// side and testing every direction its type allows; pawns test only forward moves.
    /// </summary>
    public List<Move> GetAllLegalMoves(AgentController.SideEnum side) {
        List<Move> moves = new List<Move>();
        bool containsAJump = false;

        foreach (CheckersController cc in Checkers) {
            // Assigned before the side and active checks, so after the loop CurrentPiece is always
            // the last checker in Checkers, whatever its side.
            CurrentPiece = cc;
            if (cc.Side != side) {
                continue;
            }
            if (!cc.gameObject.activeSelf) {
                continue;
            }

            switch (cc.Type) {
                case CheckersController.PieceType.RedPawn:
                case CheckersController.PieceType.WhitePawn:
                    MoveTestPlus(side, MoveType.FwdLeft, moves);
                    MoveTestPlus(side, MoveType.FwdRight, moves);

                    if (JumpTestPlus(side, MoveType.JumpFwdLeft, moves)) {
                        containsAJump = true;        
                    }

                    if (JumpTestPlus(side, MoveType.JumpFwdRight, moves)) {
                        containsAJump = true;
                    }

                    break;
                case CheckersController.PieceType.RedKing:
                case CheckersController.PieceType.WhiteKing:
                    MoveTestPlus(side, MoveType.FwdLeft, moves);
                    MoveTestPlus(side, MoveType.FwdRight, moves);
                    MoveTestPlus(side, MoveType.BackLeft, moves);
                    MoveTestPlus(side, MoveType.BackRight, moves);

                    if (JumpTestPlus(side, MoveType.JumpFwdLeft, moves)) {
                        containsAJump = true;        
                    }

                    if (JumpTestPlus(side, MoveType.JumpFwdRight, moves)) {
                        containsAJump = true;
                    }

                    if (JumpTestPlus(side, MoveType.JumpBackLeft, moves)) {
                        containsAJump = true;        
                    }

                    if (JumpTestPlus(side, MoveType.JumpBackRight, moves)) {
                        containsAJump = true;
                    }

                    break;
            }
        }


        // check for jump. If there are any jumps, then all moves must be jumps

        if (containsAJump) {
            // Captures are mandatory: non-jumps are collected first and removed afterwards,
            // because removing from moves inside its foreach would throw.
            List<Move> remove = new List<Move>();
            foreach (Move m in moves) {
                if (!IsJump(m.moveType)) {
                    remove.Add(m);
                }
            }

            foreach (Move m in remove) {
                moves.Remove(m);
            }
        }

        return moves;
    }

    /// <summary>
    /// False as soon as either side has no legal move, which LocalUpdate treats as game over.
    /// </summary>
    private bool CanBothSidesMove() {
        int nRed = GetAllLegalMoves(AgentController.SideEnum.Red).Count;
        int nWhite = GetAllLegalMoves(AgentController.SideEnum.White).Count;

        if (nRed == 0 || nWhite == 0) {
            return false;
        } else {
            return true;
        }
    }

    /// <summary>
    /// Appends the live board to moves.txt as a C# string-array literal in the layout format
    /// SetupBoard reads, one 8-character string per row: r/R red pawn/king, w/W white pawn/king, -
    /// empty.
    /// </summary>
    private void WriteBoard() {
        string fileName = "moves.txt";
        Debug.Log("WriteBoard to " + fileName);
        using (StreamWriter sw = File.AppendText(fileName)) {
            string[] strs = new string[8];
            int idx = 0;
            int sqr = 1;
            string accum = "";

            sw.WriteLine("\t\tnew string[] {");
            foreach (SquareController sc in Squares) {
                if (sc.Checkers != null && sc.Checkers.gameObject.activeSelf) {
                    switch (sc.Checkers.Type) {
                        case CheckersController.PieceType.RedPawn:
                            accum += "r";
                            break;
                        case CheckersController.PieceType.RedKing:
                            accum += "R";
                            break;
                        case CheckersController.PieceType.WhitePawn:
                            accum += "w";
                            break;
                        case CheckersController.PieceType.WhiteKing:
                            accum += "W";
                            break;
                    }
                } else {
                    accum += "-";
                }

                // Closes a row after every eighth square, since Squares runs row 0 col 0 to row 7
                // col 7.
                if (sqr++ >= 8) {
                    sqr = 1;
                    accum = "\t\t\tnew string (\"" + accum + "\"),";
                    strs[idx++] = accum;
                    accum = "";
                }
            }
            // Reversed so row 7 is written first; SetupBoard reads the strings from last to first,
            // so the last string becomes row 0.
            Array.Reverse(strs);
            foreach (string str in strs) {
                sw.WriteLine(str);
            }
            sw.WriteLine("\t\t},");
        }
        
    }
    /// <summary>
    /// Resets every per-game counter and label, rebuilds square rows and columns from their sorted
    /// position, and places pieces from a layout chosen from TheBoard.
    /// </summary>
    void SetupBoard() {
        RedScoreCount = 0;
        WhiteScoreCount = 0;
        ActiveScoreCount = 24;
        AgentRepeating = false;
        WhiteMoves = 0;
        RedMoves = 0;
        RedGameCount = 0;
        WhiteGameCount = 0;
        DrawGameCount = 0;
        ExpiredGameCount = 0;
        RedValidCount = 0;
        RedInvalidCount = 0;
        WhiteValidCount = 0;
        WhiteInvalidCount = 0;
        RedScore.text = RedScoreCount.ToString() ;
        WhiteScore.text = WhiteScoreCount.ToString() ;
        ActiveScore.text = ActiveScoreCount.ToString() ;
        RedValid.text = RedValidCount.ToString() ;
        RedInvalid.text = RedInvalidCount.ToString() ;
        WhiteValid.text = WhiteValidCount.ToString() ;
        WhiteInvalid.text = WhiteInvalidCount.ToString() ;

        // Marks a game boundary in trace.txt when a person or the stepper is watching.
        if (Stepping || PersonIsPlaying) {
            using (StreamWriter sw = File.AppendText("trace.txt")) {
                sw.WriteLine("-------------------------------------");
            }
        }

        int ctr = 0;
        foreach (SquareController sc in Squares) {
            sc.Row = ctr / 8;
            sc.Col = ctr % 8;
            sc.Checkers = null;
            ctr++;
        }

        // Every checker starts hidden, so any checker the layout does not place stays inactive and
        // counts as captured below.
        foreach (CheckersController checkers in Checkers) {
            checkers.gameObject.SetActive(false);
        }

        int idxRed = 0;
        int idxWhite = 0;
        string[] board;
        // A single layout is used directly; otherwise one is picked at random for each game.
        if (TheBoard.Length == 1) {
            board = TheBoard[0];
        } else {
            board = TheBoard[rnd.Next(0, TheBoard.Length)];
        }
        int sqIdx = 0;
        int n = 0;
        // Strings are read from last to first, so the last string fills squares 0-7 (row 0) and
        // the first fills squares 56-63.
        for (int idx = board.Length - 1; idx >= 0; idx--) {
            string str = board[idx];
            for (int i = 0; i < str.Length; i++) {
                char c = str[i];
                if (c != '-') {
                    CheckersController cc = null;

                    switch (c) {
                        case 'r':
                            // Checkers are taken from the colour lists in order, so a layout
                            // cannot hold more pieces of a colour than that list has.
                            cc = RedCheckers[idxRed++];
                            cc.Type = CheckersController.PieceType.RedPawn;
                            break;
                        case 'R':
                            cc = RedCheckers[idxRed++];
                            cc.Type = CheckersController.PieceType.RedKing;
                            break;
                        case 'w':
                            cc = WhiteCheckers[idxWhite++];
                            cc.Type = CheckersController.PieceType.WhitePawn;
                            break;
                        case 'W':
                            cc = WhiteCheckers[idxWhite++];
                            cc.Type = CheckersController.PieceType.WhiteKing;
                            break;
                    }

                    SquareController sc = Squares[sqIdx];
                    sc.Checkers = cc;
                    cc.gameObject.SetActive(true);

                    cc.CurrentSquare = sc;
                    cc.gameObject.transform.position = sc.gameObject.transform.position;
                    n++;
                }
                sqIdx++;
            }
        }

        // A square's GameObject is active only while it is empty; MoveMake and the capture code
        // keep this rule after each move.
        foreach (SquareController sc in Squares) {
            if (sc.Checkers == null) {
                sc.gameObject.SetActive(true);
            } else {
                sc.gameObject.SetActive(false);
            }
        }

        // n counts placed pieces: only the full 24-piece start gets 150 turns per side.
        if (n == 24) {
            MovesPerGame = 150;
        } else {
            MovesPerGame = 80;
        }

        // Scores start from what the layout lacks: with two red checkers left unplaced,
        // WhiteScoreCount starts at 2.
        foreach (CheckersController cc in Checkers) {
            if (!cc.gameObject.activeSelf) {
                if (cc.IsRed) {
                    WhiteScoreCount++;
                } else {
                    RedScoreCount++;
                }
            }
        }
        RedScore.text = RedScoreCount.ToString() ;
        WhiteScore.text = WhiteScoreCount.ToString() ;

        // Picks Game or Endgame networks from these starting scores.
        UpdateModel();

    }

    /// <summary>
    /// Shared by all boards; used only to pick a layout.
    /// </summary>
    private static readonly System.Random rnd = new System.Random();

    /// <summary>
    /// Layouts read by SetupBoard; each entry is an array of row strings in the WriteBoard format.
    /// </summary>
    [HideInInspector]
    public static string[][] TheBoard = BoardData.ThePartialBoards;
    /// <summary>
    /// Entry point for agent actions: checks that the index is on the 64-square board, that a piece
    /// sits there and that it belongs to the acting side; each failure counts as invalid for that
    /// side.
    /// </summary>
    public MoveReturn Move(AgentController.SideEnum side, int squareIndex, MoveType moveType) {
        if (squareIndex < 0 || squareIndex >= 64) {
            IncrementInvalidCount(side);
            return MoveReturn.InvalidSquare;
        }

        SquareController sc = Squares[squareIndex];
        if (sc.Checkers == null) {
            IncrementInvalidCount(side);
            return MoveReturn.NoPieceAtThatSquare;
        }

        if ((sc.Checkers.IsRed && side == AgentController.SideEnum.White) ||
            (sc.Checkers.IsWhite && side == AgentController.SideEnum.Red)) {
            IncrementInvalidCount(side);
            return MoveReturn.PlayingWrongSide;
        }

        // Points the shared cursor at the chosen piece before the move tests read it.
        CurrentPiece = sc.Checkers;

        return Move(moveType);
    }
    
    private void IncrementInvalidCount(AgentController.SideEnum side) {
        if (side == AgentController.SideEnum.White) {
            WhiteInvalidCount++;
        } else {
            RedInvalidCount++;
        }
    }

    /// <summary>
    /// Overload keyed by piece colour instead of side; Move(MoveType) uses it with CurrentPiece's
    /// colour.
    /// </summary>
    private void IncrementInvalidCount(bool IsRed) {
        if (IsRed) {
            RedInvalidCount++;
        } else {
            WhiteInvalidCount++;
        }
    }
    private void IncrementValidCount(bool IsRed) {
        if (IsRed) {
            RedValidCount++;
        } else {
            WhiteValidCount++;
        }
    }
    /// <summary>
    /// Carries out the move for CurrentPiece and counts the result as valid or invalid for the
    /// piece's colour, then refreshes the four count labels.
    /// </summary>
    private MoveReturn Move(MoveType moveType) {
        SquareController oldSquareController;
        SquareController newSquareController;
        MoveReturn moveReturn = MoveReturn.OK;

        switch (moveType) {
            case MoveType.Reset:
                // Reset rebuilds the board but still falls through to the count update below.
                SetupBoard();

                break;
            
            case MoveType.FwdLeft:
            case MoveType.FwdRight:
            case MoveType.BackLeft:
            case MoveType.BackRight:
                moveReturn = MoveTest(moveType, out oldSquareController, out newSquareController);
                if (moveReturn == MoveReturn.OK) {
                    MoveMake(oldSquareController, newSquareController);
                }

                break;

            case MoveType.JumpFwdLeft:
                // Jumps go through Jump, which checks and also removes the captured piece.
                moveReturn = Jump(moveType);

                break;

            case MoveType.JumpFwdRight:
                moveReturn = Jump(moveType);
                
                break;

            case MoveType.JumpBackRight:
                moveReturn = Jump(moveType);
                
                break;

            case MoveType.JumpBackLeft:
                moveReturn = Jump(moveType);
                
                break;

        }
        
        if (moveReturn != MoveReturn.OK) {
            IncrementInvalidCount(CurrentPiece.IsRed);
        } else {
            IncrementValidCount(CurrentPiece.IsRed);
        }

        RedValid.text = RedValidCount.ToString() ;
        RedInvalid.text = RedInvalidCount.ToString() ;
        WhiteValid.text = WhiteValidCount.ToString() ;
        WhiteInvalid.text = WhiteInvalidCount.ToString() ;


        return moveReturn;
    }

    /// <summary>
    /// Checks a capture without changing the board: the adjacent diagonal square must be occupied
    /// by an opposing piece, then the landing square two steps away must be on the board and empty.
    /// </summary>
    private MoveReturn JumpTest(MoveType jump, out SquareController oldSquareController, out SquareController newSquareController) {
        MoveType fwd = MoveType.FwdLeft;

        switch (jump) {
            case MoveType.JumpFwdRight:
                fwd = MoveType.FwdRight;
                break;
            case MoveType.JumpFwdLeft:
                fwd = MoveType.FwdLeft;
                break;
            case MoveType.JumpBackRight:
                fwd = MoveType.BackRight;
                break;
            case MoveType.JumpBackLeft:
                fwd = MoveType.BackLeft;
                break;
        }

        MoveReturn moveReturn;

        moveReturn = MoveTest(fwd, out oldSquareController, out newSquareController);
        // Any result other than PieceAlreadyThere, including MoveOffBoard or MustBeKing, is
        // reported as CantJumpEmptySpot.
        if (moveReturn != MoveReturn.PieceAlreadyThere) {
            return MoveReturn.CantJumpEmptySpot;
        }

        // After the one-step test, oldSquareController holds the mover and newSquareController the
        // piece being jumped.
        if (oldSquareController.Checkers.Side == newSquareController.Checkers.Side) {
            return MoveReturn.MustJumpOponentsPiece;
        }

        // The out parameters are overwritten, so on return newSquareController is the landing
        // square, which callers use.
        moveReturn = MoveTest(jump, out oldSquareController, out newSquareController);

        return moveReturn;
    }
    /// <summary>
    /// Same checks as JumpTest; on success it removes the jumped piece, moves CurrentPiece, updates
    /// the scores and may switch networks.
    /// </summary>
    private MoveReturn Jump(MoveType jump) {
        MoveType fwd = MoveType.FwdLeft;

        switch (jump) {
            case MoveType.JumpFwdLeft:
                fwd = MoveType.FwdLeft;
                break;
            case MoveType.JumpFwdRight:
                fwd = MoveType.FwdRight;
                break;
            case MoveType.JumpBackLeft:
                fwd = MoveType.BackLeft;
                break;
            case MoveType.JumpBackRight:
                fwd = MoveType.BackRight;
                break;
        }

        SquareController oldSquareController;
        SquareController newSquareController;

        if (MoveTest(fwd, out oldSquareController, out newSquareController) != MoveReturn.PieceAlreadyThere) {
            return MoveReturn.CantJumpEmptySpot;
        }

        if (oldSquareController.Checkers.Side == newSquareController.Checkers.Side) {
            return MoveReturn.MustJumpOponentsPiece;
        }

        // Kept because the next MoveTest overwrites newSquareController with the landing square.
        SquareController checkerSquareController = newSquareController;

        MoveReturn moveReturn = MoveTest(jump, out oldSquareController, out newSquareController);
        if (moveReturn == MoveReturn.OK) {
            checkerSquareController.Checkers.gameObject.SetActive(false);
            checkerSquareController.Checkers = null;
        

            // The emptied square becomes active again, as the empty-square rule in SetupBoard
            // requires.
            checkerSquareController.gameObject.SetActive(true);

            MoveMake(oldSquareController, newSquareController);

            ActiveScoreCount--;
            ActiveScore.text = ActiveScoreCount.ToString() ;

            if (CurrentPiece.IsRed) {
                RedScoreCount++;
                RedScore.text = RedScoreCount.ToString() ;
            } else {
                WhiteScoreCount++;
                WhiteScore.text = WhiteScoreCount.ToString() ;
            }

            UpdateModel();
        }

        return moveReturn;
    }

    /// <summary>
    /// Only changes networks when White's behaviour is inference-only; from a score of 6 on either
    /// side both agents get EndGameModel.
    /// </summary>
    void UpdateModel() {
        if (behaviorParameters.BehaviorType != BehaviorType.InferenceOnly) {
            return;
        }

        if (RedScoreCount >= 6 || WhiteScoreCount >= 6) {
            WhiteController.SetModel("", EndGameModel, InferenceDevice.Burst);
            RedController.SetModel("", EndGameModel, InferenceDevice.Burst);
            ModelText.text = "Endgame";
        } else {
            WhiteController.SetModel("", Model, InferenceDevice.Burst);
            RedController.SetModel("", Model, InferenceDevice.Burst);
            ModelText.text = "Game";
        }
    }

    /// <summary>
    /// Requires CurrentPiece to be the piece on oldSquareController; updates both squares, the
    /// piece's square link and its world position.
    /// </summary>
    private void MoveMake(SquareController oldSquareController, SquareController newSquareController) {
        oldSquareController.Checkers = null;
        oldSquareController.gameObject.SetActive(true);

        newSquareController.Checkers = CurrentPiece;
        CurrentPiece.CurrentSquare = newSquareController;
        CurrentPiece.gameObject.transform.position = newSquareController.gameObject.transform.position;
        newSquareController.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Finds CurrentPiece's target square. Red moves forward by row + 1, White by row - 1 with left
    /// and right mirrored. Example: a piece at row 2, col 3 moving FwdRight goes to row 3, col 4
    /// (index 28) for Red and to row 1, col 2 (index 10) for White.
    /// </summary>
    private MoveReturn MoveTest(MoveType moveType, out SquareController oldSquareController, out SquareController newSquareController) {
        newSquareController = null;
        oldSquareController = CurrentPiece.CurrentSquare;

        int row = oldSquareController.Row;
        int col = oldSquareController.Col;        
        if (CurrentPiece.IsRed) {
            switch (moveType) {
                case MoveType.FwdLeft:
                    col--;
                    row++;
                    break;
                case MoveType.FwdRight:
                    col++;
                    row++;
                    break;
                case MoveType.JumpFwdLeft:
                    col = col - 2;
                    row = row + 2;
                    break;
                case MoveType.JumpFwdRight:
                    col = col + 2;
                    row = row + 2;
                    break;
                case MoveType.BackLeft:
                    // Backward moves need a king of the piece's own colour; this is checked before
                    // the square is computed.
                    if (CurrentPiece.Type != CheckersController.PieceType.RedKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col--;
                    row--;
                    break;
                case MoveType.BackRight:
                    if (CurrentPiece.Type != CheckersController.PieceType.RedKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col++;
                    row--;
                    break;
                case MoveType.JumpBackLeft:
                    if (CurrentPiece.Type != CheckersController.PieceType.RedKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col -= 2;
                    row -= 2;
                    break;
                case MoveType.JumpBackRight:
                    if (CurrentPiece.Type != CheckersController.PieceType.RedKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col += 2;
                    row -= 2;
                    break;
            }
        } else {
            switch (moveType) {
                case MoveType.FwdLeft:
                    col++;
                    row--;
                    break;
                case MoveType.FwdRight:
                    col--;
                    row--;
                    break;
                case MoveType.JumpFwdLeft:
                    col += 2;
                    row -= 2;
                    break;
                case MoveType.JumpFwdRight:
                    col -= 2;
                    row -= 2;
                    break;
                case MoveType.BackLeft:
                    if (CurrentPiece.Type != CheckersController.PieceType.WhiteKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col++;
                    row++;
                    break;
                case MoveType.BackRight:
                    if (CurrentPiece.Type != CheckersController.PieceType.WhiteKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col--;
                    row++;
                    break;
                case MoveType.JumpBackLeft:
                    if (CurrentPiece.Type != CheckersController.PieceType.WhiteKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col += 2;
                    row += 2;
                    break;
                case MoveType.JumpBackRight:
                    if (CurrentPiece.Type != CheckersController.PieceType.WhiteKing) {
                        return MoveReturn.MustBeKing;
                    }
                    col -= 2;
                    row += 2;
                    break;
            }
        }
                
        // Bounds are checked on row and column separately, so a move off the side cannot wrap into
        // the next row.
        if (col < 0 || col > 7 || row < 0 || row > 7) {
            return MoveReturn.MoveOffBoard;
        }

        // Valid because Squares is sorted so that index = row * 8 + col.
        newSquareController = Squares[row * 8 + col];

        // For an occupied target, newSquareController is still set to that square; JumpTest and
        // Jump depend on this to find the piece being jumped.
        if (newSquareController.Checkers != null) {
            return MoveReturn.PieceAlreadyThere;
        }
        return MoveReturn.OK;
    }
}
