// Stand-in for Lethal Company's own game types (StartOfRound, PlayerControllerB, HUDManager, InteractTrigger, ...), and the game's part of a round: LethalCompanyStandIn.StandInGame.
//
// StandInGame is what the game does before any mod code runs, shared by the example and the tests:
//   StandInGame game = StandInGame.Start(int otherPlayers = 1);   // resets the engine and builds a round, started as host
//   game.Round, game.LocalPlayer, game.Players, game.PhoneOf(player), game.Switchboard
//   StandInGame.LoadPlugin<T>(string configFolder)                  // as BepInEx loads a plug-in: "BepInEx_Manager" object gets T
//   game.AddCreature(string name, Vector3 position, Vector3 size)   // a creature holding a phone
//   game.PlaceShipUpgrade(string name)                              // the crew buys and places a ship upgrade ("Bodycam")
//   StandInGame.RunFrames(int count)                                // runs engine frames
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using OpenBodyCams;
using Scoops.gameobjects;
using Scoops.misc;
using Scoops.service;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Events;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    /// <summary>The Default, Room and Colliders layers: what the level is built on.</summary>
    public int collidersAndRoomMaskAndDefault;

    /// <summary>The game's culling of the facility interior.</summary>
    public InteriorOcclusionCuller occlusionCuller;

    public UnlockablesList unlockablesList = new UnlockablesList();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}

/// <summary>Stands in for the game's interior occlusion culling; enabled, it culls the facility interior.</summary>
public class InteriorOcclusionCuller : MonoBehaviour
{
}

/// <summary>The ship's unlockables (a ScriptableObject in the game).</summary>
public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public bool hasBeenUnlockedByPlayer;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    /// <summary>The control-tip lines, children of one panel; an empty text is a free line.</summary>
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Interact : [LMB]";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool holdInteraction;
    public bool disableTriggerMesh = true;

    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();

    /// <summary>The player whose transform this is presses the trigger.</summary>
    public void Interact(Transform playerTransform)
    {
        if (!interactable)
        {
            return;
        }

        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

/// <summary>The ship's map screen; here only as the type of an OpenBodyCams parameter.</summary>
public class ManualCameraRenderer : MonoBehaviour
{
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Transform playerGlobalHead;
        public Camera gameplayCamera;
        public Transform meshContainer;
        public Animator playerBodyAnimator;

        public ulong actualClientId;
        public string playerUsername = "Player";

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public PlayerControllerB spectatedPlayerScript;
    }
}

namespace LethalCompanyStandIn
{
    /// <summary>
    /// The game's part of a round: the network started as host, the players with their phones, the HUD, the ship with
    /// its switchboard and its unlockables, and OpenBodyCams' game-start setup done.
    /// </summary>
    public sealed class StandInGame
    {
        private readonly Dictionary<PlayerControllerB, PlayerPhone> _phones = new Dictionary<PlayerControllerB, PlayerPhone>();

        private StandInGame(StartOfRound round)
        {
            Round = round;
        }

        public StartOfRound Round { get; }

        public PlayerControllerB LocalPlayer => Round.localPlayerController;

        /// <summary>Every player, the local one first.</summary>
        public PlayerControllerB[] Players => Round.allPlayerScripts;

        public SwitchboardPhone Switchboard { get; private set; }

        public PlayerPhone PhoneOf(PlayerControllerB player)
        {
            return _phones.TryGetValue(player, out PlayerPhone phone) ? phone : null;
        }

        /// <summary>
        /// Resets the engine and starts a round as host: the local player (client 0, "Local") at the origin facing +Z,
        /// and <paramref name="otherPlayers"/> more (client 1 "Other" 6 m ahead facing back, then "Other 2", ...).
        /// </summary>
        public static StandInGame Start(int otherPlayers = 1)
        {
            EngineLoop.Reset();
            BodyCamComponent.StandInSetGameStartSetupFinished(false);

            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartHost();

            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
            round.occlusionCuller = new GameObject("OcclusionCuller").AddComponent<InteriorOcclusionCuller>();
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Bodycam" });
            var game = new StandInGame(round);

            var players = new PlayerControllerB[otherPlayers + 1];
            players[0] = BuildPlayer(0, "Local", Vector3.zero, new Vector3(0f, 0f, 1f));
            for (int i = 1; i <= otherPlayers; i++)
            {
                var position = new Vector3((i - 1) * 2f, 0f, 6f);
                players[i] = BuildPlayer((ulong)i, i == 1 ? "Other" : "Other " + i, position, Vector3.zero);
                network.StandInTransport.ConnectClient((ulong)i);
            }

            round.allPlayerScripts = players;
            round.localPlayerController = players[0];

            BuildHud();

            var ship = new GameObject("HangarShip").transform;
            game.Switchboard = PhoneNetworkHandler.StandInSpawnSwitchboard(ship, new Vector3(4f, 0f, 3f));
            Transform switchboard = game.Switchboard.transform;
            switchboard.LookAt(new Vector3(0f, switchboard.position.y, 3f));

            foreach (PlayerControllerB player in players)
            {
                game._phones[player] = PhoneNetworkHandler.StandInSpawnPlayerPhone(player, player == players[0]);
            }

            BodyCamComponent.StandInSetGameStartSetupFinished(true);
            return game;
        }

