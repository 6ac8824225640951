/*
 * Draws the whole immediate-mode interface on every OnGUI pass. While the session is not connected
 * or has no local avatar it shows a lobby with play, create and avatar tabs. Otherwise it shows
 * the in-game HUD: build bar, chat, player list and name tags, plus the pause menu while Paused is
 * set. All rectangles use a virtual coordinate space: OnGUI divides the screen by a HudLayout
 * scale and sets GUI.matrix before drawing, then resets it after. Initialize must run before the
 * first OnGUI, because drawing reads the session and app it stores. Clicks are forwarded to the
 * session (profile, join, host, chat, build commands, save/load) or to the app (template preview,
 * build mode, selected part), and OverUi is recomputed so other code can tell whether the pointer
 * is over HUD elements.
 */
using UnityEngine;

namespace Lanvatix
{
    public sealed class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Public so other components can set them; the pause menu is only drawn on the in-game
        /// path, not in the lobby.
        /// </summary>
        public bool Paused;
        public bool ChatOpen;
        /// <summary>
        /// Holds the value from the latest OnGUI event: set at the end of Lobby and Play, and
        /// forced true by PauseMenu.
        /// </summary>
        public bool OverUi { get; private set; }

        GameApp app;
        GameSession session;
        /// <summary>
        /// Address and port are kept as raw text so the fields can hold partial input; the port is
        /// parsed only when joining or hosting.
        /// </summary>
        string address = "203.0.113.10";
        string port = GameSession.DefaultPort.ToString();
        string message = "";
        string displayName;
        /// <summary>
        /// Template index 0 to 2 picked in the create tab; template 1 is the one the in-game HUD
        /// treats as the checkpoint course.
        /// </summary>
        int template;
        /// <summary>
        /// Lobby tab: 0 play, 1 create, 2 avatar.
        /// </summary>
        int tab;
        bool showPlayers;
        /// <summary>
        /// Starts at 1 so Width and Height are usable before the first OnGUI computes the real
        /// scale.
        /// </summary>
        float scale = 1;
        readonly Color ink = new Color(.055f, .075f, .11f, .97f);
        readonly Color panel = new Color(.1f, .13f, .18f, .96f);
        readonly Color muted = new Color(.59f, .66f, .75f);
        readonly Color mint = new Color(.34f, .92f, .73f);
        readonly Color white = new Color(.94f, .97f, 1);
        GUIStyle label, button, field;
        /// <summary>
        /// Label styles keyed by size*2 plus 1 when bold, so every size/bold pair gets its own key:
        /// size 14 gives 28, size 14 bold gives 29.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, GUIStyle> textStyles = new System.Collections.Generic.Dictionary<int, GUIStyle>();
        /// <summary>
        /// One slot per part kind; a missing resource leaves null, which BuildBar skips.
        /// </summary>
        Texture2D[] partIcons;

        public void ResetSessionUi()
        {
            // Clears transient HUD state and reapplies the selected template to the view, so app
            // must already be set by Initialize.
            Paused = false; ChatOpen = false; showPlayers = false; message = ""; app.View.SetTemplate(template);
        }

        /// <summary>
        /// Virtual screen size; for example a 2560 by 1440 screen at scale 2 gives 1280 by 720.
        /// </summary>
        float Width => Screen.width / scale; float Height => Screen.height / scale;
        public void Initialize(GameApp game)
        {
            app = game; session = app.Session; displayName = session.PlayerName;
            partIcons = new Texture2D[WorldRules.KindCount];
            // Loads Icons/part_0, Icons/part_1 and so on from Resources.
            for (int i = 0; i < partIcons.Length; i++) partIcons[i] = Resources.Load<Texture2D>("Icons/part_" + i);
        }

