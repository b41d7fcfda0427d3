// The host: plays the game, whose first scene is loaded when the loader starts, and BepInEx, which
// adds the plugin to a game object. It then steps the engine's frames through simulated seconds so
// that the plugin's main loop runs its rounds, and prints what the game's text shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiscountyThai;
using TMPro;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Run(62f);
    }

    // Half-second frames until the clock reaches the given time.
    static void Run(float until)
    {
        while (Time.time < until) Time.StepFrame(0.5f);
    }
}
