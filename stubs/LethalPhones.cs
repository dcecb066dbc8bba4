// Stand-in for the LethalPhones mod (Scoops.*): phones with numbers, dialling, ringing, answering, hang-up, interference,
// the handset models and their screen widgets, the ship's switchboard, creature phones, the network handler and the
// call audio relay (AudioSourceStorage). Everything runs in-process on the host.
//
// Host-side hooks (the stand-in game and the tests call these; the real mod spawns its phones over the network):
//   PhoneNetworkHandler.StandInSpawnPlayerPhone(player, isLocal), StandInSpawnSwitchboard(parent, localPosition),
//   StandInSpawnCreaturePhone(creature); PhoneBehavior.interference (the line's noise at this end, 0..1);
//   PhoneBehavior.CallButtonPressed() (answers a ringing phone); SwitchboardPhone.selectedIndex is a plain int.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Scoops.gameobjects;
using Scoops.misc;
using Scoops.service;
using TMPro;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;

namespace Scoops.misc
{
    /// <summary>Base of every phone: its number and its side of a call (dialling, ringing, connected).</summary>
    public class PhoneBehavior : MonoBehaviour
    {
        public short phoneNumber;

        /// <summary>Host-side: this end's share of the line noise, 0 clean .. 1 no signal.</summary>
        public float interference;

        /// <summary>The number last dialled from this phone, -1 for none.</summary>
        protected short dialedNumber = -1;

        /// <summary>The phone this one is ringing (we are dialling it).</summary>
        protected PhoneBehavior? outgoingCall;

        /// <summary>The phone ringing this one.</summary>
        protected PhoneBehavior? incomingCall;

        /// <summary>The phone at the other end of the connected call.</summary>
        protected PhoneBehavior? activeCaller;

        private readonly Dictionary<AudioSource, AudioSourceStorage> _storages = new Dictionary<AudioSource, AudioSourceStorage>();

        public bool IsActive()
        {
            return activeCaller != null;
        }

        public PhoneBehavior GetCallerPhone()
        {
            return activeCaller != null ? activeCaller : null;
        }

        /// <summary>Both ends' noise together, 0..1.</summary>
        public float GetTotalInterference()
        {
            float far = activeCaller != null ? activeCaller.interference : 0f;
            return Mathf.Clamp01(interference + far);
        }

        /// <summary>Dials a number: the phone that has it starts ringing. Busy or unknown numbers connect nothing.</summary>
        public virtual void CallNumber(short number)
        {
            if (IsBusy())
            {
                return;
            }

            PhoneBehavior? target = PhoneNetworkHandler.Instance != null ? PhoneNetworkHandler.Instance.FindPhone(number) : null;
            if (target == null || target == this || target.IsBusy())
            {
                return;
            }

            dialedNumber = number;
            outgoingCall = target;
            target.incomingCall = this;
            UpdateCallingUI();
            target.UpdateCallingUI();
        }

        /// <summary>Answers a ringing phone.</summary>
        public void CallButtonPressed()
        {
            PhoneBehavior? caller = incomingCall;
            if (caller == null || activeCaller != null)
            {
                return;
            }

            incomingCall = null;
            caller.outgoingCall = null;
            activeCaller = caller;
            caller.activeCaller = this;
            UpdateCallingUI();
            caller.UpdateCallingUI();
        }

        /// <summary>Ends the call at both ends, declines a ring, or cancels dialling.</summary>
        public void HangupButtonPressed()
        {
            PhoneBehavior? other = activeCaller != null ? activeCaller : incomingCall != null ? incomingCall : outgoingCall;
            activeCaller = null;
            incomingCall = null;
            outgoingCall = null;
            if (other != null)
            {
                if (other.activeCaller == this)
                {
                    other.activeCaller = null;
                }
                if (other.incomingCall == this)
                {
                    other.incomingCall = null;
                }
                if (other.outgoingCall == this)
                {
                    other.outgoingCall = null;
                }
                other.UpdateCallingUI();
            }

            UpdateCallingUI();
        }

        /// <summary>Called at every call-state change of this phone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UpdateCallingUI()
        {
        }

