// Stand-in for the HUD parts and the player's movement the Almanac uses: the HUD's top-left group (with the
// '?' button and the area plate) and top-right group, its guide marker prefab, the time wheel's day icons,
// the bubble canvas and the game camera; the player's body, free walking, interaction, ladders and doors;
// the walkers' path movement on the A* graphs (MovementComponent, MovementSystem); the chunks that hold
// world objects loaded; the scenes' indoor areas and the door graph. Written from the Almanac's calls only.
//
// Moving the player: MainGame makes the player (PlayerController.Create). Each frame FreePlayerState walks
// the body by the stick (LazyInput.GetDirection) at PhysicalBody.speed while the controls are free and no
// ladder is climbed. A door or ladder is used through its Wgo's InteractionHandler: a Ladder starts the
// climb, a DoorInteractionHandler puts the player at the destination's teleport point. The guide marker
// needs a camera: a run adds CameraSystem to an object with a Camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using Pathfinding;
using UnityEngine;
using UnityEngine.UI;

// ---------------------------------------------------------------- the HUD

public partial class HUD
{
    [SerializeField] private GameObject leftUpGroup;
    [SerializeField] private GameObject rightUpGroup;
    [SerializeField] private UIMagnifyingGlassWidget magnifyingGlassWidgetPrefab;
    [SerializeField] private float clampWidgetOffsetFromScreenBorder = 20f;

    /// <summary>The corner groups: the '?' button and the area plate at the top left, the indicators at
    /// the top right; the guide marker prefab and the bubble canvas beside them.</summary>
    private void CreateGroups(RectTransform root)
    {
        gameObject.AddComponent<Canvas>();
        leftUpGroup = UIParts.Child(root, "LeftUpGroup", true, typeof(VerticalLayoutGroup)).gameObject;
        tutorialListBtn.transform.SetParent(leftUpGroup.transform, false);
        WorldZoneWidget.Create(leftUpGroup.transform);
        UINpcWidget.Create(root);
        rightUpGroup = UIParts.Child(root, "RightUpGroup", true, typeof(VerticalLayoutGroup)).gameObject;
        magnifyingGlassWidgetPrefab = UIMagnifyingGlassWidget.Create(root);
        UIObjectBubbleManager.Create(root.parent);
    }
}

public partial class GUIElements
{
    public WorldZoneWidget WorldZoneWidget => hud != null ? hud.GetComponentInChildren<WorldZoneWidget>(true) : null;
}

/// <summary>The HUD's plate naming the area the player is in.</summary>
public partial class WorldZoneWidget : MonoBehaviour
{
    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "WorldZoneWidget", true);
        root.gameObject.AddComponent<WorldZoneWidget>();
        UIParts.Stretch(UIParts.Child(root, "Background", true, typeof(Image)));
        UIParts.Text(root, "Name", null);
    }
}

/// <summary>The HUD's guide marker: an icon over its target, or an arrow at the screen edge (12 arrows,
/// clockwise from up).</summary>
public partial class UIMagnifyingGlassWidget : MonoBehaviour
{
    public Image iconImage;
    public Image pointerImage;
    public List<Sprite> pointerSprites = new List<Sprite>();

    internal static UIMagnifyingGlassWidget Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "MagnifyingGlassWidget", false);
        var widget = root.gameObject.AddComponent<UIMagnifyingGlassWidget>();
        widget.iconImage = UIParts.Child(root, "Icon", true, typeof(Image)).GetComponent<Image>();
        widget.iconImage.sprite = HudSprites.Make("i_magnifying_glass", 32);
        widget.pointerImage = UIParts.Child(root, "Pointer", false, typeof(Image)).GetComponent<Image>();
        for (int i = 0; i < 12; i++) widget.pointerSprites.Add(HudSprites.Make("guide_pointer_" + i, 16));
        return widget;
    }
}

/// <summary>The canvas the world objects' bubbles are drawn on.</summary>
public partial class UIObjectBubbleManager : MonoBehaviour
{
    public static UIObjectBubbleManager Instance { get; private set; }

    internal static void Create(Transform parent) =>
        Instance = UIParts.Child(parent, "UIObjectBubbleManager", true, typeof(Canvas)).gameObject.AddComponent<UIObjectBubbleManager>();
}

