// Stand-in for the Unity Mod Manager and the game: loads the mod from the folder given as its
// argument as the manager does, then reads one command a line from standard input (see README.md)
// and plays the manager's toggle, the settings window, the frames and the game's events.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using static UnityModManagerNet.UnityModManager;

ModEntry mod = ModEntry.Load(args.Length > 0 ? args[0] : "src/bin/Debug/net48");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0)
        continue;
    try
    {
        switch (word[0])
        {
            case "on": mod.OnToggle(mod, true); break;
            case "off": mod.OnToggle(mod, false); break;
            case "gui": Window(); break;
            case "press": GUILayout.input[int.Parse(word[1])] = "press"; Window(); break;
            case "set": GUILayout.input[int.Parse(word[1])] = string.Join(" ", word.Skip(2)); Window(); break;
            case "frame": mod.OnUpdate(mod, 1 / 60f); break;
            case "drag":
                GameObject.shown.First().transform.GetChild(0).GetComponent<IDragHandler>()
                    .OnDrag(new PointerEventData { delta = new Vector2(float.Parse(word[1]), float.Parse(word[2])) });
                break;
            case "level": scrController.instance = new scrController(); break;
            case "hit":
                Level().mistakesManager.percentXAcc = double.Parse(word[1]);
                Level().Hit();
                break;
            case "fail": Level().FailAction(); break;
            case "quit": Level().QuitToMainMenu(); break;
            case "reset": Level().ResetCustomLevel(); break;
            case "wipe": new scrUIController().WipeFromBlack(); break;
            case "editor-reset": new scnEditor().ResetScene(); break;
            case "input": Console.WriteLine("valid input: " + Level().ValidInputWasTriggered()); break;
            case "screen":
                foreach (GameObject panel in GameObject.shown)
                {
                    Transform child = panel.transform.GetChild(0);
                    Console.WriteLine(panel.GetComponent<Canvas>().sortingOrder + " | " + child.GetChild(1).GetComponent<TMPro.TextMeshProUGUI>().text
                        + " | " + child.GetChild(2).GetComponent<TMPro.TextMeshProUGUI>().text + " | " + child.position);
                }
                break;
            default: Console.WriteLine("unknown command: " + word[0]); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("exception: " + e);
    }
}

// The mod's receive thread is not a background one and would keep the process alive.
Environment.Exit(0);

// One pass of the settings window, its controls printed numbered, then that frame's update.
void Window()
{
    GUILayout.Pass(() => mod.OnGUI(mod));
    for (int i = 0; i < GUILayout.controls.Count; i++)
        Console.WriteLine(i + " " + GUILayout.controls[i]);
    mod.OnUpdate(mod, 1 / 60f);
}

scrController Level() => scrController.instance ?? throw new InvalidOperationException("no level is played: type level first");
