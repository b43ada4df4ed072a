// The host's part, and no more: the engine can't run here, so this program registers a level,
// loads it, runs frames by calling the engine messages (Update, OnGUI) on the real components,
// presses F6 (quick save) and F9 (quick load), and prints what it saw.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class Wallet : MonoBehaviour
{
    public int Coins;
}

public static class Program
{
    public static void Frame(params KeyCode[] pressed)
    {
        foreach (var key in pressed)
        {
            Input.PressKey(key);
        }
        foreach (var message in new[] { "Update", "OnGUI" })
        {
            foreach (GameObject go in Object.FindObjectsOfType(typeof(GameObject)))
            {
                if (go)
                {
                    go.SendMessage(message);
                }
            }
        }
        Input.EndFrame();
    }

    // Presses the key for one frame and releases it in the next, which also runs
    // SaveItComponent.Update: after a quick load, that frame completes the level switch.
    public static void Tap(KeyCode key)
    {
        Frame(key);
        Input.ReleaseKey(key);
        Frame();
    }

    static void Print(string step)
    {
        var player = GameObject.Find("Player");
        Console.WriteLine("{0,-22} player at {1}, coins {2}, children {3}", step + ":",
            player.transform.localPosition, player.GetComponent<Wallet>().Coins, player.transform.childCount);
    }

    static void Change(Vector3 position, int coins)
    {
        var player = GameObject.Find("Player");
        player.transform.localPosition = position;
        player.GetComponent<Wallet>().Coins = coins;
    }

    public static void Main()
    {
        Application.RegisterLevel("Village", () =>
        {
            // The resource library that the engine's editor puts into a level.
            new GameObject("[SaveIt]").AddComponent<SaveItComponent>();
            var player = new GameObject("Player");
            player.AddComponent<Saveable>();
            player.AddComponent<Wallet>();
            new GameObject("Hat").transform.parent = player.transform;
            new GameObject("Controls").AddComponent<SceneLoadSaveComponent>();
        });
        Application.LoadLevel("Village");
        Frame();
        Print("level loaded");

        Change(new Vector3(3, 0, 4), 10);
        Print("moved");
        Tap(KeyCode.F6);
        Print("F6 quick save");

        Change(new Vector3(-7, 1, 0), 99);
        Print("changed again");
        Tap(KeyCode.F9);
        Print("F9 quick load");
    }
}