internal static class HudSprites
{
    internal static Sprite Make(string name, int size) =>
        Sprite.Create(new Texture2D(size, size) { name = name }, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
}

/// <summary>The time wheel's day icons: one element per day of LazyConsts.ConstDefs.AllDays, held from the wheel's
/// making (a run fills the week before the game boots, as the game's prefab holds them). Drawing the days sets each
/// element's sprite, named after the day (the collection's sprite of that name, or a blank one).</summary>
public partial class UIHUDWheel
{
    [SerializeField] private List<Sprite> dayIcons = new List<Sprite>();
    [SerializeField] private UIHUDWheelElement[] elements = Array.Empty<UIHUDWheelElement>();
    private bool isDayWheelAnimating;

    private void MakeDays()
    {
        int count = LazyConsts.ConstDefs.AllDays.Length;
        elements = Enumerable.Range(0, count).Select(i => UIHUDWheelElement.Create(transform, null, i, count)).ToArray();
    }

    private void DrawDays()
    {
        dayIcons = LazyConsts.ConstDefs.AllDays.Select(d => EasySpritesCollection.Instance.GetSprite(d) ?? HudSprites.Make(d, 24)).ToList();
        for (int i = 0; i < elements.Length && i < dayIcons.Count; i++) elements[i].icon.sprite = dayIcons[i];
    }
}

/// <summary>A day icon on the time wheel, placed round its centre.</summary>
public partial class UIHUDWheelElement : MonoBehaviour
{
    public Image icon;

    public RectTransform rectTransform => (RectTransform)transform;

    internal static UIHUDWheelElement Create(Transform wheel, Sprite sprite, int index, int count)
    {
        RectTransform root = UIParts.Child(wheel, "Day" + index, true);
        root.sizeDelta = new Vector2(24, 24);
        float angle = Mathf.PI / 2f - index * 2f * Mathf.PI / count;
        root.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 40f;
        var element = root.gameObject.AddComponent<UIHUDWheelElement>();
        element.icon = UIParts.Child(root, "Icon", true, typeof(Image)).GetComponent<Image>();
        element.icon.sprite = sprite;
        element.icon.rectTransform.sizeDelta = root.sizeDelta;
        return element;
    }
}

/// <summary>The game's camera; a run adds it to an object with a Camera.</summary>
public partial class CameraSystem : MonoBehaviour
{
    public static CameraSystem Instance { get; private set; }

    private void Awake() => Instance = this;

    public static Vector3 WorldToScreenPoint(Vector3 point) => Instance.GetComponent<Camera>().WorldToScreenPoint(point);
}

namespace LazyBearTechnology
{
    public static partial class LazyUI
    {
        public static bool IsInitialized => GUIElements.Instance != null;

        /// <summary>The game's UI object of that type, shown or not.</summary>
        public static T Get<T>() where T : MonoBehaviour => GetWindow<T>();

        public static Rect GetScreenBounds() => new Rect(0, 0, Screen.width, Screen.height);
    }
}

// ---------------------------------------------------------------- the game state

public partial class MainGame
{
    /// <summary>The scenes' configurations: their indoor areas.</summary>
    public List<GameSceneConfig> gameSceneConfigs = new List<GameSceneConfig>();
}

public partial class GameSceneConfig
{
    public List<IndoorAreaData> IndoorAreas = new List<IndoorAreaData>();
}

/// <summary>A room or cellar: the boxes it is made of.</summary>
public partial class IndoorAreaData
{
    public string id;
    public List<IndoorAreaBoundData> bounds = new List<IndoorAreaBoundData>();

    public bool ContainsXZ(Vector3 point) => bounds.Any(b => Mathf.Abs(point.x - b.center.x) <= Mathf.Abs(b.size.x) / 2f && Mathf.Abs(point.z - b.center.z) <= Mathf.Abs(b.size.z) / 2f);
    public float GetXZArea() => bounds.Sum(b => Mathf.Abs(b.size.x * b.size.z));
}

public partial class IndoorAreaBoundData
{
    public Vector3 center;
    public Vector3 size;
}

/// <summary>The doors between the scenes.</summary>
public partial class TeleportPointGraph
{
    public static TeleportPointGraph Instance { get; } = new TeleportPointGraph();

