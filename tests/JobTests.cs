/*
 * Drives the mod end to end: each test loads it from the test output folder, enables it in the
 * constructor and disables it on disposal, then works it through GUILayout passes, update frames,
 * the game's stub methods and a loopback UDP socket that plays the relay. Gui feeds one control's
 * input and runs a pass and a frame; Join connects the mod to the socket and gives the client
 * endpoint that Send and Receive then use. Until keeps running frames so that messages arriving
 * over the socket get frames in which to reach the panels. The tests share static state (the live
 * objects, GUI input, the level, the loaded bundles), so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static UnityModManagerNet.UnityModManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test a job of ../shared/JOBS.md, through the mod as the mod manager loads it; the
/// test's own socket on loopback plays the relay.</summary>
public class JobTests : IDisposable
{
    // Control numbers of the settings window, in the order OnGUI draws them.
    const int Start = 0, Tick = 1, Connect = 2, Port = 4, Close = 5, X = 8, Y = 11, Slider = 12, Apply = 14, Name = 15, Slots = 17;
    // Slot 1's name and x field; each further slot's row comes 8 controls later.
    const int SlotName = 19, SlotX = 21;

    readonly ModEntry mod = ModEntry.Load(AppContext.BaseDirectory);
    /// <summary>
    /// Port 0 lets the system pick a free port, which Join then types into the Port field.
    /// </summary>
    readonly UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

    public JobTests()
    {
        // With this timeout, Receive throws after two seconds instead of blocking forever when
        // nothing arrives.
        peer.Client.ReceiveTimeout = 2000;
        // Set before enabling, so the mod makes the 100 panels that the slot numbers assume;
        // clearing the level keeps one test's level out of the next.
        Main.ShownUsers = 100;
        scrController.instance = null;
        mod.OnToggle(mod, true);
    }

    public void Dispose()
    {
        // Disabling unpatches, destroys the panels and unloads the bundle, so the next constructor
        // can load it again.
        mod.OnToggle(mod, false);
        peer.Dispose();
    }

    void Gui(int control = -1, string value = "press")
    {
        // Input is keyed by control number and dropped after the pass, so it reaches only this
        // pass; the frame that follows runs the update after the window's changes.
        if (control >= 0)
            GUILayout.input[control] = value;
        GUILayout.Pass(() => mod.OnGUI(mod));
        mod.OnUpdate(mod, 0.016f);
    }

    /// <summary>
    /// shown sorts by canvas order, highest first, so slot 0 is the player's own panel; the
    /// canvas's child 0 is the panel, whose children 1 and 2 are the name and accuracy texts.
    /// </summary>
    static Transform Panel(int slot) => GameObject.shown.ElementAt(slot).transform.GetChild(0);
    static string Text(int slot, int child) => Panel(slot).GetChild(child).GetComponent<TextMeshProUGUI>().text;

    string Receive()
    {
        IPEndPoint from = null;
        return Encoding.UTF8.GetString(peer.Receive(ref from));
    }

    /// <summary>Names the player and presses "Contect" at the test's socket; gives the client's endpoint.</summary>
    IPEndPoint Join(string name)
    {
        Gui(Name, name);
        Gui(Port, ((IPEndPoint)peer.Client.LocalEndPoint).Port.ToString());
        Gui(Connect);
        IPEndPoint client = null;
        // The first datagram after connecting is the announcement, name:x:n with no accuracy yet;
        // its sender is the mod's client.
        Assert.Equal(name + ":x:n", Encoding.UTF8.GetString(peer.Receive(ref client)));
        return client;
    }

    void Send(IPEndPoint client, string message) => peer.Send(Encoding.UTF8.GetBytes(message), message.Length, client);

    /// <summary>Runs frames until done holds, for two seconds at most.</summary>
    void Until(Func<bool> done)
    {
        // done is checked before each frame, for up to 200 frames 10 ms apart.
        bool ok = false;
        for (int i = 0; i < 200 && !(ok = done()); i++)
        {
            Thread.Sleep(10);
            mod.OnUpdate(mod, 0.016f);
        }
        Assert.True(ok);
    }

    [Fact]
    public void Enabling_patches_the_game_and_shows_100_panels_at_the_centre()
    {
        Assert.True(Harmony.HasAnyPatches(mod.Info.Id));
        Assert.Equal(100, GameObject.shown.Count());
        // (960, 540) is the middle of the 1920x1080 screen; NaN shows because no accuracy exists
        // yet.
        Assert.Equal(("YOU: ", "XA · NaN%", "(960, 540)"), (Text(0, 1), Text(0, 2), Panel(0).position.ToString()));
        Assert.Equal(("99: ", "XA · NaN%"), (Text(99, 1), Text(99, 2)));
    }

    [Fact]
    public void Enabling_without_the_bundle_logs_it_and_shows_no_panel()
    {
        // Disabling first removes the constructor's 100 panels, so Assert.Empty sees only what the
        // empty entry makes.
        mod.OnToggle(mod, false);
        ModEntry empty = new ModEntry { Info = mod.Info, Path = AppContext.BaseDirectory + "missing/", Logger = mod.Logger };
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // ModLogger writes to the console, so redirecting it captures the error line.
        Console.SetOut(log);
        try
        {
            Main.Start(empty);
            empty.OnToggle(empty, true);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("[Error] Object Create Fail", log.ToString());
        Assert.Empty(GameObject.shown);
    }

    [Fact]
    public void Disabling_unpatches_destroys_the_panels_and_unloads_the_bundle()
    {
        mod.OnToggle(mod, false);
        Assert.False(Harmony.HasAnyPatches(mod.Info.Id));
        Assert.Empty(GameObject.shown);
        // The bundle can be loaded again only once it was unloaded.
        mod.OnToggle(mod, true);
        Assert.Equal(100, GameObject.shown.Count());
    }

    [Fact]
    public void Connecting_announces_the_player_and_a_port_that_is_no_number_keeps_the_old_one()
    {
        Join("alice");
        // "abc" is not a number, so the port stays the socket's and the second Connect announces
        // there again.
        Gui(Port, "abc");
        Gui(Connect);
        Assert.Equal("alice:x:n", Receive());
    }

    [Fact]
    public void After_closing_even_a_replaced_client_changes_no_panel()
    {
        Gui(SlotName, "alice");
        IPEndPoint first = Join("me");
        // A second Connect makes a new client; receiving its announcement gives its endpoint.
        Gui(Connect);
        IPEndPoint second = null;
        peer.Receive(ref second);
        Gui(Close);
        Send(first, "alice:x:50");
        Send(second, "alice:x:50");
        // The sleep and the frame give any received message time to land before slot 1 is checked.
        Thread.Sleep(300);
        Gui();
        Assert.Equal("XA · NaN%", Text(1, 2));
    }

    [Fact]
    public void Applying_a_name_shows_it_on_panel_0_cut_to_11_characters()
    {
        Gui(Name, "abcdefghijklmno");
        Assert.Equal("YOU: ", Text(0, 1));
        Gui(Apply);
        Assert.Equal("YOU: abcdefghijk", Text(0, 1));
    }

    [Fact]
    public void Position_fields_and_sliders_move_panel_0_within_the_screen()
    {
        Gui(X, "0.25");
        // 0.25 × 1920 = 480; Y 5 is held at 1, so 1080; the slider's -2 is clamped to 0.
        Assert.Equal("(480, 540)", Panel(0).position.ToString());
        Gui(Y, "5");
        Assert.Equal("(480, 1080)", Panel(0).position.ToString());
        Gui(Slider, "-2");
        Assert.Equal("(480, 0)", Panel(0).position.ToString());
    }

    [Fact]
    public void The_slot_slider_hides_remote_panels_at_and_above_its_value()
    {
        Gui(Slots, "3");
        Assert.Equal(new[] { "YOU: ", "1: ", "2: " }, GameObject.shown.Select((_, slot) => Text(slot, 1)));
    }

    [Fact]
    public void Remote_slots_show_their_name_and_move_by_their_fields()
    {
        Gui(SlotName + 8, "bob");
        Gui(SlotX + 8, "0.75");
        Assert.Equal(("2: bob", "(1440, 540)"), (Text(2, 1), Panel(2).position.ToString()));
        Assert.Equal(("1: ", "(960, 540)"), (Text(1, 1), Panel(1).position.ToString()));
    }

    [Fact]
    public void Dragging_moves_the_shown_panels_and_stores_their_fractions()
    {
        Gui(Slots, "2");
        // From (960, 540), a delta of (96, -54) gives (1056, 486) for both shown panels, which the
        // fields then show as 1056 / 1920 = 0.55 and 486 / 1080 = 0.45.
        Panel(0).GetComponent<IDragHandler>().OnDrag(new PointerEventData { delta = new Vector2(96, -54) });
        Assert.Equal(new[] { "(1056, 486)", "(1056, 486)" }, GameObject.shown.Select((_, slot) => Panel(slot).position.ToString()));
        Gui();
        Assert.Equal(("text: 0.55", "text: 0.45"), (GUILayout.controls[X], GUILayout.controls[Y]));
        Assert.Equal("text: 0.55", GUILayout.controls[SlotX]);
    }

    [Fact]
    public void A_hit_shows_and_sends_the_own_accuracy()
    {
        Join("alice");
        scrController.instance = new scrController();
        // The fraction is shown and sent as a percentage rounded to two places: 0.98765 gives
        // 98.77.
        scrController.instance.mistakesManager.percentXAcc = 0.98765;
        scrController.instance.Hit();
        Assert.Equal("XA · 98.77%", Text(0, 2));
        Assert.Equal("alice:x:98.77", Receive());
    }

    [Fact]
    public void Fail_quit_level_start_and_resets_show_and_send_NaN()
    {
        Join("alice");
        scrController level = scrController.instance = new scrController();
        level.mistakesManager.percentXAcc = 0.5;
        // Each of the five resets must clear the accuracy that the hit before it set.
        foreach (Action reset in new Action[] { level.FailAction, level.QuitToMainMenu, new scrUIController().WipeFromBlack, level.ResetCustomLevel, new scnEditor().ResetScene })
        {
            level.Hit();
            Assert.Equal(("XA · 50%", "alice:x:50"), (Text(0, 2), Receive()));
            reset();
            Assert.Equal(("XA · NaN%", "alice:x:n"), (Text(0, 2), Receive()));
        }
    }

    [Fact]
    public void Received_accuracy_shows_on_every_slot_of_that_name_and_malformed_messages_are_ignored()
    {
        Gui(SlotName, "alice");
        // SlotName + 16 is slot 3's name field, so slots 1 and 3 both follow alice.
        Gui(SlotName + 16, "alice");
        IPEndPoint client = Join("me");
        Send(client, "alice:x:97.5");
        Until(() => Text(1, 2) == "XA · 97.5%" && Text(3, 2) == "XA · 97.5%");
        // One message has no name and the other lacks its x part.
        Send(client, ":x:50");
        Send(client, "alice:50");
        Send(client, "alice:x:n");
        Until(() => Text(1, 2) == "XA · NaN%" && Text(3, 2) == "XA · NaN%");
        Assert.Equal(("XA · NaN%", "XA · NaN%"), (Text(0, 2), Text(2, 2)));
    }

    [Fact]
    public void Start_is_sent_from_a_level_and_a_ticked_player_gets_one_valid_input()
    {
        IPEndPoint client = Join("alice");
        // No level is played yet, so this press sends nothing; Available being 0 after one receive
        // shows that only the second press sent.
        Gui(Start);
        scrController level = scrController.instance = new scrController();
        Gui(Start);
        Assert.Equal("alice:play:p", Receive());
        Thread.Sleep(100);
        Assert.Equal(0, peer.Available);

        // With the tick set, a received play message gives one valid input, read once; after that
        // it reads false and the toggle is off, so a later play message does nothing.
        Gui(Tick, "true");
        Send(client, "bob:play:p");
        Until(() => level.ValidInputWasTriggered());
        Assert.False(level.ValidInputWasTriggered());
        Gui();
        Assert.Equal("toggle: START? = False", GUILayout.controls[Tick]);
        Send(client, "bob:play:p");
        Thread.Sleep(300);
        Gui();
        Assert.False(level.ValidInputWasTriggered());
    }
}
