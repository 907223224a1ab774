// The Unity player's part: builds the objects the scene holds, runs frames and prints the screen once a second.
using System;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Player
{
    /// <summary>
    /// Build adds a main component to a new GameObject and keeps its own server value unless one is
    /// passed. It then attaches the list, clock and debug objects. The two template rows are made
    /// last because Template parents them under display.RC, which must already be set.
    /// </summary>
    public static main Build(string server)
    {
        var display = new GameObject().AddComponent<main>();
        if (server != null) display.server = server;
        display.RC = new GameObject().AddComponent<RectTransform>();
        display.hour = new GameObject().AddComponent<TextMeshProUGUI>();
        display.debug = new GameObject().AddComponent<Text>();
        display.template1 = Template(display.RC);
        display.template2 = Template(display.RC);
        return display;
    }

    /// <summary>
    /// Each template row holds four TextMeshProUGUI children. It is made inactive, so Screen skips
    /// it.
    /// </summary>
    static GameObject Template(Transform list)
    {
        var row = new GameObject();
        row.transform.parent = list;
        for (int i = 0; i < 4; i++) new GameObject().AddComponent<TextMeshProUGUI>().transform.parent = row.transform;
        row.SetActive(false);
        return row;
    }

    /// <summary>
    /// The header shows the clock text and the list's vertical offset. Every active child of RC
    /// then adds a line with its y position padded to six characters and its texts joined by " | ",
    /// for example "   -80  Pilates | 20:00 | STUDIO Z | 0".
    /// </summary>
    public static string Screen(main display) =>
        $"{display.hour.text}  offset {display.RC.offsetMin.y}\n" + string.Concat(display.RC.children
            .Where(row => row.gameObject.activeSelf)
            .Select(row => $"{row.position.y,6}  " + string.Join(" | ", row.children.Select(text => text.GetComponent<TextMeshProUGUI>().text)) + "\n"));

    static void Main(string[] args)
    {
        var display = Build(args.FirstOrDefault());
        // Frames run about every 16 ms. The screen is printed at most once per 1000 ms of
        // TickCount64.
        for (long shown = 0; ; Thread.Sleep(16))
        {
            display.Frame();
            if (Environment.TickCount64 - shown < 1000) continue;
            shown = Environment.TickCount64;
            Console.WriteLine(Screen(display));
        }
    }
}
