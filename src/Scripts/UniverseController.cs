/*
 * Sums per-game statistics reported through OnEpisodeEnd. Every real-time minute it appends their
 * per-game averages and totals to a log file, then resets them. In Append mode it resumes the
 * period counter from the file's last line; otherwise it truncates the file. The timer runs only
 * when WorldController is neither stepping nor being played by a person.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System;
using System.Linq;

public class UniverseController : MonoBehaviour
{
    public enum OpenModeEnum { Append, Overwrite };
    public string FileName = "log.txt";
    /// <summary>
    /// Recomputed each period as White's average moves per game; it holds 250 until the first
    /// period ends.
    /// </summary>
    [HideInInspector] public float AvgMovesPerGame = 250;
    int gameCount = 0;
    int RedScoreSum, WhiteScoreSum;
    float RedValidPctSum, WhiteValidPctSum;
    int totalPeriods = 0;
    int RedMovesSum, WhiteMovesSum;
    float RedRewardSum, WhiteRewardSum;
    int RedGameCountSum, WhiteGameCountSum, DrawGameCountSum, ExpiredGameCountSum;
    public OpenModeEnum OpenMode = OpenModeEnum.Append;
    WorldController worldController;
    void Start()
    {
        if (OpenMode == OpenModeEnum.Append && File.Exists(FileName))
        {
            // Resumes the count from the last line's second token, so "periods=7" yields 7; a file
            // holding only the empty line written below splits into one token and leaves the count
            // at zero.
            string last = File.ReadLines(FileName).Last();
            var tokens = last.Split(' ', StringSplitOptions.None);
            if (tokens.Length >= 2)
            {
                var array = tokens[1].Split('=');
                totalPeriods = Int32.Parse(array[1]);
            }
        }
        else
        {
            using StreamWriter outputFile = File.CreateText(FileName);
            // Creates or truncates the file, leaving a single empty line.
            outputFile.WriteLine(""); // clear file
        }
        if (WorldController.Stepping == false && WorldController.PersonIsPlaying == false)
        {
            StartCoroutine(Countdown()); // every minute
        }
    }
    IEnumerator Countdown()
    {
        while (true)
        {
            // Uses real time, so changes to Time.timeScale do not alter the one-minute period.
            yield return new WaitForSecondsRealtime(60f);
            totalPeriods++;
            using StreamWriter sw = File.AppendText(FileName);
            DateTime dt = System.DateTime.Now;
            string timestamp = dt.ToString("ddd-HH-mm-ss");
            // If no game was reported in the period, every sum is zero and these float divisions
            // give NaN rather than throwing.
            string output =
            "TIMER:" + timestamp +
            " periods=" + totalPeriods +
            " games=" + gameCount +
            " redScore=" + ((float)RedScoreSum / gameCount) +
            " whiteScore=" + ((float)WhiteScoreSum / gameCount) +
            " redValidPct=" + (RedValidPctSum / gameCount) +
            " whiteValidPct=" + (WhiteValidPctSum / gameCount) +
            " redMoves=" + ((float)RedMovesSum / gameCount) +
            " whiteMoves=" + ((float)WhiteMovesSum / gameCount) +
            " redReward=" + (RedRewardSum / gameCount) +
            " whiteReward=" + (WhiteRewardSum / gameCount) +
            " redGames=" + RedGameCountSum +
            " whiteGames=" + WhiteGameCountSum +
            " drawGames=" + DrawGameCountSum +
            " expiredGames=" + ExpiredGameCountSum;
            sw.WriteLine(output);
            Debug.Log(output);
            AvgMovesPerGame = (float)WhiteMovesSum / gameCount;
            // All sums are reset here, so each logged line covers only the games of its own
            // minute.
            gameCount = 0;
            RedScoreSum = 0;
            WhiteScoreSum = 0;
            RedValidPctSum = WhiteValidPctSum = 0F;
            RedMovesSum = WhiteMovesSum = 0;
            RedRewardSum = WhiteRewardSum = 0F;
            RedGameCountSum = WhiteGameCountSum = DrawGameCountSum = ExpiredGameCountSum = 0;
        }
    }
    public void OnEpisodeEnd(int RedPiecesTaken, int WhitePiecesTaken,
     float RedValidPct, float WhiteValidPct, int redMoves, int whiteMoves,
     float redReward, float whiteReward, int redGameCount, int whiteGameCount,
     int DrawGameCount, int ExpiredGameCount)
    {
        RedScoreSum += RedPiecesTaken;
        WhiteScoreSum += WhitePiecesTaken;
        RedValidPctSum += RedValidPct;
        WhiteValidPctSum += WhiteValidPct;
        RedMovesSum += redMoves;
        WhiteMovesSum += whiteMoves;
        RedRewardSum += redReward;
        WhiteRewardSum += whiteReward;
        RedGameCountSum += redGameCount;
        WhiteGameCountSum += whiteGameCount;
        DrawGameCountSum += DrawGameCount;
        ExpiredGameCountSum += ExpiredGameCount;
        // Each call counts as one game in the averages, whatever counts are passed in.
        gameCount++;
    }
}