        protected bool IsBusy()
        {
            return activeCaller != null || incomingCall != null || outgoingCall != null;
        }

        /// <summary>What the screen says about the call: "Calling...", "Ringing", "Connected" or "".</summary>
        protected string CallStateText()
        {
            return activeCaller != null ? "Connected" : incomingCall != null ? "Ringing" : outgoingCall != null ? "Calling..." : "";
        }

        /// <summary>The number the call is about: the one connected, the one ringing us, or the one dialled.</summary>
        protected string CallNumberText()
        {
            return activeCaller != null ? activeCaller.phoneNumber.ToString("D4")
                : incomingCall != null ? incomingCall.phoneNumber.ToString("D4")
                : outgoingCall != null ? dialedNumber.ToString("D4")
                : "";
        }

        protected void Awake()
        {
            PhoneNetworkHandler.allPhoneBehaviors.Add(this);
        }

        /// <summary>The local phone in a connected call relays the sound sources near the far phone to the local player's ear.</summary>
        protected void Update()
        {
            PlayerPhone? local = PhoneNetworkHandler.Instance != null ? PhoneNetworkHandler.Instance.localPhone : null;
            Transform? listener = activeCaller != null && local == this && local.player != null ? local.player.playerGlobalHead : null;
            if (listener == null)
            {
                DropStorages(null);
                return;
            }

            Transform far = activeCaller!.transform;
            var inRange = new HashSet<AudioSource>();
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
            {
                if (Vector3.Distance(source.transform.position, far.position) > AudioSourceStorage.RecordRange)
                {
                    continue;
                }

                inRange.Add(source);
                if (!_storages.TryGetValue(source, out AudioSourceStorage storage))
                {
                    storage = new AudioSourceStorage(source);
                    _storages[source] = storage;
                }

                storage.recordPos = far;
                storage.playPos = transform;
                storage.listenerPos = listener;
                storage.Update();
            }

            DropStorages(inRange);
        }

        /// <summary>Puts back and forgets every relayed source not in <paramref name="keep"/>.</summary>
        private void DropStorages(HashSet<AudioSource>? keep)
        {
            if (_storages.Count == 0)
            {
                return;
            }

            var dropped = new List<AudioSource>();
            foreach (KeyValuePair<AudioSource, AudioSourceStorage> entry in _storages)
            {
                if (keep != null && entry.Key != null && keep.Contains(entry.Key))
                {
                    continue;
                }

                entry.Value.recordPos = null;
                entry.Value.playPos = null;
                entry.Value.listenerPos = null;
                entry.Value.Update();
                dropped.Add(entry.Key);
            }

            foreach (AudioSource source in dropped)
            {
                _storages.Remove(source);
            }
        }

        protected void OnDestroy()
        {
            if (IsBusy())
            {
                HangupButtonPressed();
            }

            DropStorages(null);
            PhoneNetworkHandler.allPhoneBehaviors.Remove(this);
        }
    }

    /// <summary>A player's phone: raised or stowed, with a first-person and a third-person handset.</summary>
    public class PlayerPhone : PhoneBehavior
    {
        private static readonly string[] ConnectionIcons = { "ConnectionNo", "ConnectionLow", "ConnectionMed", "ConnectionHigh" };

        public PlayerControllerB player;
        public bool toggled;
        public GameObject localPhoneModel;
        public GameObject serverPhoneModel;
        private ChainIKConstraint serverLeftArmRig;

        /// <summary>Raises or stows the phone. The owner sees the first-person handset; everyone else the third-person one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleActive(bool active)
        {
            toggled = active;
            if (IsLocal())
            {
                if (localPhoneModel != null)
                {
                    localPhoneModel.SetActive(active);
                }
            }
            else
            {
                SetPhoneServerModelActive(active);
            }

            UpdateCallingUI();
        }

        public void SetPhoneServerModelActive(bool enabled = false)
        {
            if (serverPhoneModel != null)
            {
                serverPhoneModel.SetActive(enabled);
            }
        }

