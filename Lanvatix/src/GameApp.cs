/*
 * Runs the game client. Boot creates this component when the game loads. Awake builds the camera,
 * world view, session and HUD and wires session events to the HUD. Start reads command-line flags
 * to host, serve or join and to attach test probes. Each frame, Update toggles pause, lets
 * Controls turn keys and mouse into build and movement commands sent through the session, and
 * places an orbit camera around the local avatar. Click turns a mouse ray into a place or delete
 * request.
 */
using System;
using UnityEngine;

namespace Lanvatix
{
    public sealed class GameApp : MonoBehaviour
    {
        /// <summary>
        /// The keys 1–9, 0, minus and equals select Part 0 through 11 in that order.
        /// </summary>
        static readonly KeyCode[] PartKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Minus, KeyCode.Equals };
        public static GameApp Instance { get; private set; }
        public GameSession Session { get; private set; }
        public WorldView View { get; private set; }
        public Camera Camera { get; private set; }
        public bool Building;
        public int Part;
        public int ColorIndex;
        GameHud hud;
        int partRotation;
        /// <summary>
        /// Orbit angles in degrees; pitch starts at 25, and Controls keeps it between 5 and 80.
        /// </summary>
        float yaw, pitch = 25;
        /// <summary>
        /// Records whether movement keys were held on the previous frame, so the frame they are
        /// released still sends a stop.
        /// </summary>
        bool moving;

        /// <summary>
        /// Returns the value after the first occurrence of name, or fallback when name is absent,
        /// is last, or is followed by another "--" flag. Example: "--port 9000" gives "9000";
        /// "--connect --port" gives the fallback for "--connect".
        /// </summary>
        public static string Arg(string name, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--") ? args[index + 1] : fallback;
        }

        public static bool HasArg(string name) { return Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0; }

        [RuntimeInitializeOnLoadMethod]
        static void Boot() { new GameObject("Lanvatix").AddComponent<GameApp>(); }

        void Awake()
        {
            Instance = this;
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            View = new GameObject("World").AddComponent<WorldView>();
            Session = new GameObject("Session").AddComponent<GameSession>();
            // The view must exist before Session.Initialize receives it.
            Session.Initialize(View);
            // The stored name is cleaned to at most 20 characters with "Builder" as fallback, and
            // the stored color is clamped to 0–7.
            Session.PlayerName = GameSession.Clean(PlayerPrefs.GetString("playerName", "Builder"), 20, "Builder");
            Session.AvatarColor = Mathf.Clamp(PlayerPrefs.GetInt("avatarColor", 0), 0, 7);
            hud = gameObject.AddComponent<GameHud>();
            hud.Initialize(this);
            // Clearing the session resets the HUD and leaves build mode; a blocked exit opens the
            // pause menu.
            Session.SessionCleared += () => { hud.ResetSessionUi(); Building = false; };
            Session.ExitBlocked += () => hud.Paused = true;
        }

        void Start()
        {
            // An unparsable or zero --port falls back to GameSession.DefaultPort, and an
            // unparsable --template gives 0.
            ushort port = ushort.TryParse(Arg("--port", ""), out var parsed) && parsed > 0 ? parsed : GameSession.DefaultPort;
            int template = int.TryParse(Arg("--template", "0"), out var chosen) ? chosen : 0;
            // Either flag hosts, with the third argument true only for --server. Otherwise
            // --connect joins the address that follows it, unless --wait-connect is also given.
            if (HasArg("--server") || HasArg("--host"))
            {
                // On failure the status is logged; a --server process then quits with exit code 2,
                // while --host keeps running.
                if (!Session.Host(template, port, HasArg("--server")))
                {
                    Debug.LogError("LANVATIX_START_FAILED " + Session.Status);
                    if (HasArg("--server")) Application.Quit(2);
                }
            }
            else if (HasArg("--connect") && !HasArg("--wait-connect")) Session.Join(Arg("--connect", ""), port);
            // Probe components are added per flag and can combine; they are added after hosting or
            // joining has started.
            if (HasArg("--scenario") || HasArg("--metrics") || HasArg("--input-load")) gameObject.AddComponent<EngineeringProbe>();
            if (HasArg("--obby-test")) gameObject.AddComponent<ObbyProbe>();
            if (HasArg("--session-test")) gameObject.AddComponent<SessionProbe>();
            if (HasArg("--protocol-test")) gameObject.AddComponent<ProtocolProbe>();
            if (HasArg("--collaboration-test")) gameObject.AddComponent<CollaborationProbe>();
        }

