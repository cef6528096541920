using System;
using UnityEngine.InputSystem;

/// <summary>
/// The game's input actions, in the shape of the class Unity generates from the input actions
/// asset: one asset with the Global, Player, SmartPhone, MiniGames and UI maps, each with a
/// keyboard and a gamepad binding (keyboard movement as a W/A/S/D composite).
/// </summary>
public partial class InputSystem_Actions : IDisposable
{
    public InputActionAsset asset { get; }

    public InputSystem_Actions()
    {
        // The asset is built in code, not loaded, and Dispose destroys it.
        asset = UnityEngine.ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "InputSystem_Actions";

        var global = asset.AddActionMap("Global");
        // Enable on this class enables every map at once. Keys shared by several maps, such as tab
        // in Player, SmartPhone and MiniGames, then trigger the action in each enabled map.
        Bind(global.AddAction("Pause", InputActionType.Button), "escape", "start");

        var player = asset.AddActionMap("Player");
        Move(player);
        Bind(player.AddAction("Use", InputActionType.Button), "e", "buttonSouth");
        Bind(player.AddAction("Drop", InputActionType.Button), "q", "buttonEast");
        Bind(player.AddAction("Smartphone", InputActionType.Button), "tab", "buttonNorth");

        var phone = asset.AddActionMap("SmartPhone");
        Move(phone);
        Bind(phone.AddAction("Use", InputActionType.Button), "e", "buttonSouth");
        Bind(phone.AddAction("Exit", InputActionType.Button), "q", "buttonEast");
        Bind(phone.AddAction("Close", InputActionType.Button), "tab", "buttonNorth");

        var miniGames = asset.AddActionMap("MiniGames");
        Move(miniGames);
        Bind(miniGames.AddAction("Use1", InputActionType.Button), "e", "buttonSouth");
        Bind(miniGames.AddAction("Use2", InputActionType.Button), "r", "buttonWest");
        Bind(miniGames.AddAction("Close", InputActionType.Button), "tab", "buttonNorth");

        var ui = asset.AddActionMap("UI");
        Bind(ui.AddAction("Submit", InputActionType.Button), "enter", "buttonSouth");

        // The wrapper structs find actions by name with FindAction. The names given to AddAction
        // here must match the struct properties exactly, or the property returns null.
        m_Global = global;
        m_Player = player;
        m_SmartPhone = phone;
        m_MiniGames = miniGames;
        m_UI = ui;
    }

    /// <summary>
    /// Each action gets exactly two bindings, one keyboard and one gamepad. The argument is
    /// appended to the layout, so "e" becomes "&lt;Keyboard&gt;/e".
    /// </summary>
    private static void Bind(InputAction action, string key, string button)
    {
        action.AddBinding("<Keyboard>/" + key);
        action.AddBinding("<Gamepad>/" + button);
    }

    private static void Move(InputActionMap map)
    {
        // This is a Vector2 value action: W/A/S/D through a 2DVector composite, plus the left
        // stick. The same "Move" name is added to three maps, and each map keeps its own action.
        var move = map.AddAction("Move", InputActionType.Value, expectedControlType: "Vector2");
        move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        move.AddBinding("<Gamepad>/leftStick");
    }

    public void Dispose() => UnityEngine.Object.Destroy(asset);
    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();

    private readonly InputActionMap m_Global, m_Player, m_SmartPhone, m_MiniGames, m_UI;

    /// <summary>
    /// Each access builds a new wrapper. It holds only the map reference, so no state is kept
    /// between accesses.
    /// </summary>
    public GlobalActions Global => new GlobalActions(m_Global);
    public PlayerActions Player => new PlayerActions(m_Player);
    public SmartPhoneActions SmartPhone => new SmartPhoneActions(m_SmartPhone);
    public MiniGamesActions MiniGames => new MiniGamesActions(m_MiniGames);
    public UIActions UI => new UIActions(m_UI);

    public struct GlobalActions
    {
        private readonly InputActionMap m_Map;
        public GlobalActions(InputActionMap map) { m_Map = map; }
        public InputAction Pause => m_Map.FindAction("Pause");
        public InputActionMap Get() => m_Map;
        public void Enable() => m_Map.Enable();
        public void Disable() => m_Map.Disable();
        public bool enabled => m_Map.enabled;
        /// <summary>
        /// Lets a wrapper be passed wherever an InputActionMap is expected.
        /// </summary>
        public static implicit operator InputActionMap(GlobalActions set) => set.Get();
    }

    public struct PlayerActions
    {
        private readonly InputActionMap m_Map;
        public PlayerActions(InputActionMap map) { m_Map = map; }
        public InputAction Move => m_Map.FindAction("Move");
        public InputAction Use => m_Map.FindAction("Use");
        public InputAction Drop => m_Map.FindAction("Drop");
        public InputAction Smartphone => m_Map.FindAction("Smartphone");
        public InputActionMap Get() => m_Map;
        public void Enable() => m_Map.Enable();
        public void Disable() => m_Map.Disable();
        public bool enabled => m_Map.enabled;
        public static implicit operator InputActionMap(PlayerActions set) => set.Get();
    }

    public struct SmartPhoneActions
    {
        private readonly InputActionMap m_Map;
        public SmartPhoneActions(InputActionMap map) { m_Map = map; }
        public InputAction Move => m_Map.FindAction("Move");
        public InputAction Use => m_Map.FindAction("Use");
        public InputAction Exit => m_Map.FindAction("Exit");
        public InputAction Close => m_Map.FindAction("Close");
        public InputActionMap Get() => m_Map;
        public void Enable() => m_Map.Enable();
        public void Disable() => m_Map.Disable();
        public bool enabled => m_Map.enabled;
        public static implicit operator InputActionMap(SmartPhoneActions set) => set.Get();
    }

    public struct MiniGamesActions
    {
        private readonly InputActionMap m_Map;
        public MiniGamesActions(InputActionMap map) { m_Map = map; }
        public InputAction Move => m_Map.FindAction("Move");
        public InputAction Use1 => m_Map.FindAction("Use1");
        public InputAction Use2 => m_Map.FindAction("Use2");
        public InputAction Close => m_Map.FindAction("Close");
        public InputActionMap Get() => m_Map;
        public void Enable() => m_Map.Enable();
        public void Disable() => m_Map.Disable();
        public bool enabled => m_Map.enabled;
        public static implicit operator InputActionMap(MiniGamesActions set) => set.Get();
    }

    public struct UIActions
    {
        private readonly InputActionMap m_Map;
        public UIActions(InputActionMap map) { m_Map = map; }
        public InputAction Submit => m_Map.FindAction("Submit");
        public InputActionMap Get() => m_Map;
        public void Enable() => m_Map.Enable();
        public void Disable() => m_Map.Disable();
        public bool enabled => m_Map.enabled;
        public static implicit operator InputActionMap(UIActions set) => set.Get();
    }
}
