// The start: does what the game and its script hook do for the mod, and no more. It creates Main,
// then reads commands from standard input, one a line, until its end (see README.md).
using System;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;

internal static class Program
{
    private static void Main()
    {
        // global:: is needed because inside Program the bare name Main means this method, not the
        // mod's Main class.
        new global::Main();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped without an echo, so
            // notes in a command file leave no trace in the output.
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                continue;
            }
            Console.WriteLine("> " + line.Trim());
            // The parsers run only when a command reads its words, so a missing word or bad value
            // throws there and ends the program; the invariant culture reads 1.5 alike in every
            // locale.
            Func<int, float> number = index => float.Parse(words[index], CultureInfo.InvariantCulture);
            Func<Keys> key = () => (Keys)Enum.Parse(typeof(Keys), words[1], true);
            Ped player = Game.Player.Character;
            switch (words[0])
            {
                // The key is held for exactly one frame, so scripts ticking in that frame see it
                // as just pressed before Frame clears it.
                case "key":
                    Host.KeyDown(key());
                    Host.Frame();
                    Host.KeyUp(key());
                    break;
                case "down":
                    Host.KeyDown(key());
                    break;
                case "up":
                    Host.KeyUp(key());
                    break;
                case "wait":
                    // Each frame lasts about 33 ms, so wait 30 is about one second; zero or a
                    // negative count runs none.
                    for (int frame = int.Parse(words[1]); frame > 0; frame--)
                    {
                        Host.Frame();
                    }
                    break;
                case "walk":
                    player.Task.RunTo(new Vector3(number(1), number(2), 0f), true, -1);
                    break;
                case "place":
                    // Clearing tasks first keeps the ped from running on toward an old target
                    // after the jump.
                    player.Task.ClearAllImmediately();
                    player.Position = new Vector3(number(1), number(2), 0f);
                    player.Heading = number(3);
                    player.Velocity = Vector3.Zero;
                    break;
                case "ped":
                    World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(number(1), number(2), 0f), 0f);
                    break;
                case "abort":
                    Host.Abort();
                    break;
                case "look":
                    foreach (Entity entity in Host.Entities)
                    {
                        Console.WriteLine("[look] " + entity);
                    }
                    foreach (Blip blip in Host.Blips)
                    {
                        Console.WriteLine("[look] " + blip);
                    }
                    break;
                default:
                    Console.WriteLine("unknown command: " + line.Trim());
                    break;
            }
        }
    }
}