        /// <summary>As BepInEx loads a plug-in: config folder set, then the manager object gets the component (Awake runs).</summary>
        public static T LoadPlugin<T>(string configFolder) where T : BaseUnityPlugin
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            return new GameObject("BepInEx_Manager").AddComponent<T>();
        }

        /// <summary>A creature of the given size standing at <paramref name="position"/>, holding a phone.</summary>
        public GameObject AddCreature(string name, Vector3 position, Vector3 size)
        {
            var creature = new GameObject(name) { layer = LayerMask.NameToLayer("Enemies") };
            creature.transform.position = position;
            var body = creature.AddComponent<MeshRenderer>();
            body.localBounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size);
            PhoneNetworkHandler.StandInSpawnCreaturePhone(creature);
            return creature;
        }

        /// <summary>The crew buys the named ship upgrade and places it.</summary>
        public void PlaceShipUpgrade(string name)
        {
            foreach (UnlockableItem item in Round.unlockablesList.unlockables)
            {
                if (item.unlockableName == name)
                {
                    item.hasBeenUnlockedByPlayer = true;
                    return;
                }
            }

            throw new ArgumentException("The ship has no upgrade named " + name + ".");
        }

        public static void RunFrames(int count)
        {
            EngineLoop.RunFrames(count);
        }

        /// <summary>
        /// A player standing at <paramref name="position"/> and facing <paramref name="lookAt"/>: a 2 m body, the head
        /// 1.7 m up with the gameplay camera on it, the rig under meshContainer and the body animator with its rig builder.
        /// </summary>
        private static PlayerControllerB BuildPlayer(ulong clientId, string username, Vector3 position, Vector3 lookAt)
        {
            int playerLayer = LayerMask.NameToLayer("Player");
            var root = new GameObject(clientId == 0 ? "Player" : "Player (" + clientId + ")") { layer = playerLayer };
            root.transform.position = position;
            root.transform.LookAt(new Vector3(lookAt.x, position.y, lookAt.z));
            var player = root.AddComponent<PlayerControllerB>();

            Transform model = Child(root.transform, "ScavengerModel", Vector3.zero);
            Transform metarig = Child(model, "metarig", Vector3.zero);
            Child(metarig, "Rig 1", Vector3.zero).gameObject.AddComponent<Rig>();
            Child(metarig, "hand.L", new Vector3(-0.2f, 1.25f, 0.35f));
            Transform head = Child(metarig, "spine.004", new Vector3(0f, 1.7f, 0f));

            var camera = Child(head, "MainCamera", Vector3.zero).gameObject.AddComponent<Camera>();
            camera.cullingMask = GameplayCullingMask();
            camera.fieldOfView = 66f;
            camera.nearClipPlane = 0.05f;

            Transform body = Child(model, "LOD1", Vector3.zero);
            body.gameObject.layer = playerLayer;
            body.gameObject.AddComponent<MeshRenderer>().localBounds =
                new Bounds(new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f));

            player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
            model.gameObject.AddComponent<RigBuilder>();

            player.playerGlobalHead = head;
            player.gameplayCamera = camera;
            player.meshContainer = model;
            player.actualClientId = clientId;
            player.playerUsername = username;
            player.isPlayerControlled = true;
            return player;
        }

        /// <summary>Every named layer except "UI"; that includes "HelmetVisor", which only the player's own camera draws.</summary>
        private static int GameplayCullingMask()
        {
            int mask = 0;
            for (int layer = 0; layer < 32; layer++)
            {
                string name = LayerMask.LayerToName(layer);
                if (!string.IsNullOrEmpty(name) && name != "UI")
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }

        /// <summary>The HUD with four control-tip lines on one panel; the game's own tips fill the first two.</summary>
        private static void BuildHud()
        {
            var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            canvas.transform.SetParent(hud.transform, false);
            var panel = new GameObject("ControlTips", typeof(RectTransform));
            panel.transform.SetParent(canvas.transform, false);

            string[] tips = { "Drop : [G]", "Use : [LMB]", "", "" };
            var lines = new TextMeshProUGUI[tips.Length];
            for (int i = 0; i < tips.Length; i++)
            {
                var line = new GameObject("ControlTip" + (i + 1)).AddComponent<TextMeshProUGUI>();
                line.transform.SetParent(panel.transform, false);
                line.rectTransform.anchoredPosition = new Vector2(0f, -22f * i);
                line.text = tips[i];
                lines[i] = line;
            }

            hud.controlTipLines = lines;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }
    }
}