        /// <summary>Writes the call state onto both handsets' screens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void UpdateCallingUI()
        {
            // One bar lost per quarter of interference: 3 = ConnectionHigh .. 0 = ConnectionNo.
            int lost = (int)(GetTotalInterference() * 4f);
            int level = lost >= 3 ? 0 : 3 - lost;
            foreach (GameObject model in new[] { localPhoneModel, serverPhoneModel })
            {
                Transform? canvas = model != null ? model.transform.Find(model.name + "/PhoneTop/PhoneCanvas") : null;
                if (canvas == null)
                {
                    continue;
                }

                SetText(canvas, "DialingNumber", CallNumberText());
                SetText(canvas, "PhoneState", CallStateText());
                SetText(canvas, "PersonalNumber", phoneNumber.ToString("D4"));
                SetShown(canvas, "IncomingCall", incomingCall != null);
                for (int i = 0; i < ConnectionIcons.Length; i++)
                {
                    SetShown(canvas, ConnectionIcons[i], i == level);
                }
            }
        }

        private bool IsLocal()
        {
            return PhoneNetworkHandler.Instance != null && PhoneNetworkHandler.Instance.localPhone == this;
        }

        private static void SetText(Transform canvas, string name, string text)
        {
            Transform? widget = canvas.Find(name);
            TextMeshProUGUI? label = widget != null ? widget.GetComponent<TextMeshProUGUI>() : null;
            if (label != null)
            {
                label.text = text;
            }
        }

        private static void SetShown(Transform canvas, string name, bool shown)
        {
            Transform? widget = canvas.Find(name);
            if (widget != null)
            {
                widget.gameObject.SetActive(shown);
            }
        }

        /// <summary>Builds the phone's handsets and arm rig on its player (the real mod's prefab holds these).</summary>
        internal void StandInBuild(PlayerControllerB owner)
        {
            player = owner;

            localPhoneModel = BuildHandset("LocalPhoneModel");
            Transform view = owner.gameplayCamera != null ? owner.gameplayCamera.transform : owner.transform;
            localPhoneModel.transform.SetParent(view, false);
            // Low and to the left in view, screen turned back to the eye.
            localPhoneModel.transform.localPosition = new Vector3(-0.12f, -0.1f, 0.35f);
            localPhoneModel.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            localPhoneModel.SetActive(false);

            serverPhoneModel = BuildHandset("ServerPhoneModel");
            serverPhoneModel.AddComponent<Animator>();
            Transform? hand = owner.meshContainer != null ? owner.meshContainer.Find("metarig/hand.L") : null;
            serverPhoneModel.transform.SetParent(hand != null ? hand : owner.transform, false);
            // In front of the chest, screen towards the face.
            Transform body = owner.transform;
            serverPhoneModel.transform.position = body.position + body.up * 1.3f + body.forward * 0.35f - body.right * 0.1f;
            if (owner.playerGlobalHead != null)
            {
                serverPhoneModel.transform.LookAt(owner.playerGlobalHead);
            }
            serverPhoneModel.SetActive(false);

            Transform? rigParent = owner.meshContainer != null ? owner.meshContainer.Find("metarig/Rig 1") : null;
            var arm = new GameObject("ServerLeftArmPhoneRig");
            arm.transform.SetParent(rigParent != null ? rigParent : owner.meshContainer != null ? owner.meshContainer : owner.transform, false);
            serverLeftArmRig = arm.AddComponent<ChainIKConstraint>();
            serverLeftArmRig.weight = 0f;

            UpdateCallingUI();
        }

        /// <summary>
        /// A handset holding a model of the same name: a body renderer and PhoneTop/PhoneCanvas, a portrait screen
        /// facing along the handset's forward. LethalPhones finds its nodes under that inner model.
        /// </summary>
        private static GameObject BuildHandset(string name)
        {
            var handset = new GameObject(name);
            var model = new GameObject(name);
            model.transform.SetParent(handset.transform, false);
            model.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.07f, 0.14f, 0.015f));

            var top = new GameObject("PhoneTop");
            top.transform.SetParent(model.transform, false);
            top.transform.localPosition = new Vector3(0f, 0.01f, 0.008f);