    /// <summary>The door to take towards a target in another scene: of the doors that lead into the
    /// target's scene from outside it, the one nearest the player. False when the target is not a world
    /// object or no such door exists.</summary>
    public bool TryResolveDoor(Vector3 playerPosition, Vector3 targetPosition, WgoData target, out WgoData door)
    {
        door = null;
        if (target?.Scene == null || MainGame.WorldData == null) return false;
        door = MainGame.WorldData.All
            .Where(w => w.Scene != target.Scene && w.Definition != null && w.Definition.teleportDestinationWgoIds.Any(id => MainGame.WorldData.GetWgoData(id)?.Scene == target.Scene))
            .OrderBy(w => Vector3.Distance(w.Position, playerPosition)).FirstOrDefault();
        return door != null;
    }
}

// ---------------------------------------------------------------- the player

public partial class PlayerController
{
    public static event Action OnPlayerTeleported;

    public PhysicalBody PhysicalBody => GetComponent<PhysicalBody>();
    public PlayerInteractionComponent PlayerInteractionComponent => GetComponent<PlayerInteractionComponent>();
    public LadderClimbController LadderClimbController => GetComponent<LadderClimbController>();

    public bool IsControlEnabledByType(TakenControlType type) => !takenControls.Contains(type);

    /// <summary>The level-ups the player has studied in a talent branch.</summary>
    public int GetMasteryLevelForTalentBranch(string talentBranch, CraftDef craftDef) =>
        MainGame.Instance?.GameSave?.talentSystemData.GetTalentBranch(talentBranch)?.studiedLevelUps.Count ?? 0;

    /// <summary>The player's object: body (rigidbody with a mesh collider), free walking, interaction, ladders.</summary>
    internal static PlayerController Create()
    {
        var player = new GameObject("Player", typeof(Rigidbody), typeof(PhysicalBody), typeof(PlayerInteractionComponent), typeof(LadderClimbController), typeof(FreePlayerState));
        new GameObject("Mesh", typeof(MeshCollider)).transform.SetParent(player.transform, false);
        return player.AddComponent<PlayerController>();
    }

    /// <summary>Puts the player at a place (a door's destination).</summary>
    public void Teleport(Vector3 position)
    {
        PhysicalBody.Place(position);
        OnPlayerTeleported?.Invoke();
    }
}

/// <summary>The player's body: moved by a ground direction at its speed (units per second).</summary>
public partial class PhysicalBody : MonoBehaviour
{
    public float speed = 3f;

    public Rigidbody Rb => GetComponent<Rigidbody>();
    public Collider MeshCollider => GetComponentInChildren<MeshCollider>(true);

    /// <summary>One physics step along the direction on the ground (x, z).</summary>
    public void MoveByDirection(Vector2 direction) => Place(transform.position + new Vector3(direction.x, 0f, direction.y) * speed * Time.fixedDeltaTime);

    internal void Place(Vector3 position)
    {
        transform.position = position;
        Rb.position = position;
    }
}

/// <summary>The player walking freely: each physics step the stick moves the body. The stand-in has no
/// physics steps; each frame runs one.</summary>
public partial class FreePlayerState : MonoBehaviour
{
    private void Update() => FixedUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        PlayerController player = GetComponent<PlayerController>();
        if (player == null || !player.IsControlsEnabled || player.LadderClimbController.IsClimbActive) return;
        Vector2 stick = LazyInput.GetDirection();
        if (stick.sqrMagnitude > 0f) player.PhysicalBody.MoveByDirection(stick);
    }
}

/// <summary>What the player would act on: the nearest interactable world object within reach.</summary>
public partial class PlayerInteractionComponent : MonoBehaviour
{
    public float reach = 1.5f;

    public Wgo WgoUnderInteraction => UnityEngine.Object.FindObjectsOfType<Wgo>()
        .Where(w => w.Data != null && w.Data.IsInteractable && Vector3.Distance(w.transform.position, transform.position) <= reach)
        .OrderBy(w => Vector3.Distance(w.transform.position, transform.position)).FirstOrDefault();
}

/// <summary>What using a world object does.</summary>
public interface IWGOInteractionHandler
{
    bool HasInteraction();
    bool Interact(PlayerController player);
}

public partial class Wgo : IChunkableObject
{
    public IWGOInteractionHandler InteractionHandler => GetComponentInChildren<IWGOInteractionHandler>(true);

    /// <summary>Shown unless the object is hidden.</summary>
    public void UpdateChunkVisibility(bool visible) => gameObject.SetActive(visible && !(Data?.IsHidden ?? false));
}

