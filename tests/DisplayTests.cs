/*
 * The display is built with Player and run through the stub frame loop. Schedule records are fed
 * either through PlayerPrefs or from a local Python server changed by SQL. Each test asserts on
 * the text that Player.Screen prints. Saved data holds records of caret-separated fields joined by
 * "%%".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using Xunit;

public class DisplayTests
{
    const string Yoga = "1^Yoga^1^2026-12-13 18:30^0^^long^short^3";
    const string Pilates = "2^Pilates^2^2026-12-13 20:00^0^^^^0";
    /// <summary>
    /// This is the expected Screen line for the Yoga record as the first row, at y 0.
    /// </summary>
    const string YogaRow = "\n     0  Yoga | 18:30 | STUDIO B | 3\n";

    /// <summary>
    /// Run advances one frame every 16 ms until the condition holds. The test fails if the given
    /// number of seconds passes first.
    /// </summary>
    static void Run(main display, Func<bool> until, int seconds = 15)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !until(); Thread.Sleep(16))
        {
            Assert.True(DateTime.Now < end);
            display.Frame();
        }
    }

    /// <summary>
    /// The statement is URL-escaped into the r parameter, and the reply must begin with *OKI*.
    /// </summary>
    static void Sql(string url, string sql) =>
        Assert.StartsWith("*OKI*", new HttpClient().GetStringAsync($"{url}?r=9${Uri.EscapeDataString(sql)}$1").Result);

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time. It is used to find
    /// stubs/schedule.py.
    /// </summary>
    static string Here([CallerFilePath] string file = "") => file;

    [Fact]
    public void SavedScheduleShowsOneRowPerFullRecord()
    {
        // The middle record is shorter than the others and gives no row, so Pilates comes second,
        // at y -80.
        PlayerPrefs.SetString("datas", Yoga + "%%3^Short^1%%" + Pilates);
        var display = Player.Build(null);
        display.Frame();
        Assert.EndsWith("offset 0" + YogaRow + "   -80  Pilates | 20:00 | STUDIO Z | 0\n", Player.Screen(display));

        // An empty saved schedule leaves only the header line.
        PlayerPrefs.SetString("datas", "");
        display = Player.Build(null);
        display.Frame();
        Assert.EndsWith("offset 0\n", Player.Screen(display));
    }

    [Fact]
    public void ClockShowsTheTime()
    {
        var display = Player.Build(null);
        var before = DateTime.Now.ToString("H:mm:ss");
        display.Frame();
        // The clock may tick between reading before and the frame, so either second is accepted.
        Assert.Contains(Player.Screen(display).Split("  ")[0], new[] { before, DateTime.Now.ToString("H:mm:ss") });
    }

    [Fact]
    public void ListSlidesDownAfterTwentySecondsAndBack()
    {
        var display = Player.Build("http://127.0.0.1:9/schedule.php");
        var start = Environment.TickCount64;
        // The list must start moving down 20 to 21 seconds after start, then return to offset 0.
        Run(display, () => display.RC.offsetMin.y < 0, 25);
        Assert.InRange(Environment.TickCount64 - start, 20000, 21000);
        Run(display, () => display.RC.offsetMin.y == 0);
    }

    [Fact]
    public void SyncReplacesTheListWhenTheStampChanges()
    {
        // Binding port 0 picks a free port, which is released for the Python server. The first
        // line the server prints is awaited before any request.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var script = Path.Combine(Path.GetDirectoryName(Here()), "..", "stubs", "schedule.py");
        using var server = Process.Start(new ProcessStartInfo("python3", $"{script} {port} {Path.GetTempFileName()}") { RedirectStandardOutput = true });
        server.StandardOutput.ReadLine();
        var url = $"http://127.0.0.1:{port}/schedule.php";
        Sql(url, "insert into prstamp values (1)");
        Sql(url, "insert into prshows values (1, 'Yoga', 1, '2026-12-13 18:30', 0, '', 'long', 'short', '3'), (2, 'Pilates', 2, '2026-12-13 20:00', 0, '', '', '', '0')");
        // The saved stamp is reset to 0, so it differs from the server's stamp 1.
        PlayerPrefs.SetInt("stamp", 0);
        PlayerPrefs.SetString("datas", "");
        var warnings = new StringWriter();
        Console.SetError(warnings);
        var display = Player.Build(url);
        Run(display, () => Player.Screen(display).Contains("Pilates"));
        Assert.Equal(1, PlayerPrefs.GetInt("stamp", 0));
        Assert.Equal(Yoga + "%%" + Pilates, PlayerPrefs.GetString("datas"));

        // Removing Pilates and raising the stamp to 2 should make the next sync replace the list.
        Sql(url, "delete from prshows where id = 2");
        Sql(url, "update prstamp set value = 2");
        Run(display, () => !Player.Screen(display).Contains("Pilates"));
        Assert.EndsWith(YogaRow, Player.Screen(display));

        // Warnings go to the redirected standard error. A server error and then an unreachable
        // server must each be logged while the shown list stays unchanged.
        Sql(url, "drop table prstamp");
        Run(display, () => warnings.ToString().Contains("no such table: prstamp"));
        server.Kill();
        Run(display, () => warnings.ToString().Contains($"Can't get {url}"));
        Assert.EndsWith(YogaRow, Player.Screen(display));
    }
}