            var canvasObject = new GameObject("PhoneCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(top.transform, false);
            canvasObject.AddComponent<Canvas>();
            var screen = (RectTransform)canvasObject.transform;
            screen.sizeDelta = new Vector2(90f, 160f);
            screen.localScale = new Vector3(0.0007f, 0.0007f, 0.0007f);

            foreach (string text in new[] { "DialingNumber", "PhoneState", "PersonalNumber" })
            {
                AddWidget(screen, text).AddComponent<TextMeshProUGUI>();
            }

            foreach (string icon in new[] { "IncomingCall", "Ring", "Silent", "Vibrate" }.Concat(ConnectionIcons))
            {
                GameObject widget = AddWidget(screen, icon);
                widget.AddComponent<Image>();
                widget.SetActive(icon == "Ring");
            }

            return handset;
        }

        private static GameObject AddWidget(Transform screen, string name)
        {
            var widget = new GameObject(name);
            widget.transform.SetParent(screen, false);
            return widget;
        }
    }

    /// <summary>A phone carried by a creature; it lives on a child of the creature.</summary>
    public class EnemyPhone : PhoneBehavior
    {
    }
}

namespace Scoops.gameobjects
{
    /// <summary>The ship's switchboard: a phone with a screen and up/down buttons that pick a player's phone.</summary>
    public class SwitchboardPhone : PhoneBehavior
    {
        /// <summary>The selected entry in the list of player phones (a NetworkVariable in the real mod).</summary>
        public int selectedIndex;

        /// <summary>Moves the selection: -1 up, +1 down, wrapping over the player phones.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeSelection(int change)
        {
            int count = PhoneNetworkHandler.allPhoneBehaviors.Count(phone => phone is PlayerPhone);
            if (count == 0)
            {
                selectedIndex = 0;
                return;
            }

            selectedIndex = ((selectedIndex + change) % count + count) % count;
            UpdateCallingUI();
        }

        /// <summary>Builds the cabinet, the screen and the two buttons (the real mod's prefab holds these).</summary>
        internal void StandInBuild()
        {
            var mesh = new GameObject("SwitchboardMesh");
            mesh.transform.SetParent(transform, false);
            MeshRenderer cabinet = mesh.AddComponent<MeshRenderer>();
            cabinet.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(1.2f, 1.8f, 0.6f));
            cabinet.sharedMaterial = new Material("SwitchboardMaterial");

            // The screen faces along the switchboard's forward, out into the room.
            var screen = new GameObject("SwitchboardScreen");
            screen.transform.SetParent(transform, false);
            screen.transform.localPosition = new Vector3(-0.15f, 1.35f, 0.31f);
            var canvasObject = new GameObject("SwitchboardCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(screen.transform, false);
            canvasObject.AddComponent<Canvas>();
            var canvasRect = (RectTransform)canvasObject.transform;
            canvasRect.sizeDelta = new Vector2(400f, 300f);
            canvasRect.localScale = new Vector3(0.001f, 0.001f, 0.001f);

            AddButton("UpCube", new Vector3(0.35f, 1.45f, 0.32f), -1);
            AddButton("DownCube", new Vector3(0.35f, 1.25f, 0.32f), 1);
        }

        private void AddButton(string name, Vector3 localPosition, int change)
        {
            var button = new GameObject(name);
            button.transform.SetParent(transform, false);
            button.transform.localPosition = localPosition;
            button.transform.localScale = new Vector3(0.08f, 0.08f, 0.08f);
            button.AddComponent<BoxCollider>();
            InteractTrigger trigger = button.AddComponent<InteractTrigger>();
            trigger.hoverTip = change < 0 ? "Up : [LMB]" : "Down : [LMB]";
            trigger.interactable = true;
            trigger.onInteract.AddListener(_ => ChangeSelection(change));
        }
    }
}

namespace Scoops.service
{
    /// <summary>Knows every phone and routes a dialled number to the phone that has it.</summary>
    public class PhoneNetworkHandler : MonoBehaviour
    {
        public static List<PhoneBehavior> allPhoneBehaviors = new List<PhoneBehavior>();

        public static PhoneNetworkHandler Instance { get; private set; }