/// <summary>A door: puts the player at its first destination's teleport point.</summary>
public partial class DoorInteractionHandler : MonoBehaviour, IWGOInteractionHandler
{
    private WgoData Destination
    {
        get
        {
            WgoData door = GetComponentInParent<Wgo>()?.Data;
            string to = door?.Definition?.teleportDestinationWgoIds.FirstOrDefault();
            return to != null ? MainGame.WorldData?.GetWgoData(to) : null;
        }
    }

    public bool HasInteraction() => Destination != null;

    public bool Interact(PlayerController player)
    {
        WgoData to = Destination;
        if (to == null) return false;
        player.Teleport(to.GetTeleportPointPosition());
        return true;
    }
}

/// <summary>A ladder: its bottom and top part, each with the point the climb starts from and the point
/// the player lands on when leaving. Using it starts the climb from the nearer end.</summary>
public partial class Ladder : MonoBehaviour, IWGOInteractionHandler
{
    public partial class Part
    {
        public Transform StartPoint;
        public Transform TpPoint;
    }

    public Part TopPart;
    public Part BotPart;

    public bool HasInteraction() => TopPart?.StartPoint != null && BotPart?.StartPoint != null;

    public bool Interact(PlayerController player)
    {
        if (!HasInteraction() || player.LadderClimbController.IsClimbActive) return false;
        player.LadderClimbController.StartClimb(this, () => LazyInput.GetDirection().y > 0.5f, () => LazyInput.GetDirection().y < -0.5f);
        return true;
    }
}

/// <summary>Climbing a ladder: each frame the body moves between the two start points, up or down as the
/// controls say; leaving puts it on the landing of the end it is at.</summary>
public partial class LadderClimbController : MonoBehaviour
{
    public float climbSpeed = 2f;
    private Func<bool> climbUpControl;
    private Func<bool> climbDownControl;

    public bool IsClimbActive { get; private set; }
    public Ladder LadderUnderUse { get; private set; }

    /// <summary>At one of the ladder's ends.</summary>
    public bool CanLeaveLadder => IsClimbActive && End() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartClimb(Ladder ladder, Func<bool> climbUpControl, Func<bool> climbDownControl)
    {
        PhysicalBody body = GetComponent<PhysicalBody>();
        Vector3 at = body.transform.position;
        Transform start = Vector3.Distance(at, ladder.BotPart.StartPoint.position) <= Vector3.Distance(at, ladder.TopPart.StartPoint.position) ? ladder.BotPart.StartPoint : ladder.TopPart.StartPoint;
        LadderUnderUse = ladder;
        this.climbUpControl = climbUpControl;
        this.climbDownControl = climbDownControl;
        IsClimbActive = true;
        body.Place(start.position);
    }

    public void StopClimb()
    {
        Ladder.Part end = End();
        IsClimbActive = false;
        if (end?.TpPoint != null) GetComponent<PhysicalBody>().Place(end.TpPoint.position);
        LadderUnderUse = null;
    }

    private Ladder.Part End()
    {
        Vector3 at = transform.position;
        if (LadderUnderUse == null) return null;
        if (Vector3.Distance(at, LadderUnderUse.TopPart.StartPoint.position) < 0.01f) return LadderUnderUse.TopPart;
        return Vector3.Distance(at, LadderUnderUse.BotPart.StartPoint.position) < 0.01f ? LadderUnderUse.BotPart : null;
    }

    private void Update()
    {
        if (!IsClimbActive) return;
        Vector3 target = climbUpControl() ? LadderUnderUse.TopPart.StartPoint.position : climbDownControl() ? LadderUnderUse.BotPart.StartPoint.position : transform.position;
        GetComponent<PhysicalBody>().Place(Vector3.MoveTowards(transform.position, target, climbSpeed * Time.deltaTime));
    }
}

// ---------------------------------------------------------------- walkers on paths

public enum MovementType { Walk }

/// <summary>Walks a world object along a path: StartPath searches the A* graphs from the object's position
/// (FindPathRecastGraph), the found path is taken in OnPathCalculated, and MovementSystem moves the object
/// along it each frame, running the arrival action at its end.</summary>
public partial class MovementComponent
{
    public enum StartPathResult { DestinationSet, PathSetToClosestBlockedNode, PathNotFound }
    private enum Status { Idle, PathBuilding, Moving }

    private readonly WgoData wgo;
    private Status status;
    private Path wholePath;
    private bool useVectorPathAsSource;
    private Vector3 destination;
    private float speed;
    private Action onArrived;
    private List<Vector3> points;