        void Styles()
        {
            // Styles are built lazily because GUI.skin is only usable inside OnGUI; the null check
            // on label stands for all three, since they are created together.
            if (label != null) return;
            // Rich text is off so player names and chat text show markup characters literally.
            label = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = false, wordWrap = true };
            label.normal.textColor = white;
            button = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            field = new GUIStyle(GUI.skin.textField)
            { fontSize = 16, padding = new RectOffset(12, 12, 10, 10), richText = false };
            field.normal.textColor = white; field.focused.textColor = white;
        }

        /// <summary>
        /// Tints the white texture through GUI.color and restores the previous color so later draws
        /// are not tinted.
        /// </summary>
        void Fill(Rect r, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        void Text(float x, float y, float w, float h, string value, int size = 14, Color? color = null, bool bold = false)
        {
            int key = size * 2 + (bold ? 1 : 0);
            if (!textStyles.TryGetValue(key, out var style))
            {
                style = new GUIStyle(label) { fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
                textStyles[key] = style;
            }
            // The cached style is shared, so its color is set on every call; otherwise the
            // previous caller's color would carry over.
            style.normal.textColor = color ?? white;
            GUI.Label(new Rect(x, y, w, h), value, style);
        }
        /// <summary>
        /// Draws its own hover-aware background, then a GUI.Button with the shared style, whose
        /// text color is rewritten per call; the hover test uses Event.current.mousePosition,
        /// already in virtual space because GUI.matrix is set.
        /// </summary>
        bool Button(Rect r, string value, bool accent = false) { var hover = r.Contains(Event.current.mousePosition); Fill(r, accent ? (hover ? new Color(.5f, 1f, .83f) : mint) : (hover ? new Color(.22f, .28f, .36f) : new Color(.16f, .2f, .27f))); button.normal.textColor = accent ? ink : white; return GUI.Button(r, value, button); }
        /// <summary>
        /// The control name lets ChatPanel focus the chat field by name; length caps the characters
        /// accepted.
        /// </summary>
        string Field(Rect r, string value, int length, string control) { Fill(r, new Color(.045f, .065f, .1f)); GUI.SetNextControlName(control); return GUI.TextField(r, value, length, field); }
        void OnGUI()
        {
            // Scaling GUI.matrix lets every rect below use virtual units; the identity reset
            // afterwards keeps other OnGUI handlers unaffected.
            Styles(); scale = HudLayout.Scale(Screen.width, Screen.height); GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // The lobby stays up even after connecting until the local avatar exists.
            if (!session.Connected || session.LocalAvatar == null) Lobby(); else { Play(); if (Paused) PauseMenu(); }
            GUI.matrix = Matrix4x4.identity;
        }

        void Lobby()
        {
            // The side panel is 53% of the width, capped at 660; a virtual width of 1000 gives
            // 530.
            float side = Mathf.Min(660, Width * .53f); Fill(new Rect(0, 0, side, Height), ink); Fill(new Rect(side - 2, 0, 2, Height), new Color(.25f, .38f, .4f, .7f));
            Text(38, 29, side - 70, 35, "N E T V I O S", 23, mint, true); Text(38, 67, side - 70, 24, "W O R L D S   /   C R E A T O R   A L P H A", 10, muted);
            Text(Width - 292, 30, 266, 30, "UNITY 6.3  /  CONNECTED WORLDS", 11, ink, true);
            float previewX = side + 35; Fill(new Rect(previewX, Height - 130, Width - previewX - 35, 92), panel);
            Text(previewX + 23, Height - 117, Width - previewX - 75, 29, GameSession.TemplateName(template), 22, white, true);
            Text(previewX + 23, Height - 81, Width - previewX - 75, 28, template == 1 ? "Jump higher. Reach every checkpoint." : "A little imagination goes a long way.", 13, muted);
            Text(38, 112, side - 72, 115, "Small blocks.\nBig possibilities.", 40, white, true);
            Text(40, 237, side - 80, 40, "Explore, play, and build something together.", 16, muted);
            // Three tab buttons, each a third of the row minus a 7-unit gap; the current tab is
            // drawn accented.
            float w = side - 80; for (int i = 0; i < 3; i++) if (Button(new Rect(40 + i * w / 3, 295, w / 3 - 7, 39), new[] { "PLAY", "CREATE", "AVATAR" }[i], tab == i)) tab = i;
            if (tab == 2)
            {
                Text(40, 365, w, 28, "Make it yours", 24, white, true); Text(40, 410, w, 24, "DISPLAY NAME", 11, muted, true); displayName = Field(new Rect(40, 440, w, 46), displayName, 20, "profileName");
                // Each swatch has an invisible button that pushes the profile at once with the
                // current name; a plus marks the selected color.
                Text(40, 515, w, 26, "YOUR COLOR", 11, muted, true); for (int i = 0; i < WorldRules.ColorCount; i++) { Rect r = new Rect(40 + i * (w / WorldRules.ColorCount), 551, w / WorldRules.ColorCount - 8, 48); Fill(r, WorldView.Palette[i]); if (i == session.AvatarColor) Text(r.x + 12, r.y + 12, 28, 30, "+", 22, ink, true); if (GUI.Button(r, "", GUIStyle.none)) session.UpdateProfile(displayName, i); }
                if (Button(new Rect(40, 632, w, 48), "SAVE AVATAR", true)) session.UpdateProfile(displayName, session.AvatarColor);
            }
            else if (tab == 1)
            {
                // Picking a card also updates the view so the preview matches the chosen template.
                Text(40, 357, w, 32, "Choose your starting point", 22, white, true); for (int i = 0; i < 3; i++) { float y = 405 + i * 91; Fill(new Rect(40, y, w, 77), template == i ? new Color(.13f, .28f, .27f) : panel); Fill(new Rect(40, y, 5, 77), template == i ? mint : muted); Text(59, y + 12, w - 40, 26, GameSession.TemplateName(i), 18, white, true); Text(59, y + 43, w - 40, 22, new[] { "A social island with room for your ideas.", "Five checkpoints. One floating sky course.", "An empty grid. Everything starts with you." }[i], 12, muted); if (GUI.Button(new Rect(40, y, w, 77), "", GUIStyle.none)) { template = i; app.View.SetTemplate(i); } }
                if (Button(new Rect(40, 705, w, 48), "CREATE & HOST WORLD", true)) StartHost();
            }
            else
            {
                Text(40, 355, w, 29, "Join a shared world", 23, white, true); Text(40, 397, w, 22, "DISPLAY NAME", 11, muted, true); displayName = Field(new Rect(40, 426, w, 43), displayName, 20, "name");
                Text(40, 490, w - 110, 22, "SERVER ADDRESS", 11, muted, true); Text(side - 134, 490, 94, 22, "UDP PORT", 11, muted, true); address = Field(new Rect(40, 519, w - 110, 43), address, 253, "address"); port = Field(new Rect(side - 134, 519, 94, 43), port, 5, "port");
                // Clicks are ignored while a connection is active. The profile is pushed first,
                // and Join runs only if the port parses as a nonzero ushort, so blank, 0 or 70000
                // stop after the profile update.
                if (Button(new Rect(40, 584, w, 48), session.Active ? "CONNECTING..." : "JOIN WORLD", true) && !session.Active) { session.UpdateProfile(displayName, session.AvatarColor); if (ushort.TryParse(port, out var parsed) && parsed > 0) session.Join(address, parsed); }
                Text(40, 652, w, 26, "OR START SOMETHING NEW", 11, muted, true); if (Button(new Rect(40, 693, w, 46), "HOST ON THIS COMPUTER")) StartHost();
            }
            // Cancel is only offered while a connection attempt is active but not yet connected.
            if (session.Active && !session.Connected && Button(new Rect(40, Height - 98, 160, 32), "CANCEL CONNECTION")) session.Leave();
            // In the lobby the pointer counts as over UI anywhere left of the side panel edge.
            Text(40, Height - 56, side - 80, 40, session.Status, 12, muted); OverUi = Event.current.mousePosition.x < side;
        }

        void StartHost()
        {
            session.UpdateProfile(displayName, session.AvatarColor);
            // Same port rule as joining; on failure nothing is hosted and Paused is left as it
            // was.
            if (ushort.TryParse(port, out var value) && value > 0)
            {
                session.Host(template, value, false);
                Paused = false;
            }
        }

        void Play()
        {
            float w = Width, h = Height; Fill(new Rect(20, 20, 350, 70), ink);
            Text(38, 28, 320, 29, "N /  " + session.World.name, 20, white, true);
            Text(38, 60, 310, 24, (session.IsServer ? "HOST" : "ONLINE") + "  ·  " + session.Avatars.Count + " / 16 PLAYERS", 11, mint, true);
            if (Button(new Rect(w - 254, 24, 108, 39), "PLAYERS")) showPlayers = !showPlayers; if (Button(new Rect(w - 134, 24, 110, 39), "MENU  [ESC]")) Paused = !Paused;
            AvatarView mine = session.LocalAvatar; Fill(new Rect(20, 104, 212, 47), panel); Text(35, 114, 186, 27, mine.Data.name + "   /   " + mine.Data.coins + " coins", 13, white, true);
            // Template 1 shows checkpoint progress in the top centre; other templates show the
            // build-mode toggle there instead.
            if (session.World.template == 1)
            {
                Fill(new Rect(w / 2 - 215, 22, 430, 67), ink); Text(w / 2 - 192, 30, 385, 26, mine.Data.finished ? "COURSE COMPLETE!" : "SKYLINE OBBY", 19, mint, true); Text(w / 2 - 192, 60, 385, 23, "Checkpoint " + mine.Data.checkpoint + " / 5   ·   Reach each glowing pad", 12, muted);
            }
            else if (Button(new Rect(w / 2 - 140, 24, 280, 40), app.Building ? "BUILD MODE  [B]" : "ENTER BUILD MODE  [B]", app.Building)) app.Building = !app.Building;
            if (showPlayers)
            {
                Fill(new Rect(w - 280, 82, 256, 80 + session.Avatars.Count * 33), ink); Text(w - 263, 96, 220, 29, "IN THIS WORLD", 12, muted, true);
                // k counts rows so each entry sits 33 units below the last, with a swatch from the
                // palette by the avatar's color index.
                int k = 0; foreach (AvatarView a in session.Avatars.Values) { Fill(new Rect(w - 261, 138 + k * 33, 12, 12), WorldView.Palette[a.Data.color]); Text(w - 238, 131 + k * 33, 200, 28, a.Data.name + (a.Data.id == session.LocalId ? " (you)" : "")); k++; }
            }
            // The build bar appears only while building in a world that is not template 1;
            // otherwise the controls hint is shown.
            if (app.Building && session.World.template != 1) BuildBar(); else { Fill(new Rect(w / 2 - 300, h - 75, 600, 45), ink); Text(w / 2 - 282, h - 63, 568, 29, "WASD move   ·   SPACE jump   ·   SHIFT run   ·   Right drag look", 13, white); }
            Fill(HudLayout.Status(h), panel); Text(30, h - 119, 360, 28, session.Status, 11, white); ChatPanel();
            // Input.mousePosition has its origin at the bottom left, so y is flipped and both axes
            // are divided by scale; with a 1080-high screen, scale 1 and mouse y 1000, y becomes
            // 80, inside the top band.
            Vector2 mouse = new Vector2(Input.mousePosition.x / scale, (Screen.height - Input.mousePosition.y) / scale);
            // && binds tighter than ||, so the last term is the chat corner: x under 385 and y in
            // the bottom 365. The bottom band grows from 150 to 235 while building.
            OverUi = Paused || ChatOpen || mouse.y < 94 || mouse.y > h - (app.Building ? 235 : 150) || (showPlayers && mouse.x > w - 290) || mouse.x < 385 && mouse.y > h - 365;
            foreach (AvatarView other in session.Avatars.Values)
            {
                if (other == mine) continue;
                // A negative z means the avatar is behind the camera, so no tag is drawn; the 2.4
                // offset puts the tag above the head.
                Vector3 point = app.Camera.WorldToScreenPoint(other.transform.position + Vector3.up * 2.4f); if (point.z < 0) continue;
                // The 130-wide tag is centred on the projected point by subtracting 65.
                Rect r = new Rect(point.x / scale - 65, (Screen.height - point.y) / scale, 130, 25); Fill(r, panel); Text(r.x + 8, r.y + 3, 114, 23, other.Data.name, 11, white, true);
            }
        }

        void BuildBar()
        {
            // Six 112-unit columns span 672, so starting 332 left of centre roughly centres the
            // grid.
            float left = Width / 2 - 332, y = Height - 185; Fill(HudLayout.BuildPanel(Width, Height), ink);
            Text(left, y - 35, 430, 27, session.CanBuild ? "PARTS   /   " + session.World.blocks.Count + " OF 768" : "HOST HAS DISABLED BUILDING", 12, mint, true);
            for (int i = 0; i < WorldRules.KindCount; i++)
            {
                // Six slots per row: index 7 lands in column 1 of row 1.
                Rect r = new Rect(left + i % 6 * 112, y + i / 6 * 73, 104, 66); if (Button(r, "", app.Part == i)) app.Part = i;
                if (partIcons[i] != null) GUI.DrawTexture(new Rect(r.x + 31, r.y - 2, 43, 43), partIcons[i], ScaleMode.ScaleToFit, true);
                // Hotkey label: indices 0 to 8 show 1 to 9, index 9 shows 0, index 10 shows minus,
                // and every later index shows equals.
                string key = i < 9 ? (i + 1).ToString() : i == 9 ? "0" : i == 10 ? "-" : "=";
                Text(r.x + 5, r.y + 41, 96, 24, key + "  " + WorldView.PartNames[i], 10, app.Part == i ? ink : white, true);
            }
            Fill(new Rect(left + 570, y - 36, 25, 25), WorldView.Palette[app.ColorIndex]); Text(left + 610, y - 35, 68, 24, "C color", 11, muted);
            Text(left, y + 145, 673, 23, "Click place  ·  Shift+click delete  ·  R rotate  ·  Ctrl+Z undo  ·  F5 save", 12, muted);
        }

        void ChatPanel()
        {
            float y = Height - 353;
            if (session.Chat.Count > 0 || ChatOpen)
            {
                Fill(HudLayout.ChatHistory(Height), new Color(.055f, .075f, .11f, .82f));
                Text(32, y + 8, 340, 23, "ROOM CHAT", 10, mint, true);
                int first = Mathf.Max(0, session.Chat.Count - 5); for (int i = first; i < session.Chat.Count; i++) { var line = session.Chat[i]; Text(32, y + 37 + (i - first) * 29, 344, 30, line.name + ": " + line.text, 11, white); }
            }
            if (ChatOpen)
            {
                message = Field(new Rect(20, Height - 131, 275, 36), message, 120, "chat");
                // Focusing every pass keeps keyboard input in the chat field for as long as it is
                // open.
                GUI.FocusControl("chat");
                bool send = Button(new Rect(304, Height - 131, 86, 36), "SEND", true);
                // Return is caught here and consumed with Use so the same key press is not handled
                // again elsewhere.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return) { send = true; Event.current.Use(); }
                // After sending, the draft is cleared, chat closes and keyboard focus is released.
                if (send) { session.SubmitChat(message); message = ""; ChatOpen = false; GUI.FocusControl(null); }
            }
            else if (Button(new Rect(20, Height - 80, 175, 38), "CHAT  [T]")) ChatOpen = true;
        }

        void PauseMenu()
        {
            // A full-screen dim layer is drawn first, with the menu panel on top.
            float left = Width / 2 - 220, y = Height / 2 - 247; Fill(new Rect(0, 0, Width, Height), new Color(.025f, .04f, .06f, .72f)); Fill(new Rect(left, y, 440, 494), ink);
            Text(left + 30, y + 25, 380, 40, "Your world, your rules.", 25, white, true); Text(left + 30, y + 74, 380, 31, session.World.name, 14, muted);
            if (Button(new Rect(left + 30, y + 122, 380, 43), "RESUME", true)) Paused = false;
            // Respawn goes through the build command path with the action string respawn.
            if (Button(new Rect(left + 30, y + 178, 380, 43), "RESPAWN")) { session.SubmitBuild(new BuildCommand { action = "respawn" }); Paused = false; }
            // Save, load and the guest building toggle are only offered to the server side.
            if (session.IsServer)
            {
                if (Button(new Rect(left + 30, y + 234, 184, 43), "SAVE WORLD")) session.Save(); if (Button(new Rect(left + 226, y + 234, 184, 43), "LOAD SAVE")) session.Load();
                if (Button(new Rect(left + 30, y + 290, 380, 43), "GUEST BUILDING: " + (session.World.guestsCanBuild ? "ON" : "OFF"))) session.ToggleBuildPermission();
            }
            Text(left + 30, y + 350, 380, 35, session.Status, 12, muted);
            // Paused is cleared only when TryLeave succeeds; OverUi = true is a separate statement
            // and runs on every pass regardless.
            if (Button(new Rect(left + 30, y + 412, 380, 43), "LEAVE WORLD") && session.TryLeave()) Paused = false; OverUi = true;
        }
    }
}