        public PlayerPhone localPhone;
        public SwitchboardPhone switchboard;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>The live phone with this number, or null.</summary>
        public PhoneBehavior? FindPhone(short number)
        {
            foreach (PhoneBehavior phone in allPhoneBehaviors)
            {
                if (phone != null && phone.phoneNumber == number)
                {
                    return phone;
                }
            }

            return null;
        }

        /// <summary>Host-side: gives the player a phone (child "PhonePrefab(Clone)") with the next free number.</summary>
        public static PlayerPhone StandInSpawnPlayerPhone(PlayerControllerB player, bool isLocal)
        {
            PhoneNetworkHandler handler = EnsureInstance();
            var phoneObject = new GameObject("PhonePrefab(Clone)");
            phoneObject.transform.SetParent(player.transform, false);
            phoneObject.transform.localPosition = new Vector3(0f, 1.5f, 0.2f);
            PlayerPhone phone = phoneObject.AddComponent<PlayerPhone>();
            phone.phoneNumber = handler.NextFreeNumber();
            if (isLocal)
            {
                handler.localPhone = phone;
            }

            phone.StandInBuild(player);
            return phone;
        }

        /// <summary>Host-side: puts the switchboard in the ship.</summary>
        public static SwitchboardPhone StandInSpawnSwitchboard(Transform parent, Vector3 localPosition)
        {
            PhoneNetworkHandler handler = EnsureInstance();
            var switchboardObject = new GameObject("SwitchboardPhone");
            switchboardObject.transform.SetParent(parent, false);
            switchboardObject.transform.localPosition = localPosition;
            SwitchboardPhone phone = switchboardObject.AddComponent<SwitchboardPhone>();
            phone.phoneNumber = handler.NextFreeNumber();
            phone.StandInBuild();
            handler.switchboard = phone;
            return phone;
        }

        /// <summary>Host-side: gives a creature a phone of its own.</summary>
        public static PhoneBehavior StandInSpawnCreaturePhone(GameObject creature)
        {
            PhoneNetworkHandler handler = EnsureInstance();
            var phoneObject = new GameObject("EnemyPhone");
            phoneObject.transform.SetParent(creature.transform, false);
            phoneObject.transform.localPosition = new Vector3(0f, 1.5f, 0.2f);
            EnemyPhone phone = phoneObject.AddComponent<EnemyPhone>();
            phone.phoneNumber = handler.NextFreeNumber();
            return phone;
        }

        private static PhoneNetworkHandler EnsureInstance()
        {
            if (Instance == null)
            {
                new GameObject("PhoneNetworkHandler").AddComponent<PhoneNetworkHandler>();
            }

            return Instance!;
        }

        private short NextFreeNumber()
        {
            short number = 1000;
            while (FindPhone(number) != null)
            {
                number++;
            }

            return number;
        }
    }

    /// <summary>One sound source relayed through a call: played flat in the listener's ear instead of where it stands.</summary>
    public class AudioSourceStorage
    {
        /// <summary>How far from the far phone a sound is picked up, in metres.</summary>
        public const float RecordRange = 30f;

        public AudioSource audioSource;
        public Transform recordPos;
        public Transform playPos;
        public Transform listenerPos;

        private readonly float _originalVolume;
        private readonly float _originalSpatialBlend;
        private bool _applied;

        public AudioSourceStorage(AudioSource audioSource)
        {
            this.audioSource = audioSource;
            _originalVolume = audioSource.volume;
            _originalSpatialBlend = audioSource.spatialBlend;
        }

        /// <summary>Applies the phone effect while all three positions are set; otherwise puts the source back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (audioSource == null)
            {
                return;
            }

            if (recordPos != null && playPos != null && listenerPos != null)
            {
                float distance = Vector3.Distance(recordPos.position, audioSource.transform.position);
                audioSource.spatialBlend = 0f;
                audioSource.volume = _originalVolume * Mathf.Clamp01(1f - distance / RecordRange);
                _applied = true;
            }
            else if (_applied)
            {
                audioSource.spatialBlend = _originalSpatialBlend;
                audioSource.volume = _originalVolume;
                _applied = false;
            }
        }
    }
}
