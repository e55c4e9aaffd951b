/*
 * Shares this player's X-accuracy with other players over UDP and shows up to 100 draggable score
 * cards on screen. Start registers the mod manager's toggle, window and update callbacks. Enabling
 * patches the game with Harmony, loads the asset bundle and builds one canvas per slot; disabling
 * reverses this and closes the socket. Harmony postfixes send "name:x:value" messages after hits
 * and "name:x:n" on failure, quit and resets, while the wrapper's receive thread queues incoming
 * datagrams for OnUpdate to parse. A "play:p" message, when START? is ticked, sets a flag that
 * makes the next input check report a valid input once.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using System.Net;
using System.Text;
using UnityEngine;
using TMPro;
using UnityModManagerNet;
using UnityEngine.EventSystems;
using System.Threading;
using System.Threading.Tasks;
using static UnityModManagerNet.UnityModManager;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

public class Main
{
    public static UnityModManager.ModEntry.ModLogger Logger;
    private static Harmony harmony;
    public static bool Modon = false;
    public static AssetBundle LoadAssetBundle(string modPath)
    {
        // The bundle is a file named "User" inside the mod's folder.
        string filepath = Path.Combine(modPath, "User");

        try
        {
            return AssetBundle.LoadFromFile(filepath);
        }
        catch (Exception ex)
        {

            Logger.Error("Error loading asset bundle " + modPath);
            Logger.Error(ex.Message);
            return AssetBundle.LoadFromFile(filepath);
        }
    }
    public static AssetBundle asset;
    /// <summary>
    /// These are parallel arrays indexed by slot, with index 0 as the local player. UserX and UserY
    /// are fractions of the screen size: 0.25 on a 1920-pixel-wide screen places the card at x =
    /// 480.
    /// </summary>
    public static GameObject[] Users = new GameObject[100];
    public static TextMeshProUGUI[] UserNames = new TextMeshProUGUI[100];
    public static string[] UserNamest = new string[100];
    public static TextMeshProUGUI[] UserXAs = new TextMeshProUGUI[100];
    public static float[] UserX = new float[100];
    public static float[] UserY = new float[100];
    /// <summary>
    /// Slots below this count are active and listed in the window. Slot 0 is never hidden by it,
    /// since the hide loops start at 1.
    /// </summary>
    public static int ShownUsers = 100;
    public static string ip = "127.0.0.1";
    public static int port = 33020;
    /// <summary>
    /// Set by a thread-pool continuation in Startplay, then read and cleared by the
    /// ValidInputWasTriggered postfix.
    /// </summary>
    public static bool startplay = false;
    public static bool startOnPlay = false;
    /// <summary>
    /// Constructed but not started, so it is neither connected nor receiving until Contect is
    /// pressed. Until then, Send fails inside the wrapper and only logs.
    /// </summary>
    static UdpClientWrapper udpClient = new UdpClientWrapper(ip, port);
    /// <summary>
    /// Datagrams from the receive thread, parsed on the main thread in OnUpdate since Unity UI
    /// text can only be set there.
    /// </summary>
    public static ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
    /// <summary>
    /// Attached to the card of every slot, so dragging any card moves every shown card by the same
    /// pointer delta. It then stores their new positions back as screen fractions.
    /// </summary>
    public class Drag : MonoBehaviour, IDragHandler
    {
        void IDragHandler.OnDrag(PointerEventData eventData)
        {
            Vector2 offset = eventData.delta;
            // 캔버스 내부의 모든 꾸미지 객체 가져오기
            for (int i = 0; i < ShownUsers; i++)
            {
                // 오브젝트 Transform을 RectTransform으로 변환
                RectTransform rt = Users[i].transform.GetChild(0) as RectTransform;

                // 오브젝트의 위치 변경
                if (rt != null)
                {
                    rt.anchoredPosition += offset;
                }
                // Converts back to a fraction, e.g. x = 960 on a 1920-wide screen gives 0.5.
                Main.UserX[i] = Users[i].transform.GetChild(0).position.x / UnityEngine.Screen.width;
                Main.UserY[i] = Users[i].transform.GetChild(0).position.y / UnityEngine.Screen.height;
            }
        }

    }
    [HarmonyPatch(typeof(scrController), "Hit")]
    public class HitPatch
    {
        // Hit 메서드 실행 후에 추적
        public static void Postfix()
        {
            if (scrController.instance != null) {
                // percentXAcc is a 0–1 fraction; 0.98765 becomes 98.77 after scaling and rounding
                // to two places, in decimal and away from zero, as a double rounds it to 98.76.
                Main.UserXAs[0].text = $"XA · {(double)Math.Round((decimal)scrController.instance.mistakesManager.percentXAcc * 100, 2, MidpointRounding.AwayFromZero)}%";
                // Sends e.g. "bob:x:98.77". If no name has been entered, the message starts with
                // ":", and receivers' parsers reject it because the name field must be non-empty.
                Main.udpClient.Send(Main.UserNamest[0] + ":x:" + (double)Math.Round((decimal)scrController.instance.mistakesManager.percentXAcc * 100, 2, MidpointRounding.AwayFromZero));
            }
        }
    }
    

    [HarmonyPatch(typeof(scrController), "FailAction")]
    public class FailActionPatch
    {
        public static void Postfix()
        {
            // Failing resets the local card to NaN and tells other players to do the same for this
            // name.
            Main.UserXAs[0].text = "XA · NaN%";
            Main.udpClient.Send(Main.UserNamest[0] + ":x:n");
        }
    }
    [HarmonyPatch(typeof(scrController), "QuitToMainMenu")]
    public class QuitToMainMenuPatch
    {
        public static void Postfix()
        {
            // Quitting to the menu clears the shown accuracy, the same as a failure.
            Main.UserXAs[0].text = "XA · NaN%";
            Main.udpClient.Send(Main.UserNamest[0] + ":x:n");
        }
    }

    [HarmonyPatch(typeof(scrUIController), "WipeFromBlack")]
    public class WipeFromBlackPatch
    {
        public static void Postfix()
        {
            // Wrapped so that an exception, for example from cards that were never created, is
            // logged rather than thrown into the game's UI method.
            try
            {
                Main.UserXAs[0].text = "XA · NaN%";
                Main.udpClient.Send(Main.UserNamest[0] + ":x:n");
            }
            catch (Exception e)
            {
                Logger.Error("ResetScenePatch Error: " + e);
            }
        }
    }
    [HarmonyPatch(typeof(scrController), "ResetCustomLevel")]
    public static class ResetCustomLevelPatch
    {
        public static void Postfix()
        {
            // Restarting a custom level starts a fresh attempt, so the accuracy is reset.
            Main.UserXAs[0].text = "XA · NaN%";
            Main.udpClient.Send(Main.UserNamest[0] + ":x:n");
        }
    }
    [HarmonyPatch(typeof(scnEditor), "ResetScene")]
    public static class ResetScenePatch
    {
        public static void Postfix(scnEditor __instance)
        {
            try
            {
                // Wrapped like the wipe patch, so an editor reset never throws from the postfix.
                Main.UserXAs[0].text = "XA · NaN%";
                Main.udpClient.Send(Main.UserNamest[0] + ":x:n");
            }
            catch (Exception e)
            {
                Logger.Error("ResetScenePatch Error: " + e);
            }
        }
    }
    /// <summary>
    /// This is the mod manager entry point. It only installs callbacks; the patching, card creation
    /// and UDP work all happen inside them.
    /// </summary>
    public static bool Start(ModEntry modEntry)
    {
        Logger = modEntry.Logger;
        modEntry.OnToggle = (entry, v) => {
            Modon = v;
            if (v)
            {
                harmony = new Harmony(modEntry.Info.Id);
                // Applies every HarmonyPatch class in this assembly. UnpatchAll with the same id
                // removes them when the mod is disabled.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                try
                {
                    asset =LoadAssetBundle(Path.GetDirectoryName(modEntry.Path));
                }
                catch (Exception e)
                {
                    Logger.Error("Asset Load Fail: " + e);
                }
                try
                {
                    // The "Canvas" prefab's first child is the card, and that child's children 1
                    // and 2 are the name and accuracy texts. If the bundle failed to load, asset
                    // is null, so this and each later slot throw and are logged one by one.
                    Users[0] = GameObject.Instantiate(asset.LoadAsset<GameObject>("Canvas"));
                    Users[0].transform.GetChild(0).gameObject.AddComponent<Main.Drag>();
                    GameObject.DontDestroyOnLoad(Users[0]);
                    Users[0].SetActive(true);
                    UserX[0] = 0.5f;
                    UserY[0] = 0.5f;
                    UserNames[0] = Users[0].transform.GetChild(0).GetChild(1).GetComponent<TextMeshProUGUI>();
                    UserXAs[0] = Users[0].transform.GetChild(0).GetChild(2).GetComponent<TextMeshProUGUI>();
                    Users[0].transform.GetChild(0).position = new Vector2(UserX[0] * UnityEngine.Screen.width, UserY[0] * UnityEngine.Screen.height);
                    // Slot 0 draws on top; opponents get 21474 − i, so slot 1 gets 21473 and lower
                    // slots cover higher ones.
                    Users[0].GetComponent<Canvas>().sortingOrder = 21474;
                    UserNamest[0] = "";
                    UserNames[0].text = "YOU: ";
                    UserXAs[0].text = "XA · NaN%";
                }
                catch (Exception e)
                {
                    Logger.Error("Object Create Fail: " + e);
                }
                for (int i = 1; i < Users.Length; i++)
                {
                    try
                    {
                        Users[i] = GameObject.Instantiate(asset.LoadAsset<GameObject>("Canvas"));
                        Users[i].transform.GetChild(0).gameObject.AddComponent<Main.Drag>();
                        GameObject.DontDestroyOnLoad(Users[i]);
                        Users[i].SetActive(i < ShownUsers);
                        UserX[i] = 0.5f;
                        UserY[i] = 0.5f;
                        UserNames[i] = Users[i].transform.GetChild(0).GetChild(1).GetComponent<TextMeshProUGUI>();
                        UserXAs[i] = Users[i].transform.GetChild(0).GetChild(2).GetComponent<TextMeshProUGUI>();
                        Users[i].transform.GetChild(0).position = new Vector2(UserX[i] * UnityEngine.Screen.width, UserY[i] * UnityEngine.Screen.height);
                        Users[i].GetComponent<Canvas>().sortingOrder = 21474 - i;
                        UserNamest[i] = "";
                        UserNames[i].text = i.ToString()+": ";
                        UserXAs[i].text = "XA · NaN%";
                    }
                    catch (Exception e)
                    {
                        Logger.Error("more Object Create Fail: " + e);
                    }
                }
            }
            else
            {
                harmony?.UnpatchAll(modEntry.Info.Id);
                try
                {
                    // Every slot is destroyed, hidden ones too, since the bundle they were made
                    // from is unloaded next; enabling makes all of them again, those at and above
                    // the slider hidden.
                    for (int i = Users.Length - 1; i >= 0; i--)
                    {
                        GameObject.Destroy(Users[i]);
                    }
                    // Unload(true) also destroys objects loaded from the bundle, which is why the
                    // cards are destroyed first.
                    asset.Unload(true);
                }
                catch (Exception e)
                {
                    Logger.Error("Error Destroy Object" + e);
                }
                try
                {
                    udpClient.Close();
                }
                catch(Exception e)
                {
                    Logger.Error("Error Close UDP" + e);
                }
            }
            return true;
        };
        // Runs on every redraw of the mod window, so the visibility loop below also re-applies the
        // slider each pass.
        modEntry.OnGUI = (entry) =>
        {
            if (GUILayout.Button("Start!"))
            {
                if (scrController.instance != null)
                {
                    // Only sends the request; this client starts only if a "play:p" message comes
                    // back to it through ParseString.
                    udpClient.Send(UserNamest[0] + ":play:p");
                }
            }
            startOnPlay = GUILayout.Toggle(startOnPlay, "START?");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Contect", GUILayout.Width(160)))
            {
                // Each press closes the previous client and builds a new wrapper from the current
                // ip and port fields; IPAddress.Parse throws on text that is not a literal address,
                // which is logged so the rest of the window is still drawn.
                try
                {
                    udpClient.Close();
                    udpClient = new UdpClientWrapper(ip, port);
                    udpClient.Start();
                    udpClient.Send(UserNamest[0] + ":x:n");
                }
                catch (Exception e)
                {
                    Logger.Error("Connect Fail: " + e);
                }
            }
            ip = GUILayout.TextField(ip, GUILayout.Width(360));
            // The field holds at most 5 characters, and text that does not parse, such as "abc",
            // keeps the previous port.
            port = int.TryParse(GUILayout.TextField(port.ToString(), 5, GUILayout.Width(80f)), out int newPort) ? newPort : port;
            if (GUILayout.Button("Close", GUILayout.Width(160)))
            {
                udpClient.Close();
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("pos", GUILayout.Width(60));
            GUILayout.Label("x:", GUILayout.Width(20));
            // The typed value is applied first, then passed through the slider, so either control
            // can move the card.
            UserX[0] = float.TryParse(GUILayout.TextField(UserX[0].ToString(), 6, GUILayout.Width(80f)), out float newX) ? newX : UserX[0];
            UserX[0] = GUILayout.HorizontalSlider(UserX[0], 0, 1, GUILayout.Width(400));
            GUILayout.Label("y:", GUILayout.Width(20));
            UserY[0] = float.TryParse(GUILayout.TextField(UserY[0].ToString(), 6, GUILayout.Width(80f)), out float newY) ? newY : UserY[0];
            UserY[0] = GUILayout.HorizontalSlider(UserY[0], 0, 1, GUILayout.Width(400));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name:", GUILayout.Width(60));
            if (GUILayout.Button("Apply", GUILayout.Width(120)))
            {
                Main.UserNames[0].text = "YOU: " + Main.UserNamest[0];
            }
            // The name is used in outgoing messages immediately, while Apply only updates the
            // label on the card. It must match what opponents type in their rows, at most 11
            // characters.
            UserNamest[0] = GUILayout.TextField(UserNamest[0],11);
            
            GUILayout.EndHorizontal();
            // GUI.changed is true if any control above changed in this pass, so the local card is
            // moved to its stored fractions.
            if (GUI.changed)
            {
                
                Users[0].transform.GetChild(0).position = new Vector2(UserX[0] * UnityEngine.Screen.width, UserY[0] * UnityEngine.Screen.height);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("U:" + ShownUsers.ToString(), GUILayout.Width(40));
            // The float slider value is truncated to an int, giving 1 to 100 shown slots, so up to
            // 99 opponents.
            ShownUsers = (int)GUILayout.HorizontalSlider(ShownUsers, 1, Users.Length);
            GUILayout.EndHorizontal();
            for (int i = 1; i < Users.Length; i++)
            {
                Users[i].SetActive(i < ShownUsers);
            }
            for (int i = 1; i < ShownUsers; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Vs"+i.ToString()+": ", GUILayout.Width(60));
                // An opponent's row name must equal the sender's name exactly for ParseString to
                // update this slot.
                UserNamest[i] = GUILayout.TextField(UserNamest[i],11, GUILayout.Width(180));
                GUILayout.Label("x:", GUILayout.Width(20));
                UserX[i] = float.TryParse(GUILayout.TextField(UserX[i].ToString(), 6, GUILayout.Width(80f)), out float otherX) ? otherX : UserX[i];
                UserX[i] = GUILayout.HorizontalSlider(UserX[i], 0, 1, GUILayout.Width(400));
                GUILayout.Label("y:", GUILayout.Width(20));
                UserY[i] = float.TryParse(GUILayout.TextField(UserY[i].ToString(), 6, GUILayout.Width(80f)), out float otherY) ? otherY : UserY[i];
                UserY[i] = GUILayout.HorizontalSlider(UserY[i], 0, 1, GUILayout.Width(400));
                GUILayout.EndHorizontal();
                // Once any earlier control changed, GUI.changed stays true, so later rows also
                // re-apply their positions; this only reasserts the stored fractions.
                if (GUI.changed)
                {
                    Users[i].transform.GetChild(0).position = new Vector2(UserX[i] * UnityEngine.Screen.width, UserY[i] * UnityEngine.Screen.height);
                }
            }
        };
        modEntry.OnUpdate = (entry, deltatime) =>
        {
            // Drains everything the receive thread queued since the last frame, on the main thread
            // where the text can be set.
            while (Received.TryDequeue(out string message))
            {
                ParseString(message);
            }
            for (int i = 1; i < ShownUsers; i++)
            {
                // Rewrites the opponent labels every frame from the names typed in the window;
                // Apply is needed only for slot 0.
                UserNames[i].text = i.ToString() + ": " + UserNamest[i];
            }
        };
        return true;
    }
    /// <summary>
    /// Runs only when a level controller exists and START? is ticked. Clearing startOnPlay first
    /// means a repeated play message fires once per arming. With the default of 0 seconds, the flag
    /// is set as soon as the continuation runs.
    /// </summary>
    public static void Startplay(int second = 0)
    {
        if (scrController.instance != null && startOnPlay)
        {

            startOnPlay = false;
            Logger.Log("시작!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
            Task.Delay(TimeSpan.FromSeconds(second)).ContinueWith(_ => { startplay = true; });
        }
    }
    [HarmonyPatch(typeof(scrController), "ValidInputWasTriggered")]
    public static class ValidInputWasTriggeredPatch
    {
        /// <summary>
        /// Forces a single positive result on the next check after startplay is set, then clears
        /// the flag so later checks are left untouched.
        /// </summary>
        public static void Postfix(ref bool __result)
        {
            if (Main.startplay)
                {
                    Main.startplay = false;
                    __result = true;
                }
            } 
    }
    public static bool ParseString(string input)
    {
        string name;
        string kind;
        string value;
        // The pattern requires exactly three non-empty, colon-free fields. "a:x:1:2" or ":x:5"
        // fails to match, so every group is an empty string and neither branch below runs.
        Match match = Regex.Match(input, @"^(?<name>[^:]+):(?<kind>[^:]+):(?<value>[^:]+)$");
        name = match.Groups["name"].Value;
        kind = match.Groups["kind"].Value;
        value = match.Groups["value"].Value;
        if (kind == "x")
        {
            // Only shown slots are searched, and every slot with a matching name is updated, slot
            // 0 included. For example, "bob:x:97.5" makes a slot named "bob" show "XA · 97.5%".
            for (int i = 0; i < ShownUsers; i++)
            {
                if (UserNamest[i] == name)    
                {
                    if (value == "n")
                    {
                        UserXAs[i].text = "XA · NaN%";
                    }
                    else
                    {
                        UserXAs[i].text = "XA · " + value+"%";
                    }
                }
            }

        }
        if (kind == "play" && value == "p")
        {
            Startplay();
        }
        return true;
    }

}

/// <summary>
/// Wraps one UdpClient bound to a single relay endpoint; received datagrams are read on a
/// background thread and queued for the Unity main thread.
/// </summary>
internal class UdpClientWrapper
{
    /// <summary>
    /// Holds one UdpClient per wrapper; reconnecting replaces the whole wrapper rather than reusing
    /// this one.
    /// </summary>
    private UdpClient udpClient;
    private IPAddress serverIP;
    private int serverPort;
    private Thread receiveThread;
    private bool receiving;
    public event Action<string, IPEndPoint> MessageReceived;

    /// <summary>
    /// IPAddress.Parse accepts only a literal address, so a host name throws here and leaves Main's
    /// old wrapper in place.
    /// </summary>
    public UdpClientWrapper(string ip, int port)
    {
        serverIP = IPAddress.Parse(ip);
        serverPort = port;
        udpClient = new UdpClient();
    }

    public void Start()
    {
        // Connect sets the default remote endpoint, which the two-argument Send below relies on.
        udpClient.Connect(serverIP, serverPort);

        receiving = true;
        receiveThread = new Thread(ReceiveThread);
        receiveThread.Start();
    }

    public void Send(string message)
    {
        try
        {
        // Each message is encoded as UTF-8 and sent as one datagram. Errors are logged, not
        // thrown, so game patches calling this are never interrupted.
        byte[] data = Encoding.UTF8.GetBytes(message);
        udpClient.Send(data, data.Length);
        }
        catch (Exception e)
        {
            Main.Logger.Log("Fail Send Msg: " + e);
        }
    }

    private void ReceiveThread()
    {
        while (receiving)
        {
            try
            {
                IPEndPoint remoteEndPoint = null;
                // Blocks until a datagram arrives. After Close, this throws, the error is logged
                // and the loop ends because receiving is already false.
                byte[] data = udpClient.Receive(ref remoteEndPoint);
                string message = Encoding.UTF8.GetString(data);
                // This runs on the receive thread, so the message is handed to the main thread,
                // which parses it in OnUpdate.
                Main.Received.Enqueue(message);
                MessageReceived?.Invoke(message, remoteEndPoint);
            }
            catch (Exception e)
            {
                Main.Logger.Log("Error while receiving: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The order matters: the flag is cleared first, then closing the socket unblocks Receive, and
    /// only then can Join return. Before Start, receiveThread is null and the join is skipped.
    /// </summary>
    public void Close()
    {
        receiving = false;
        udpClient.Close();
        receiveThread?.Join();
    }
}
