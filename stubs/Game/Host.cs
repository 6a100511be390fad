// Stand-in for the host: what BepInEx's chainloader and the game do around the plugin. It loads
// every [BepInPlugin] type of an assembly onto a manager GameObject, builds the game's world
// (profile, local player, chat under a canvas, centre message, camera), runs Unity's frames and
// turns a player's typing, keys and pointer into input and UI events. The screen is printed as
// text: the active UI texts without tags, log lines, the clipboard and the game's focus state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TerraChat.Game
{
    public sealed class Host : IDisposable
    {
        public readonly GameObject Manager = new GameObject("BepInEx_Manager");
        public readonly Canvas Canvas;
        private readonly List<GameObject> world = new List<GameObject>();
        private readonly TextWriter screen;
        private GameObject hovered;
        private string clipboard, focus;

        // The screen as last printed.
        public string Shown { get; private set; } = string.Empty;

        public Host(string gameFolder, string characterName, TextWriter output)
        {
            screen = output;
            Paths.GameRootPath = gameFolder;
            clipboard = GUIUtility.systemCopyBuffer;
            LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TerraChat.dll")), Manager);

            GameObject game = World("Game");
            game.AddComponent<global::Game>().m_playerProfile = new PlayerProfile(characterName.ToLowerInvariant(), characterName);
            Canvas = World("GUI").AddComponent<Canvas>();
            GameObject chat = Ui("Chat", Canvas.transform);
            global::Chat box = chat.AddComponent<global::Chat>();
            box.m_chatWindow = (RectTransform)Ui("ChatWindow", chat.transform).transform;
            box.m_output = Ui("Output", box.m_chatWindow).AddComponent<TextMeshProUGUI>();
            box.m_output.font = new TMP_FontAsset { name = "Norse" };
            box.m_input = Ui("Input", box.m_chatWindow).AddComponent<TMP_InputField>();
            box.m_input.textComponent = Ui("Text", box.m_input.transform).AddComponent<TextMeshProUGUI>();
            box.m_input.gameObject.SetActive(false);
            Ui("MessageHud", Canvas.transform).AddComponent<MessageHud>().m_messageCenterText =
                Ui("Center", Canvas.transform).AddComponent<TextMeshProUGUI>();
            World("Main Camera").AddComponent<GameCamera>();
            Player.m_localPlayer = World("Player").AddComponent<Player>();
        }

        // The chainloader's part: each plugin type carrying [BepInPlugin] goes onto the manager.
        public static void LoadPlugins(Assembly assembly, GameObject manager)
        {
            // Plugins go on in the assembly's type order with nothing checked; BepInEx's
            // chainloader also orders plugins by their declared dependencies and skips any whose
            // dependencies or process filters fail.
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);
        }

        private GameObject World(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            world.Add(go);
            return go;
        }

        private static GameObject Ui(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        public void Frame(Action events = null)
        {
            Engine.Step(1f / 30f, events);
            SteamAPI.RunCallbacks();
            Print();
        }

        // A line the player types: a plain line goes into the chat, a # line is a key or the pointer.
        public void Handle(string line)
        {
            string[] words = line.Split(' ');
            string rest = line.Substring(words[0].Length).Trim();
            switch (line.StartsWith("#") ? words[0] : "")
            {
                case "":
                    Press(KeyCode.Return);
                    TMP_InputField field = Canvas.GetComponentsInChildren<TMP_InputField>().FirstOrDefault(f => f.isFocused);
                    if (field != null)
                        field.text = line;
                    Press(KeyCode.Return);
                    break;
                case "#key":
                    Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                    break;
                case "#click":
                    Input.PressMouse(0);
                    if (rest.Length == 0)
                        Frame();
                    else
                        Pointer(rest, (go, data) =>
                        {
                            // Down and click are sent together with no pointer up, while Unity's
                            // event system sends up and then click only when the button is
                            // released.
                            Nearest<IPointerDownHandler>(go, h => h.OnPointerDown(data));
                            Nearest<IPointerClickHandler>(go, h => h.OnPointerClick(data));
                        });
                    break;
                case "#drag":
                    float dx = float.Parse(words[words.Length - 2]), dy = float.Parse(words[words.Length - 1]);
                    Pointer(string.Join(" ", words, 1, words.Length - 3), (go, data) =>
                    {
                        data.delta = new Vector2(dx, dy);
                        // No begin-drag is sent before the drag, while Unity's event system sends
                        // begin-drag ahead of the first drag.
                        Nearest<IDragHandler>(go, h => h.OnDrag(data));
                        Nearest<IEndDragHandler>(go, h => h.OnEndDrag(data));
                    });
                    break;
                case "#hover":
                    Pointer(rest, (go, data) =>
                    {
                        hovered = go;
                        All<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
                    });
                    break;
                case "#leave":
                    GameObject left = hovered;
                    hovered = null;
                    Frame(() => All<IPointerExitHandler>(left, h => h.OnPointerExit(new PointerEventData(null))));
                    break;
                default:
                    screen.WriteLine("# commands: #key NAME, #click [TEXT], #drag TEXT DX DY, #hover TEXT, #leave, #quit");
                    break;
            }
        }

        public void Press(KeyCode key)
        {
            Input.Press(key);
            Frame();
        }

        // Sends pointer events to the shown text holding this text, at its first character.
        private void Pointer(string text, Action<GameObject, PointerEventData> send)
        {
            foreach (TMP_Text shownText in Canvas.GetComponentsInChildren<TMP_Text>())
            {
                int index = shownText.GetParsedText().IndexOf(text, StringComparison.Ordinal);
                if (index < 0)
                    continue;
                PointerEventData data = new PointerEventData(null) { position = new Vector2(index, 0f) };
                Frame(() => send(shownText.gameObject, data));
                return;
            }
            screen.WriteLine("# no text shows \"" + text + "\"");
            Frame();
        }

        // Down, click and drag go to the nearest handler up the hierarchy.
        private static void Nearest<T>(GameObject go, Action<T> call) where T : class
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                T handler = t.GetComponent<T>();
                if (handler == null)
                    continue;
                call(handler);
                return;
            }
        }

        // Enter and exit go to every handler up the hierarchy.
        private static void All<T>(GameObject go, Action<T> call) where T : class
        {
            for (Transform t = go ? go.transform : null; t != null; t = t.parent)
                foreach (T handler in t.GetComponents<T>())
                    call(handler);
        }

        private void Print()
        {
            StringBuilder now = new StringBuilder();
            for (int i = 0; i < Canvas.transform.childCount; i++)
            {
                Transform child = Canvas.transform.GetChild(i);
                CanvasGroup group = child.GetComponent<CanvasGroup>();
                RectTransform rect = (RectTransform)child;
                if (group != null && child.gameObject.activeSelf)
                    now.AppendLine("[" + child.name + " at " + rect.anchoredPosition.x + "," + rect.anchoredPosition.y + " size "
                        + rect.sizeDelta.x + "x" + rect.sizeDelta.y + " opacity " + group.alpha + " background " + child.GetComponent<Image>().color.a + "]");
            }
            foreach (TMP_Text text in Canvas.GetComponentsInChildren<TMP_Text>())
                if (text.GetParsedText().Length > 0)
                    now.AppendLine("| " + text.GetParsedText().Replace("\n", "\n| "));
            if (now.ToString() != Shown)
                screen.Write("----- screen -----\n" + (Shown = now.ToString()));
            if (GUIUtility.systemCopyBuffer != clipboard)
                screen.WriteLine("[clipboard] " + (clipboard = GUIUtility.systemCopyBuffer));
            string state = "[game] chat focus " + global::Chat.instance.HasFocus() + ", cursor " + ZCursor.LockState;
            if (state != focus)
                screen.WriteLine(focus = state);
        }

        // Destroys the plugin's GameObject, so OnDestroy runs, and the world with it.
        public void Dispose()
        {
            UnityEngine.Object.Destroy(Manager);
            foreach (GameObject go in world)
                UnityEngine.Object.Destroy(go);
        }
    }
}
