// The scene that Unity would load, built in code from the project's own classes.
using System.Linq;
using TMPro;
using Unity.Barracuda;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Builds the checkers scene in code: it clears the engine, sets WorldController's static options
/// from the words, and hangs nine score labels, 64 squares, 24 pieces and two mutually linked
/// agents under a World object, then adds a camera, a mouse-bound input action and a check box. No
/// script has run when Build returns; Engine.Step starts them.
/// </summary>
public static class Scene
{
    // Words: `person` (a person plays Red), `step` (stepping), `full` (the full board),
    // `inference` (both agents InferenceOnly). Returns the World's controller.
    public static WorldController Build(params string[] words)
    {
        // Empties the object list, the coroutines and the enabled actions, so objects of an
        // earlier build are not stepped along with this one.
        Engine.Clear();
        WorldController.PersonIsPlaying = words.Contains("person");
        WorldController.Stepping = words.Contains("step");
        WorldController.TheBoard = words.Contains("full") ? BoardData.TheFullBoard : BoardData.ThePartialBoards;

        GameObject universe = new GameObject("Universe");
        universe.AddComponent<UniverseController>();
        GameObject world = Child("World", universe, new Vector3());
        WorldController worldController = world.AddComponent<WorldController>();
        worldController.Model = new NNModel { name = "Model" };
        worldController.EndGameModel = new NNModel { name = "EndGameModel" };

        worldController.RedScore = Label("RedScore", world);
        worldController.WhiteScore = Label("WhiteScore", world);
        worldController.ActiveScore = Label("ActiveScore", world);
        worldController.RedValid = Label("RedValid", world);
        worldController.RedInvalid = Label("RedInvalid", world);
        worldController.WhiteValid = Label("WhiteValid", world);
        worldController.WhiteInvalid = Label("WhiteInvalid", world);
        worldController.TotalGames = Label("TotalGames", world);
        worldController.ModelText = Label("ModelText", world);

        for (int i = 0; i < 64; i++)
        {
            // Row-major from the corner: i = 19 gives Cell19 at x = 3, z = 2, which a typed `click
            // 3 2` reaches, since the camera maps screen y to board z.
            GameObject square = Child("Cell" + i, world, new Vector3(i % 8, 0, i / 8));
            square.AddComponent<SquareController>();
            // Squares come before pieces in creation order, which Raycast searches, so a click
            // reaches an active square even when a piece stands on it.
            square.AddComponent<Collider>();
        }

        Material redPawn = new Material { name = "RedPawn" }, redKing = new Material { name = "RedKing" };
        Material whitePawn = new Material { name = "WhitePawn" }, whiteKing = new Material { name = "WhiteKing" };
        for (int i = 0; i < 24; i++)
        {
            // Red0 to Red11, then White0 to White11, all at the origin.
            GameObject piece = Child((i < 12 ? "Red" : "White") + i % 12, world, new Vector3());
            piece.AddComponent<Renderer>();
            piece.AddComponent<Collider>();
            CheckersController checkers = piece.AddComponent<CheckersController>();
            checkers.IsRed = i < 12;
            checkers.RedPawnMaterial = redPawn;
            checkers.RedKingMaterial = redKing;
            checkers.WhitePawnMaterial = whitePawn;
            checkers.WhiteKingMaterial = whiteKing;
        }

        worldController.RedController = Agent("RedAgent", world, AgentController.SideEnum.Red, words.Contains("inference"));
        worldController.WhiteController = Agent("WhiteAgent", world, AgentController.SideEnum.White, words.Contains("inference"));
        worldController.RedController.otherAgent = worldController.WhiteController;
        worldController.WhiteController.otherAgent = worldController.RedController;

        // Camera.main finds the camera by this tag; only its height enters the ray, so screen
        // points are board coordinates.
        GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(3.5f, 10, 3.5f);
        camera.AddComponent<Camera>();

        InputController inputController = new GameObject("Input").AddComponent<InputController>();
        // This binding string must match the control that a typed click performs, or OnFire never
        // runs.
        InputAction fire = new InputAction("Fire", binding: "<Mouse>/leftButton");
        fire.performed += inputController.OnFire;
        fire.Enable();

        // At x = 9, outside the board's columns 0 to 7, so `click 9 0` reaches it and no square.
        GameObject checkBox = new GameObject("CheckBox");
        checkBox.transform.position = new Vector3(9, 0, 0);
        Material inactive = new Material { name = "Inactive" };
        checkBox.AddComponent<Renderer>().material = inactive;
        checkBox.AddComponent<Collider>();
        CheckBox box = checkBox.AddComponent<CheckBox>();
        box.InactiveColor = inactive;
        box.ActiveColor = new Material { name = "Active" };

        return worldController;
    }

    static GameObject Child(string name, GameObject parent, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.position = position;
        return child;
    }

    static TextMeshPro Label(string name, GameObject world) => Child(name, world, new Vector3()).AddComponent<TextMeshPro>();

    // The agent's grid sensor is centred on the board, one cell a square.
    static AgentController Agent(string name, GameObject world, AgentController.SideEnum side, bool inference)
    {
        // At 3.5 the eight-cell grid maps square x = 0 to column floor(0 - 3.5 + 4) = 0 and x = 7
        // to column 7.
        GameObject agent = Child(name, world, new Vector3(3.5f, 0, 3.5f));
        agent.AddComponent<BehaviorParameters>().BehaviorType = inference ? BehaviorType.InferenceOnly : BehaviorType.Default;
        // The tag order fixes the channels, redPawn 0 to whiteKing 3.
        agent.AddComponent<GridSensorComponent>().DetectableTags = new[] { "redPawn", "redKing", "whitePawn", "whiteKing" };
        // AddComponent runs no Awake or OnEnable; they come at the first Engine.Step, so the side
        // and World set below are in place when the agent's OnEnable runs.
        AgentController agentController = agent.AddComponent<AgentController>();
        agentController.side = side;
        agentController.World = world;
        return agentController;
    }
}
