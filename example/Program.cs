// The start: builds the scene and runs 50 fixed steps a second, one typed line a step,
// until standard input ends; then prints each label's name and text.
using System;
using System.Collections.Concurrent;
using System.Threading;
using TMPro;
using UnityEngine;

public static class Program
{
    static volatile bool ended;

    public static void Main(string[] args)
    {
        WorldController world = Scene.Build(args);
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Enqueue(line.Trim());
            ended = true;
        }) { IsBackground = true }.Start();

        while (!ended || !lines.IsEmpty)
        {
            lines.TryDequeue(out string line);
            Engine.Step(line);
            Thread.Sleep(20);
        }

        foreach (TextMeshPro label in world.GetComponentsInChildren<TextMeshPro>())
            Console.WriteLine(label.name + ": " + label.text);
    }
}