    public MovementComponent(WgoData wgo) { this.wgo = wgo; }

    public StartPathResult StartPath(Vector3 destination, string fromWorldId, string toWorldId, MovementType movementType, float speed, string label, Action onArrived)
    {
        ForceStop();
        this.destination = destination;
        this.speed = speed;
        this.onArrived = onArrived;
        useVectorPathAsSource = false;
        status = Status.PathBuilding;
        FindPathRecastGraph();
        if (status != Status.Moving) return StartPathResult.PathNotFound;
        return Vector3.Distance(points[points.Count - 1], destination) > 0.5f ? StartPathResult.PathSetToClosestBlockedNode : StartPathResult.DestinationSet;
    }

    public void ForceStop()
    {
        status = Status.Idle;
        points = null;
        MovementSystem.Instance.moving.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindPathRecastGraph()
    {
        if (AstarPath.active == null) { status = Status.Idle; return; }
        AstarPath.StartPath(ABPath.Construct(wgo.Position, destination, OnPathCalculated));
    }

    /// <summary>The walk follows the path's points (vectorPath) or its nodes.</summary>
    private void OnPathCalculated(Path path)
    {
        if (status != Status.PathBuilding) return;
        wholePath = path;
        points = useVectorPathAsSource || path.path == null || path.path.Count == 0 ? path.vectorPath : path.path.Select(n => (Vector3)n.position).ToList();
        if (path.CompleteState != PathCompleteState.Complete || points == null || points.Count == 0) { status = Status.Idle; return; }
        status = Status.Moving;
        MovementSystem.Instance.moving.Add(this);
    }

    internal void Move(float deltaTime)
    {
        float step = speed * deltaTime;
        while (points.Count > 0 && step > 0f)
        {
            float to = Vector3.Distance(wgo.Position, points[0]);
            wgo.Position = Vector3.MoveTowards(wgo.Position, points[0], step);
            step -= to;
            if (step >= 0f) points.RemoveAt(0);
        }
        if (points.Count > 0) return;
        ForceStop();
        onArrived?.Invoke();
    }
}

public partial class WgoData
{
    /// <summary>Set on the objects that walk (a run gives a zombie one).</summary>
    public MovementComponent MovementComponent;
}

/// <summary>Moves every walker along its path each frame while a game runs and is not paused.</summary>
public partial class MovementSystem : MonoBehaviour
{
    private static MovementSystem instance;
    internal readonly List<MovementComponent> moving = new List<MovementComponent>();

    public static MovementSystem Instance => instance != null ? instance : instance = new GameObject("MovementSystem").AddComponent<MovementSystem>();

    private void Update()
    {
        if (MainGame.Instance != null && MainGame.Instance.gameState == MainGame.GameState.Game && !MainGame.IsGamePaused) CustomUpdate(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        foreach (MovementComponent walker in moving.ToList()) walker.Move(deltaTime);
    }
}

// ---------------------------------------------------------------- chunks

/// <summary>A world object the chunks show and hide.</summary>
public interface IChunkableObject
{
    void UpdateChunkVisibility(bool visible);
}

/// <summary>A world object without data (scenery).</summary>
public partial class Wso : MonoBehaviour, IChunkableObject
{
    public void UpdateChunkVisibility(bool visible) => gameObject.SetActive(visible);
}

public enum ChunkingIgnoreType { None = 0 }

/// <summary>The world objects in the scene by place (the live Wgo and Wso views, shown or not).</summary>
public partial class ChunkManager
{
    public static ChunkManager Instance => LazySingleton<ChunkManager>.Instance ??= new ChunkManager();

    public HashSet<IChunkableObject> GetAllChunkableObjectsInBounds(Bounds bounds) =>
        new HashSet<IChunkableObject>(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).OfType<IChunkableObject>()
            .Where(o => bounds.Contains(((MonoBehaviour)o).transform.position)));
}

public static partial class ChunkedObjectUtility
{
    /// <summary>The objects the chunks leave alone, with why.</summary>
    public static readonly Dictionary<IChunkableObject, ChunkingIgnoreType> Ignored = new Dictionary<IChunkableObject, ChunkingIgnoreType>();

    public static void UpdateFlag(IChunkableObject obj, ChunkingIgnoreType type, bool set)
    {
        if (set) Ignored[obj] = type;
        else Ignored.Remove(obj);
    }
}