        void Update()
        {
            var avatar = Session.LocalAvatar;
            // Escape toggles pause even without an avatar; Controls runs only with a local avatar,
            // no pause and closed chat.
            if (Input.GetKeyDown(KeyCode.Escape)) hud.Paused = !hud.Paused;
            if (avatar != null && !hud.Paused && !hud.ChatOpen) Controls();
            // The camera orbits a point 1.6 above the avatar, or 2 above the first checkpoint when
            // there is no avatar, and sits 9 units back along the look direction. Positive pitch
            // tilts the view down, so at 25 the camera is above and behind the focus.
            Vector3 focus = avatar != null ? avatar.transform.position + Vector3.up * 1.6f : WorldView.Checkpoints[0] + Vector3.up * 2;
            var look = Quaternion.Euler(pitch, yaw, 0);
            Camera.transform.SetPositionAndRotation(focus - look * Vector3.forward * 9, look);
        }

        void Controls()
        {
            // Opening chat returns at once, so no other key is read on that frame.
            if (Input.GetKeyDown(KeyCode.T)) { hud.ChatOpen = true; return; }
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Build mode cannot be toggled while the world's template is 1.
            if (Input.GetKeyDown(KeyCode.B) && Session.World.template != 1) Building = !Building;
            if (Input.GetKeyDown(KeyCode.C)) ColorIndex = (ColorIndex + 1) % WorldRules.ColorCount;
            if (Input.GetKeyDown(KeyCode.R)) partRotation = (partRotation + 1) % 4;
            for (int i = 0; i < PartKeys.Length; i++) if (Input.GetKeyDown(PartKeys[i])) Part = i;
            if (control && Input.GetKeyDown(KeyCode.Z)) Session.SubmitBuild(new BuildCommand { action = "undo" });
            if (Input.GetKeyDown(KeyCode.F5)) Session.Save();
            // While the right button is held, the mouse turns the view by 3 degrees per axis unit.
            if (Input.GetMouseButton(1)) { yaw += Input.GetAxis("Mouse X") * 3; pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3, 5, 80); }
            // Left-click acts only in build mode and off the HUD; holding Shift turns the click
            // into a delete.
            if (Building && !hud.OverUi && Input.GetMouseButtonDown(0)) Click(shift);
            float x = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), z = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            // Movement is turned by camera yaw only and is not normalized, so W+D at yaw 0 gives
            // (1, 0, 1).
            var move = Quaternion.Euler(0, yaw, 0) * new Vector3(x, 0, z);
            bool jump = Input.GetKeyDown(KeyCode.Space), wasMoving = moving;
            moving = x != 0 || z != 0;
            // Input is sent while keys are held, once more with a zero move on the frame they are
            // released, and on any jump; an idle avatar sends nothing. Sprint follows Shift.
            if (moving || wasMoving || jump) Session.SubmitInput(new InputCommand { x = move.x, z = move.z, yaw = yaw, jump = jump, sprint = shift });
        }

        void Click(bool delete)
        {
            // Nothing within 60 units under the mouse means no command.
            if (!Physics.Raycast(Camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 60f)) return;
            var handle = hit.collider.GetComponentInParent<BlockHandle>();
            // A delete needs a BlockHandle on the hit collider or one of its parents; a
            // Shift-click on anything else does nothing.
            if (delete) { if (handle != null) Session.SubmitBuild(new BuildCommand { action = "delete", id = handle.Id }); return; }
            // The cell is the hit point pushed half a unit out along the surface normal, with x
            // and z rounded and y floored. Example: a top face at y = 1 gives 1.5, so y is 1; a
            // side face at x = 2.5 facing +x gives 3.0, so x is 3.
            Vector3 cell = hit.point + hit.normal * .5f;
            Session.SubmitBuild(new BuildCommand { action = "place", block = new BlockData { x = Mathf.RoundToInt(cell.x), y = Mathf.FloorToInt(cell.y), z = Mathf.RoundToInt(cell.z), kind = Part, color = ColorIndex, rotation = partRotation } });
        }
    }
}
