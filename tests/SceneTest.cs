using System;
using System.IO;
using UnityEngine;
using Xunit;

// The scripts keep static state and write files in the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs in a directory of its own, on the scene that the example builds.
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// Read before the constructor changes directory.
    /// </summary>
    readonly string previousDirectory = Directory.GetCurrentDirectory();

    /// <summary>
    /// A fresh directory per test keeps each test's files away from the others; within one test
    /// they persist across calls to Start.
    /// </summary>
    protected SceneTest() => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("checkers").FullName);

    public void Dispose() => Directory.SetCurrentDirectory(previousDirectory);

    // Builds the scene, lays `board` (rows from row 7 down to row 0; null: the words' boards) and starts it.
    protected static WorldController Start(string[] board, params string[] words)
    {
        WorldController world = Scene.Build(words);
        // Set after Build, so it replaces the boards that the words chose.
        if (board != null)
            WorldController.TheBoard = new[] { board };
        // The first step lays the board.
        Engine.Step();
        return world;
    }

    protected static string Output(Action action)
    {
        TextWriter previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restored even if the action throws, so later output still reaches the console.
            Console.SetOut(previous);
        }
        return output.ToString();
    }
}
