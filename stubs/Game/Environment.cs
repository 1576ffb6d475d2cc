// Stand-in for the game's clock and player state: the EnvironmentEngine that runs the time of day
// (driven by MainGame's frame while a game runs), the save's environment data, the player's energy
// (sleep), the player controller with the controls the game has taken, build mode, the HUD with its
// time wheel, and Steam's start-up state. Written from the plugins' calls only.
//
// Boot: MainGame.Boot() starts the game stand-in as the game's scene does: the MainGame with its (empty) balance,
// EnvironmentEngine, the settings and the input (LazyInput.TryInit, then the saved keys), and the
// interface (GUIElements, Windows.cs). A run then starts a game (CreateGameSaveAndStart / ContinueGame)
// and steps frames (Engine.Step): the clock advances by EnvironmentEngine.CustomUpdate each frame.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

public partial class MainGame
{
    public PlayerController playerController = PlayerController.Create();

    public static PlayerController PlayerController => Instance?.playerController;

    /// <summary>Set while the pause menu is open.</summary>
    public static bool IsGamePaused { get; set; }

    /// <summary>Once per process; later calls return the running game.</summary>
    public static MainGame Boot()
    {
        if (Instance != null) return Instance;
        var game = new GameObject("MainGame").AddComponent<MainGame>();
        game.gameObject.AddComponent<EnvironmentEngine>();
        // The game loads its balance at start; here its lists start empty and a run fills them.
        GameBalance.Me ??= new GameBalance();
        GameSettings.Load();
        LazyInput.TryInit();
        GameSettings.ApplySavedGameBindings(LazyInput.GameBindings);
        new GameObject("GUI", typeof(RectTransform)).AddComponent<GUIElements>();
        return game;
    }
}

public partial class PlayerData
{
    public Inventory inventory = new Inventory(20);
    public EnergySystem energySystem = new EnergySystem();
}

/// <summary>The save's environment: what is keyed to the passing of time.</summary>
public partial class EnvironmentData
{
    /// <summary>The gameplay time handed over so far, in days.</summary>
    public float timePassed;

    public void HandleTimeOfDayChanged(float delta) => timePassed += delta;
}

/// <summary>The clock of the running game: it moves the save's time of day (a fraction of the day, 0 is
/// midnight) and day count (EnvironmentData.TimeOfDay, Day).</summary>
public partial class EnvironmentEngine : MonoBehaviour
{
    private static EnvironmentEngine cachedInstance;

    /// <summary>Real seconds of one game day.</summary>
    public float dayLengthSeconds = 1440f;

    public static EnvironmentEngine Instance => cachedInstance;
    public bool IsPaused => MainGame.IsGamePaused;
    public EnvironmentData Data => MainGame.Instance?.GameSave?.environmentData;
    public float timeOfDay => Data?.TimeOfDay ?? 0f;

    private void Awake() => cachedInstance = this;

    public float ConvertDeltaTimeToGameplayTime01(float deltaTime) => deltaTime / dayLengthSeconds;

    public void SetTimeOfDay(float time)
    {
        if (Data != null) Data.TimeOfDay = time;
    }

    /// <summary>One frame of the clock: the time of day moves on by the frame's gameplay time (past
    /// midnight into a new day) and the environment data is handed that step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        EnvironmentData data = Data;
        if (IsPaused || data == null) return;
        float step = ConvertDeltaTimeToGameplayTime01(deltaTime);
        data.TimeOfDay += step;
        if (data.TimeOfDay >= 1f)
        {
            data.TimeOfDay -= 1f;
            data.Day++;
        }
        data.HandleTimeOfDayChanged(step);
    }
}

public partial class EnergySystem
{
    public bool IsSleeping { get; set; }
    public bool IsInTransitionBetweenSleep { get; set; }
}

public enum TakenControlType { ActOn, MouseLeftClick27 }

public partial class PlayerController
{
    /// <summary>The controls the game has taken from the player (a cutscene, build mode ...).</summary>
    public readonly HashSet<TakenControlType> takenControls = new HashSet<TakenControlType>();

    public bool IsControlsEnabled => takenControls.Count == 0;

    /// <summary>Only the listed controls are taken, if any.</summary>
    public bool IsControlsEnabledExcept(params TakenControlType[] except) => takenControls.All(except.Contains);
}

public partial class BuildController
{
    public static BuildController Instance { get; } = new BuildController();

    public bool IsBuildModeActive { get; set; }
}

/// <summary>The in-game HUD: shown while a game runs (GUIElements); its start inits the time wheel.</summary>
public partial class HUD : MonoBehaviour
{
    [SerializeField] private LazyButton tutorialListBtn;
    [SerializeField] private UIHUDWheel wheel;

    internal static HUD Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "HUD", false);
        var hud = root.gameObject.AddComponent<HUD>();
        hud.tutorialListBtn = UIParts.Button(root, "TutorialListButton", null);
        hud.wheel = UIHUDWheel.Create(root);
        UICraftHintWidget.Create(root);
        hud.CreateGroups(root);
        return hud;
    }

    private void Start() => wheel.Init();
}

/// <summary>The time wheel of the HUD; its centre shows once it is initialised.</summary>
public partial class UIHUDWheel : MonoBehaviour
{
    [SerializeField] private RectTransform center;

    internal static UIHUDWheel Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "TimeWheel", true, typeof(Image));
        var wheel = root.gameObject.AddComponent<UIHUDWheel>();
        wheel.center = UIParts.Child(root, "Center", false, typeof(Image));
        wheel.center.sizeDelta = new Vector2(40, 40);
        wheel.MakeDays();
        return wheel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        center.gameObject.SetActive(true);
        DrawDays();
    }
}

/// <summary>Steam's start-up state (a run sets it): the manager's instance and its flag, which Initialized reads.</summary>
public partial class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;

    public static bool Initialized
    {
        get => s_instance != null && s_instance.m_bInitialized;
        set
        {
            if (s_instance == null) s_instance = new GameObject("SteamManager").AddComponent<SteamManager>();
            s_instance.m_bInitialized = value;
        }
    }
}
