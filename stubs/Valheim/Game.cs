// Stand-in for the game itself: the world's start, the local player, the map, the inventory and input widgets the
// finder clones, the menu, the camera's mouse capture and localization. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game
{
    public static Game instance;
    readonly PlayerProfile m_playerProfile;

    // Starts a world: hosted by this process when isServer, else joined as a client of another server.
    public Game(bool isServer, long playerID)
    {
        instance = this;
        m_playerProfile = new PlayerProfile(playerID);
        ZNet.instance = new ZNet(isServer);
        ZDOMan.instance = new ZDOMan(1L);
        ZRoutedRpc.instance = new ZRoutedRpc(1L);
        ZNetScene.instance = new ZNetScene();
        Localization.instance = new Localization();
        Minimap.instance = new Minimap();
        foreach (var font in new[] { "AveriaSerifLibre-Bold SDF", "Norse SDF" })
            new TMP_FontAsset { name = font, material = new Material { name = font + " Material" } };
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        gui.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        foreach (var type in new[] { typeof(InventoryGui), typeof(TextInput), typeof(Chat) })
            InventoryGui.Widget(type.Name, gui.transform, type);
        new GameObject("GameCamera", typeof(GameCamera));
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.transform.position = spawnPoint;
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

public class PlayerProfile
{
    readonly long m_playerID;
    public PlayerProfile(long playerID) { m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}

public class Minimap
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3 }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public Sprite m_icon;
        public Image m_iconElement;
    }

    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_largeMapOpen;
    public Vector3 m_mapCenter;

    /// <summary>
    /// The type, save and isChecked arguments are ignored and no icon is set here, whereas the
    /// game's map keeps the type and both flags and gives the pin its type's icon.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // Opens the large map centred there.
    public void ShowPointOnMap(Vector3 point)
    {
        m_largeMapOpen = true;
        m_mapCenter = point;
    }

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_stackAllButton;
    public Scrollbar m_recipeListScroll;

    void Awake()
    {
        instance = this;
        var panel = Widget("Container", transform, typeof(Image));
        m_container = (RectTransform)panel.transform;
        m_container.sizeDelta = new Vector2(560f, 420f);
        var sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "woodpanel";
        panel.GetComponent<Image>().sprite = sprite;
        m_containerName = Label(m_container, "$piece_chest");
        var stackAll = Widget("StackAll", m_container, typeof(Image), typeof(Button));
        Label(stackAll.transform, "$inventory_stackall").gameObject.AddComponent<UIGamePad>();
        m_stackAllButton = stackAll.GetComponent<Button>();
        m_recipeListScroll = Widget("RecipeScroll", m_container, typeof(Scrollbar)).GetComponent<Scrollbar>();
        // The inventory is closed.
        panel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_container.gameObject.activeSelf;

    internal static GameObject Widget(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static TMP_Text Label(Transform parent, string text)
    {
        var label = Widget("Text", parent, typeof(TMP_Text), typeof(Localize)).GetComponent<TMP_Text>();
        label.text = text;
        return label;
    }

    // A hidden input field with a placeholder text.
    internal static GuiInputField InputField(Transform parent, string placeholder)
    {
        var go = Widget("InputField", parent, typeof(GuiInputField));
        var field = go.GetComponent<GuiInputField>();
        field.placeholder = Label(go.transform, placeholder);
        go.SetActive(false);
        return field;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GuiInputField m_inputField;

    void Awake()
    {
        instance = this;
        m_inputField = InventoryGui.InputField(transform, "$text_input_hint");
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GuiInputField m_input;

    void Awake()
    {
        instance = this;
        m_input = InventoryGui.InputField(transform, "$chat_entertext");
    }
}

public static class Menu
{
    // No menu opens in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    bool m_mouseCapture;

    void Update() => UpdateMouseCapture();

    // The mouse is captured, the cursor locked and hidden, while no menu is visible.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        m_mouseCapture = !Menu.IsVisible();
        Cursor.lockState = m_mouseCapture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !m_mouseCapture;
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Each $token becomes its word; an unknown token stays as it is.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Localize : MonoBehaviour { }

public class UIGamePad : MonoBehaviour { }

namespace GUIFramework
{
    public class OnInputSubmitEvent : UnityEngine.Events.UnityEvent<string> { }

    public class GuiInputField : TMP_InputField
    {
        public OnInputSubmitEvent OnInputSubmit = new OnInputSubmitEvent();
    }
}
