/*
 * Draws the race overlay each frame onto one screen-space canvas that is built on first use, using
 * pools of text labels, solid panels and speaker icons that are reused in the order they are
 * requested. Draw is the per-frame entry: it makes sure the canvas exists, resets the pool
 * counters, and draws the content for the current race phase, or only the chat in chat-only mode.
 * It then hides every pooled element that was not requested this frame. Between frames, callers
 * push short-lived state through Toast, Feed, Flash, Gaps, SetPlace and SetVoice, and that state
 * fades out by unscaled time. All positions are in a virtual resolution whose height is 1080
 * divided by the HUD scale, with y measured down from the top, and several formatted strings are
 * cached so unchanged values do not allocate.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKRace.Client;
using WKRace.Protocol;

namespace WKRace.Mod
{
    /// <summary>
    /// The race overlay: a borderless UGUI canvas drawn on top of the game.
    ///
    /// Deliberately not IMGUI: it is screen-space, it scales, and it stacks
    /// over other overlays by sort order instead of fighting them.
    /// </summary>
    internal sealed class Hud
    {
        // The game's own UI font. Borrowing it looks native; shipping our
        // own font asset is not worth a bundle.
        private const string GameFontName = "Ticketing SDF";

        /// <summary>Who is speaking, set through SetVoice, so the HUD can draw speaker icons.</summary>
        private VoiceActivity _voice;

        /// <summary>One rival's gap in a party race, for the short list shown after a pass.</summary>
        public struct Gap { public string Name; public int Ms; public bool Behind; public Gap(string name, int ms, bool behind) { Name = name; Ms = ms; Behind = behind; } }

        /// <summary>Until when the party gaps stay on screen (unscaled seconds).</summary>
        private float _gapsUntil;
        /// <summary>
        /// Replaced wholesale by Gaps; it starts empty so DrawPosition can loop over it before any
        /// pass without a null check.
        /// </summary>
        private Gap[] _gaps = new Gap[0];

        // Your place in a party race.
        private int _place;
        /// <summary>
        /// _placeOf is the number of players in the party, and _placeUnknown replaces the shown
        /// place with a question mark; DrawPosition feeds both into its memoised texts.
        /// </summary>
        private int _placeOf;
        private bool _placeUnknown;
        /// <summary>Your current place in a party race.</summary>
        public int CurrentPlace { get { return _place; } }
        /// <summary>
        /// Top-of-screen notices, oldest first and capped at four by Toast; an entry is removed at
        /// draw time once its Until is past.
        /// </summary>
        private readonly List<ToastEntry> _toasts = new List<ToastEntry>();

        /// <summary>
        /// One timed line of text, shared by toasts and the events feed. Until is an absolute
        /// Time.unscaledTime, so a change of time scale does not stretch or freeze it.
        /// </summary>
        private struct ToastEntry
        {
            public string Text;
            public Color Color;
            public float Until;
        }

        // ---- canvas ----

        private Canvas _canvasComponent;
        /// <summary>
        /// _root is the parent of every pooled object below, so destroying it removes them all;
        /// _canvas is its RectTransform and the parent given to new elements.
        /// </summary>
        private GameObject _root;
        private RectTransform _canvas;
        private CanvasScaler _scaler;
        /// <summary>
        /// _font stays null until the game's font asset is found. _material is a copy of that
        /// font's material with an underlay added, and _nextFontSearch limits the search to once
        /// per second.
        /// </summary>
        private TMP_FontAsset _font;
        private Material _material;
        private float _nextFontSearch;

        /// <summary>
        /// How many pooled labels and panels have been handed out this frame; Begin zeroes them,
        /// and End hides everything from these indexes onward.
        /// </summary>
        private int _labelsUsed;
        private int _panelsUsed;

        /// <summary>
        /// Pools that only grow until the canvas is rebuilt. Elements are reused in request order,
        /// so the same draw sequence gives the same call the same object frame after frame.
        /// </summary>
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        private readonly List<Image> _panels = new List<Image>();

        /// <summary>
        /// The single off-screen marker arrow, created on first use; Begin hides it each frame and
        /// Arrow shows it again.
        /// </summary>
        private Image _arrow;

        // ---- flash (a moment on screen, in colour) ----

        private string _flashTitle = "";
        /// <summary>
        /// Set by Flash and shown by DrawFlash for three seconds, fading over the last 0.6 s.
        /// </summary>
        private string _flashValue = "";
        private Color _flashColor;
        private float _flashUntil;

        // ---- speech icons ----

        private readonly List<Image> _icons = new List<Image>();
        /// <summary>
        /// Speaker icons are pooled like labels; the two sprites are generated on first use and
        /// freed in Destroy.
        /// </summary>
        private int _iconsUsed;
        private Sprite _speakerQuiet;
        private Sprite _speakerLoud;

        // ---- HUD events feed ----

        private readonly List<ToastEntry> _feed = new List<ToastEntry>();
        /// <summary>
        /// The feed keeps at most five lines, each for six seconds.
        /// </summary>
        private const int MaxFeedLines = 5;
        private const float FeedSeconds = 6f;

        // ---- spectating ----

        /// <summary>Non-null while you are spectating: whose attempt you are following.</summary>
        public Spectator Spectating;

        /// <summary>How many people in the world are spectating, for the corner count.</summary>
        public int Spectators;

        /// <summary>A line in the events feed at the right edge.</summary>
        public void Feed(string text)
        {
            // Expiry is absolute unscaled time six seconds from now; DrawFeed fades the line over
            // its final 1.5 s and draws it in its own amber tint.
            _feed.Add(new ToastEntry { Text = text, Color = Neutral, Until = Time.unscaledTime + FeedSeconds });
            // Dropping index 0 removes the oldest line, so the newest five stay.
            if (_feed.Count > MaxFeedLines) _feed.RemoveAt(0);
        }

        /// <summary>
        /// Called only from DrawSession while spectating. Lines stack downward from 42% of the
        /// virtual height, 24 units apart, right-aligned 20 units from the right edge.
        /// </summary>
        private void DrawFeed()
        {
            float now = Time.unscaledTime;
            // Expired lines are removed before drawing, so the list also shrinks in frames where
            // nothing is added.
            _feed.RemoveAll(f => f.Until <= now);
            float y = _vh * 0.42f;
            foreach (ToastEntry e in _feed)
            {
                // Alpha is 1 while 1.5 s or more remain; with 0.75 s left it is 0.5, so each line
                // fades out over its last second and a half.
                float a = Mathf.Clamp01((e.Until - now) / 1.5f);
                Label(_vw - 520f, y, 500f, 22f, e.Text, 16f, new Color(1f, 0.85f, 0.45f, a), TextAlignmentOptions.Right);
                y += 24f;
            }
        }

        // ---- resolution ----

        public float VirtualWidth { get { return _vw; } }
        /// <summary>
        /// Virtual canvas size, recomputed by EnsureCanvas every frame; every position and chat hit
        /// rectangle in this class is in these units.
        /// </summary>
        public float VirtualHeight { get { return _vh; } }
        private float _vw;
        private float _vh;

        /// <summary>
        /// Split colours: bright green when ahead and gaining, paler green when ahead but losing
        /// time, pale red when behind but gaining, bright red when behind and losing. GapColor
        /// picks among the four.
        /// </summary>
        private static readonly Color AheadGaining = new Color(0.16f, 0.9f, 0.36f);
        private static readonly Color AheadLosing = new Color(0.5f, 0.86f, 0.6f);
        private static readonly Color BehindGaining = new Color(0.9f, 0.5f, 0.46f);
        private static readonly Color BehindLosing = new Color(1f, 0.22f, 0.16f);
        /// <summary>
        /// Plain ahead and behind reuse the strongest of the four shades.
        /// </summary>
        private static readonly Color Ahead = AheadGaining;
        private static readonly Color Behind = BehindLosing;
        private static readonly Color Neutral = new Color(0.92f, 0.92f, 0.92f);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color Warning = new Color(1f, 0.8f, 0.3f);
        /// <summary>
        /// Translucent blue row highlight, used for the current split, the ban cursor and your own
        /// standing.
        /// </summary>
        private static readonly Color CurrentRow = new Color(0.25f, 0.5f, 1f, 0.3f);
        private static readonly Color SpeakerLit = new Color(1f, 0.85f, 0.4f, 1f);
        private static readonly Color SpeakerDim = new Color(1f, 1f, 1f, 0.3f);

        // ---- chat ----

        private float _resultBottom;
        /// <summary>
        /// _resultBottom is the lower edge of the result panel drawn this frame, or 0 when there is
        /// none, and DrawToasts reads it. _topNotices counts the red notices at the top and is read
        /// by ResultTop.
        /// </summary>
        private int _topNotices;
        private const int ChatFont = 22;
        private const float ChatPreviewSeconds = 10f;
        /// <summary>
        /// Invisible image that catches mouse clicks over the open chat; BlockClicks creates it the
        /// first time the chat opens.
        /// </summary>
        private Image _chatBlocker;

        // Chat palette: gold for the selected room, red for closing and warnings.
        private static readonly Color ChatGold = new Color(0.92f, 0.63f, 0.26f);
        private static readonly Color ChatRed = new Color(0.95f, 0.3f, 0.25f);
        private static readonly Color ChatText = new Color(1f, 0.8f, 0.3f);
        /// <summary>
        /// The join and leave colours apply only to system lines ending in " joined." or " left.";
        /// see ChatColor.
        /// </summary>
        private static readonly Color ChatJoin = new Color(0.55f, 0.9f, 0.4f);
        private static readonly Color ChatLeave = new Color(0.95f, 0.35f, 0.3f);
        /// <summary>
        /// Reused one-element list that WrapChat returns for text that already fits, so no list is
        /// allocated per chat line. Its content is only valid until the next WrapChat call.
        /// </summary>
        private static readonly List<string> OneRow = new List<string>(1) { "" };
        /// <summary>
        /// Scratch buffer for ClockText. It is static, so the buffer and the cached clock text are
        /// shared by every Hud instance.
        /// </summary>
        private static readonly char[] ClockChars = new char[48];
        /// <summary>
        /// The hundredths value the cached clock text was built for. Its start value of -1 forces
        /// the first build, because ms is clamped to zero or more.
        /// </summary>
        private static int _clockFor = -1;
        private static string _clockText = "";
        /// <summary>
        /// Caches of formatted times and deltas, keyed by whole seconds and by signed tenths;
        /// TimeText and DeltaText clear them once they pass 2000 and 4000 entries.
        /// </summary>
        private static readonly Dictionary<long, string> TimeTexts = new Dictionary<long, string>();
        private static readonly Dictionary<long, string> DeltaTexts = new Dictionary<long, string>();
        /// <summary>
        /// Memoised texts for the duel header, the attempt counter, the party place, the party size
        /// and the versus line.
        /// </summary>
        private Memo _header, _attempt, _placeText, _partyText, _versus;
        /// <summary>
        /// The ClientStatus object that _statusText was built from, compared by reference in
        /// DrawClientStatus.
        /// </summary>
        private ClientStatus _statusFor;
        private string _statusText = "";

        /// <summary>Formatted text plus the inputs it was made from.</summary>
        private struct Memo
        {
            /// <summary>
            /// The object inputs are compared with ==, which for object-typed operands is reference
            /// equality: two equal strings that are different instances count as a change.
            /// </summary>
            private object _a, _b;
            private long _n;
            private bool _set;
            public string Text;
            /// <summary>
            /// _set is false in the default value, so a fresh Memo never matches and its Text is
            /// built on first use.
            /// </summary>
            public bool Is(object a, object b, long n) { return _set && _a == a && _b == b && _n == n; }
            public void Set(object a, object b, long n, string text) { _a = a; _b = b; _n = n; _set = true; Text = text; }
        }

        // In chat-only mode the HUD draws nothing but the chat.
        private readonly bool _chatOnly;

        /// <summary>
        /// In chat-only mode the HUD gets its own canvas, named for the chat and sorted with
        /// OrderChat.
        /// </summary>
        public Hud(bool chatOnly = false)
        {
            _chatOnly = chatOnly;
        }

        /// <summary>Sort orders: above the game's UI, below the menu window while it
        /// is open, and the chat above everything.</summary>
        private const int OrderOnTop = 30000;
        /// <summary>
        /// OrderUnderWindow is used while MenuUi.IsOpen, so the menu window can cover the HUD;
        /// OrderChat is one above OrderOnTop.
        /// </summary>
        private const int OrderUnderWindow = 4000;
        private const int OrderChat = 30001;

        /// <summary>A short notice at the top of the screen. Times are in unscaled
        /// seconds.</summary>
        public void Toast(string text, float seconds = 5f)
        {
            Toast(text, Neutral, seconds);
        }

        /// <summary>A toast with a meaning: green when it is nothing to worry about,
        /// red when it means trouble. What the colour says is the caller's contract.</summary>
        public void Toast(string text, Color color, float seconds = 5f)
        {
            // Expires a given number of unscaled seconds from now; a zero or negative duration is
            // removed by the next DrawToasts that runs later.
            _toasts.Add(new ToastEntry { Text = text, Color = color, Until = Time.unscaledTime + seconds });
            // At most four toasts are kept; the oldest is dropped first.
            if (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        public void SetVoice(VoiceActivity voice)
        {
            _voice = voice;
        }

        /// <summary>
        /// True when the racer id is in the current VoiceActivity's Racers set; with no
        /// VoiceActivity, nobody counts as talking. The field is read once into a local, so the
        /// null check and the lookup see the same object.
        /// </summary>
        private bool Talking(byte racer)
        {
            VoiceActivity voice = _voice;
            return voice != null && voice.Racers.Contains(racer);
        }

        /// <summary>Your place in a party race, and whether it is unknown after a shortcut.</summary>
        public void SetPlace(int place, int of, bool unknown)
        {
            // Only stored here; DrawPosition reads these each frame and rebuilds its texts when
            // they change.
            _place = place;
            _placeOf = of;
            _placeUnknown = unknown;
        }

        /// <summary>Splits-vs: how far each rival is from you. Shown for the given
        /// number of seconds, then the list fades out.</summary>
        public void Gaps(Gap[] gaps, float seconds)
        {
            // A null array becomes empty so DrawPosition can loop without checking; the caller's
            // array is kept by reference.
            _gaps = gaps ?? new Gap[0];
            // The list is drawn while this time is still ahead, fading over its last 0.6 s.
            _gapsUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// System lines announcing a join or a leave get green or red by how they end; every other
        /// line, including other system lines, uses ChatText.
        /// </summary>
        private static Color ChatColor(ChatRoomLine line)
        {
            if (line.System && line.Text.EndsWith(" joined.", StringComparison.Ordinal)) return ChatJoin;
            if (line.System && line.Text.EndsWith(" left.", StringComparison.Ordinal)) return ChatLeave;
            return ChatText;
        }

        /// <summary>
        /// Draws either a one-line preview while the chat is closed or the full panel while it is
        /// open, and rebuilds chat.Hits. Hits are click rectangles in virtual units, each paired
        /// with an action. The open panel covers the screen from 56% of the virtual height down to
        /// the bottom.
        /// </summary>
        private void DrawChat(ChatBox chat)
        {
            if (chat == null) return;
            // Hits are rebuilt from scratch every frame, so a click can only act on what the
            // latest frame drew.
            chat.Hits.Clear();
            MainViewModel vm = EmbeddedClient.Vm;
            float top = _vh * 0.56f;
            // Runs before the view-model null check, so the blocker is still switched off or on
            // when there is nothing else to draw.
            BlockClicks(chat.Open, top, _vh - top);
            if (vm == null) return;

            ChatRoomModel room = vm.Room(vm.SelectedRoom);
            // A selected room that you have not joined is treated as no room at all.
            if (room != null && !room.Joined) room = null;

            if (!chat.Open)
            {
                // Closed: only the newest line, fading out shortly after it arrived.
                if (room == null || room.Lines.Count == 0 || !vm.ChatConnected || !vm.ChatPreview) return;
                // Age in real seconds since the room's last line; the preview shows only while
                // this is under 11 s.
                float age = (float)(DateTime.UtcNow - room.LastLineAt).TotalSeconds;
                if (age >= 11f) return;
                ChatRoomLine newest = room.Lines[room.Lines.Count - 1];
                Color color = ChatColor(newest);
                // Fades over the final second: at age 10.25 s the alpha is 0.75, and below 10 s it
                // is clamped to 1.
                color.a = Mathf.Clamp01(11f - age);
                // Shorten caps the preview at 120 characters, ending in a dot when it cuts.
                Label(20f, _vh - 70f, 1500f, 29f, Shorten(newest.Short(), 120), ChatFont, color, TextAlignmentOptions.Left);
                return;
            }

            // Room tabs.
            float tabX = 8f;
            // Tabs run left to right, one per joined room. A tab's width is estimated from its
            // title at 9.5 units per character, plus padding and the 30-unit close button.
            float tabY = top + 6f;
            foreach (ChatRoomModel tab in vm.Rooms)
            {
                if (!tab.Joined) continue;
                bool selected = room != null && tab.Id == room.Id;
                // The unread count is appended in parentheses when it is nonzero, e.g. "General
                // (3)".
                string title = tab.Name + (tab.Unread > 0 ? " (" + tab.Unread + ")" : "");
                float width = 22f + title.Length * 9.5f + 30f;
                // The id is copied into a local that the click closures capture, so each closure
                // acts on the room drawn in its own iteration.
                byte id = tab.Id;
                Panel(tabX, tabY, width, 28f, selected ? new Color(0.3f, 0.2f, 0.08f, 0.98f) : new Color(0.13f, 0.13f, 0.13f, 0.98f));
                Label(tabX + 11f, tabY + 4f, width - 40f, 20f, title, 15f, selected ? ChatGold : Neutral, TextAlignmentOptions.Left);
                Label(tabX + width - 27f, tabY + 4f, 22f, 20f, "x", 15f, ChatRed, TextAlignmentOptions.Center);
                // Each tab has two hit areas: the body selects the room, and the rightmost 30
                // units leave it.
                chat.Hits.Add(new ChatBox.Hit
                {
                    Area = new Rect(tabX, tabY, width - 30f, 28f),
                    Do = () =>
                    {
                        // Selecting a room resets the scroll to the newest line and closes the
                        // room list.
                        vm.SelectRoom(id);
                        chat.Scroll = 0;
                        chat.ShowRooms = false;
                    }
                });
                chat.Hits.Add(new ChatBox.Hit
                {
                    Area = new Rect(tabX + width - 30f, tabY, 30f, 28f),
                    Do = () =>
                    {
                        vm.LeaveRoom(id);
                        chat.Scroll = 0;
                    }
                });
                tabX += width + 5f;
            }
            // The + button after the last tab toggles the room list, which is shown in place of
            // the messages.
            Panel(tabX, tabY, 32f, 28f, chat.ShowRooms ? new Color(0.3f, 0.2f, 0.08f, 0.98f) : new Color(0.13f, 0.13f, 0.13f, 0.98f));
            Label(tabX, tabY + 3f, 32f, 20f, "+", 18f, ChatGold, TextAlignmentOptions.Center);
            chat.Hits.Add(new ChatBox.Hit
            {
                Area = new Rect(tabX, tabY, 32f, 28f),
                Do = () => { chat.ShowRooms = !chat.ShowRooms; }
            });
            Label(_vw - 620f, tabY + 4f, 604f, 20f, "ENTER send    " + RaceConfig.ChatKey.Value + " close", 13f, Dim, TextAlignmentOptions.Right);

            // Input line.
            float inputY = _vh - 44f;
            // The message list runs from just under the tab row down to just above the input box
            // at the bottom.
            float listTop = tabY + 28f + 12f;
            Panel(8f, inputY, _vw - 16f, 36f, new Color(0.12f, 0.12f, 0.12f, 0.98f));
            // The caret blinks, switching every half second of unscaled time.
            string caret = (int)(Time.unscaledTime * 2f) % 2 == 0 ? "_" : " ";
            string prefix = room == null ? "" : "[" + room.Name + "] ";
            // Character columns are estimated at 11.5 units each, with a floor of 40, and keep
            // reserves 40 of them. For a 1920-unit width, floor(1850 / 11.5) = 160 columns, so the
            // draft shows its last 120 characters after "...".
            int columns = Mathf.Max(40, Mathf.FloorToInt((_vw - 70f) / 11.5f));
            int keep = columns - 40;
            string draftText = chat.Draft.Length > keep ? "..." + chat.Draft.Substring(chat.Draft.Length - keep) : chat.Draft;
            Label(18f, inputY + 4f, _vw - 220f, 29f, prefix + draftText + caret, ChatFont, Color.white, TextAlignmentOptions.Left);
            // Characters left before ProtocolConstants.MaxChatLength; the counter turns amber at
            // 50 or fewer and red at zero.
            int left = ProtocolConstants.MaxChatLength - chat.Draft.Length;
            // While you are silenced, the seconds remaining replace the counter.
            int silenced = EmbeddedClient.Vm != null ? EmbeddedClient.Vm.ChatSilencedSeconds : 0;
            if (silenced > 0)
                Label(_vw - 260f, inputY + 4f, 240f, 21f, "SILENCED: " + silenced, 16f, ChatRed, TextAlignmentOptions.Right);
            else
                Label(_vw - 200f, inputY + 5f, 180f, 20f, left + " / 500 left", 13f, left == 0 ? ChatRed : left <= 50 ? Warning : Dim, TextAlignmentOptions.Right);

            // Rows of 30 units that fit between the list top and the input box, never fewer than
            // one.
            int rows = Mathf.Max(1, Mathf.FloorToInt((inputY - 6f - listTop) / 30f));
            if (chat.ShowRooms)
            {
                float rowY = listTop;
                Label(20f, rowY, 600f, 21f, "CHAT ROOMS", 15f, ChatGold, TextAlignmentOptions.Left);
                rowY += 36f;
                foreach (ChatRoomModel option in vm.Rooms)
                {
                    byte id = option.Id;
                    // A room can be toggled when it is already joined (to leave) or when it is
                    // available and the chat is connected (to join); other rooms are listed dimmed
                    // with no hit area.
                    bool open = option.Joined || option.Available && vm.ChatConnected;
                    string sign = option.Joined ? "-" : "+";
                    Panel(16f, rowY - 2f, 34f, 34f, new Color(0.13f, 0.13f, 0.13f, 0.98f));
                    Label(16f, rowY, 34f, 21f, sign, 18f, open ? ChatGold : Dim, TextAlignmentOptions.Center);
                    Label(62f, rowY, 1100f, 21f, option.Name + "    " + option.About + (open ? "" : "  (not open right now)"), 15f, option.Joined ? Neutral : Dim, TextAlignmentOptions.Left);
                    if (open)
                    {
                        // Captured as drawn, so the click leaves or joins according to the state
                        // this frame showed.
                        bool joined = option.Joined;
                        chat.Hits.Add(new ChatBox.Hit
                        {
                            Area = new Rect(16f, rowY - 2f, 700f, 34f),
                            Do = () =>
                            {
                                if (joined) vm.LeaveRoom(id);
                                else vm.JoinRoom(id);
                                chat.Scroll = 0;
                            }
                        });
                    }
                    rowY += 38f;
                }
            }
            else if (!vm.ChatConnected)
            {
                Label(20f, listTop, 1200f, 21f, vm.WantsOnline ? "Not connected to the match server." : "The chat needs a connection: press CONNECT in the WKSR menu.", 15f, Warning, TextAlignmentOptions.Left);
            }
            else if (room == null)
            {
                Label(20f, listTop, 1200f, 21f, "No chat room is open. Press + to add one.", 15f, Warning, TextAlignmentOptions.Left);
            }
            else
            {
                // The typing indicator takes the row just above the input, which is why one
                // message row is given up next.
                string typing = vm.TypingText(room.Id);
                if (typing.Length > 0) Label(20f, inputY - 24f, _vw - 64f, 22f, typing, 16f, Dim, TextAlignmentOptions.Left);
                rows = Mathf.Max(1, rows - 1);
                // Scroll counts whole lines back from the newest and is clamped to 0..Lines.Count
                // - rows; with 50 lines and 12 rows the range is 0 to 38.
                chat.Scroll = Mathf.Clamp(chat.Scroll, 0, Mathf.Max(0, room.Lines.Count - rows));
                float lineY = inputY - 26f - 30f;
                // Walks from the newest line, offset by Scroll, toward the oldest, drawing upward
                // from above the typing row. drawn counts screen rows, so a line wrapped into
                // three rows uses three of the budget.
                for (int i = room.Lines.Count - 1 - chat.Scroll, drawn = 0; i >= 0 && drawn < rows; i--)
                {
                    ChatRoomLine line = room.Lines[i];
                    List<string> wrapped = WrapChat(line.Display(), columns);
                    // A wrapped line's rows are drawn last row first because y moves upward; the
                    // first row starts at the margin and continuation rows are indented.
                    for (int j = wrapped.Count - 1; j >= 0 && drawn < rows; j--, drawn++)
                    {
                        Label(j == 0 ? 20f : 44f, lineY, _vw - 64f, 29f, wrapped[j], ChatFont, ChatColor(line), TextAlignmentOptions.Left);
                        lineY -= 30f;
                    }
                }
                if (chat.Scroll > 0)
                    Label(_vw - 420f, inputY - 6f - 30f, 400f, 21f, "older lines (scroll down for the newest)", 13f, Dim, TextAlignmentOptions.Right);
            }

            // The divider and backdrop are requested after all other chat panels: a newly created
            // panel is placed as first sibling, behind those made before it.
            Panel(0f, tabY + 28f + 4f, _vw, 2f, new Color(1f, 1f, 1f, 0.55f));
            // Near-opaque backdrop over the whole chat area.
            Panel(0f, top, _vw, _vh - top, new Color(0f, 0f, 0f, 0.975f));
        }

        /// <summary>Breaks text into rows of at most <paramref name="max"/> characters,
        /// at a space where one is reasonably near the end.</summary>
        private static List<string> WrapChat(string text, int max)
        {
            // Text that fits returns the shared OneRow list, which the next call overwrites; every
            // caller here uses the result before wrapping again.
            if (text.Length <= max)
            {
                OneRow[0] = text;
                return OneRow;
            }
            List<string> rows = new List<string>();
            while (text.Length > max)
            {
                // Searches backwards from index max-1, over the first max characters, for the last
                // space.
                int cut = text.LastIndexOf(' ', max - 1, max);
                // A space in the first half, or no space at all (-1), is ignored and the row is
                // cut hard at max. With max 50, a space at 44 gives a 44-character row, while a
                // space at 20 gives a 50-character cut through a word.
                if (cut <= max / 2) cut = max;
                rows.Add(text.Substring(0, cut));
                // Leading spaces of the remainder are dropped, so the next row does not start with
                // the space it broke at.
                text = text.Substring(cut).TrimStart();
            }
            // The remainder is now at most max characters; it is added unless trimming emptied it.
            if (text.Length > 0) rows.Add(text);
            return rows;
        }

        /// <summary>A transparent click blocker over the open chat, so clicks there
        /// reach the chat and not the game.</summary>
        private void BlockClicks(bool on, float y, float height)
        {
            // The blocker is created only when the chat first opens; until then a closed chat adds
            // nothing.
            if (_chatBlocker == null)
            {
                if (!on) return;
                // The canvas gets a GraphicRaycaster only here, so it takes no pointer events
                // until the chat has been opened once. Every other element turns raycastTarget
                // off, which leaves the blocker as the only hit surface.
                if (_root.GetComponent<GraphicRaycaster>() == null) _root.AddComponent<GraphicRaycaster>();
                GameObject go = new GameObject("Chat click blocker", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                // First sibling puts it behind everything else on this canvas.
                go.transform.SetAsFirstSibling();
                _chatBlocker = go.AddComponent<Image>();
                _chatBlocker.color = new Color(0f, 0f, 0f, 0f);
                _chatBlocker.raycastTarget = true;
                Place(_chatBlocker.rectTransform);
            }
            if (_chatBlocker.enabled != on) _chatBlocker.enabled = on;
            if (!on) return;
            // Position and size follow the chat area passed in: from y down to the bottom, across
            // the full virtual width.
            _chatBlocker.rectTransform.anchoredPosition = new Vector2(0f, -y);
            _chatBlocker.rectTransform.sizeDelta = new Vector2(_vw, height);
        }

        /// <summary>
        /// Toasts stack downward, 22 units apart and centred; they start just under a result panel
        /// drawn earlier this frame, else near the top.
        /// </summary>
        private void DrawToasts()
        {
            float now = Time.unscaledTime;
            _toasts.RemoveAll(t => t.Until < now);

            // DrawResult or DrawPartyResult sets _resultBottom during the same Draw call, before
            // DrawToasts runs; Draw resets it to zero first.
            float y = _resultBottom > 0f ? _resultBottom + 8f : 22f;

            for (int i = 0; i < _toasts.Count; i++)
            {
                ToastEntry t = _toasts[i];
                Color c = t.Color;
                // Fades over the final 0.6 s: with 0.3 s left the alpha is 0.5.
                c.a = Mathf.Clamp01((t.Until - now) / 0.6f);
                Label(_vw / 2f - 520f, y, 1040f, 22f, t.Text, 16f, c, TextAlignmentOptions.Center);
                y += 22f;
            }
        }

        /// <summary>The screen the ghost markers are projected through: the player's
        /// first-person camera, else any camera.</summary>
        private static Camera Viewer()
        {
            // Prefers the local player's camera and falls back to Camera.main; DrawGhostMarker
            // draws nothing when the result is null.
            ENT_Player local = ENT_Player.playerObject;
            if (local != null && local.cam != null) return local.cam;
            return Camera.main;
        }

        /// <summary>
        /// Cuts to exactly max characters, the last being a dot: a 30-character name with max 24
        /// becomes 23 characters plus ".". Null or empty gives an empty string.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > max ? text.Substring(0, max - 1) + "." : text;
        }

        // ---- canvas bookkeeping ----

        public void Flash(string title, string value, Color color)
        {
            // Shown by DrawFlash for three unscaled seconds; a new call replaces the current
            // flash.
            _flashTitle = title;
            _flashValue = value;
            _flashColor = color;
            _flashUntil = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Zero counts as ahead.
        /// </summary>
        public static Color DeltaColor(int deltaMs)
        {
            // Negative means you are ahead: green. Use the same sign convention
            // the split rows use, or the number and the colour disagree.
            return deltaMs > 0 ? Behind : Ahead;
        }

        /// <summary>
        /// Destroying _root also removes every pooled label, panel and icon, the arrow and the
        /// click blocker, because all of them are its children. Clearing _root makes the next
        /// EnsureCanvas build a new canvas and empty the pools.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // _material is the copy made in FindFont, so it is destroyed here.
            if (_material != null) UnityEngine.Object.Destroy(_material);
            // The made sprites and their textures are kept from unloading, so they go here too.
            foreach (Sprite made in new[] { _speakerQuiet, _speakerLoud, _arrow != null ? _arrow.sprite : null })
                if (made != null) { UnityEngine.Object.Destroy(made.texture); UnityEngine.Object.Destroy(made); }
            _speakerQuiet = _speakerLoud = null;
            _root = null;
        }

        /// <summary>
        /// Per-frame entry. Pooled elements are handed out in draw order, and End runs in finally,
        /// so an early return (as in chat-only mode) or an exception still hides whatever this
        /// frame did not draw.
        /// </summary>
        public void Draw(RaceSession s, ChatBox chat, ClientStatus client, bool linkUp, bool inMenu, string mismatch)
        {
            if (!EnsureCanvas()) return;
            Begin();
            try
            {
                if (_chatOnly)
                {
                    DrawChat(chat);
                    return;
                }

                // The character fault notice is hidden while you are in the menu.
                bool fault = PlayerCheck.Fault != null && !inMenu;
                // Counts the red notices at the top so ResultTop can place the result panel under
                // them; each notice is 58 units tall.
                _topNotices = (mismatch != null ? 1 : 0) + (fault ? 1 : 0);
                _resultBottom = 0f;
                if (mismatch != null) DrawMismatch(mismatch);
                // When both notices show, the fault notice goes below the mismatch notice: 14 + 58
                // + 8 = 80.
                if (fault) DrawPlayerFault(PlayerCheck.Fault, mismatch != null ? 80f : 14f);

                if (s == null)
                {
                    if (inMenu) DrawClientStatus(linkUp, client);
                }
                else
                {
                    DrawSession(s, linkUp, inMenu);
                }
                // The voice indicator and toasts are drawn in every non-chat mode, with or without
                // a session.
                DrawVoice();
                DrawToasts();
            }
            finally
            {
                End();
            }
        }

        private void DrawMismatch(string text)
        {
            float center = _vw / 2f;
            Panel(center - 420f, 14f, 840f, 58f, new Color(0.35f, 0.02f, 0.02f, 0.85f));
            Label(center - 420f, 18f, 840f, 26f, "VERSION MISMATCH", 22f, Behind, TextAlignmentOptions.Center);
            // Strips a leading "VERSION MISMATCH" and any colons and spaces after it, so the
            // detail line does not repeat the heading.
            string detail = text.StartsWith("VERSION MISMATCH", StringComparison.Ordinal)
                ? text.Substring("VERSION MISMATCH".Length).TrimStart(':', ' ')
                : text;
            Label(center - 410f, 44f, 820f, 22f, detail, 14f, Neutral, TextAlignmentOptions.Center);
        }

        private void DrawPlayerFault(string text, float y)
        {
            float center = _vw / 2f;
            Panel(center - 420f, y, 840f, 58f, new Color(0.35f, 0.02f, 0.02f, 0.85f));
            Label(center - 420f, y + 4f, 840f, 26f, "YOUR CHARACTER DID NOT START", 22f, Behind, TextAlignmentOptions.Center);
            Label(center - 410f, y + 30f, 820f, 22f, text, 14f, Neutral, TextAlignmentOptions.Center);
        }

        private void DrawClientStatus(bool linkUp, ClientStatus client)
        {
            string text;
            if (!linkUp)
            {
                text = "WKSR is not running";
            }
            else if (client == null)
            {
                text = "WKSR is starting";
            }
            else
            {
                // The status text is cached per ClientStatus object, compared by reference, and
                // rebuilt when a different object is passed.
                if (!ReferenceEquals(_statusFor, client))
                {
                    _statusFor = client;
                    bool steam = EmbeddedClient.Vm != null && EmbeddedClient.Vm.SteamMode;
                    // The rating is left out when the view model's SteamMode flag is set, and
                    // Info, when present, replaces the phase name.
                    _statusText = "WKSR: " + client.PlayerName + (steam ? "" : " (" + client.Rating + ")") + " - "
                        + (string.IsNullOrEmpty(client.Info) ? client.Phase.ToString() : client.Info);
                }
                text = _statusText;
            }
            Label(16f, 10f, 700f, 20f, text, 14f, new Color(1f, 1f, 1f, 0.55f), TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Draws the centre content for the phase, then the overlays that apply across phases in a
        /// fixed order. While spectating, the spectate panel and the events feed replace the
        /// spectator count.
        /// </summary>
        private void DrawSession(RaceSession s, bool linkUp, bool inMenu)
        {
            float center = _vw / 2f;
            switch (s.Phase)
            {
                case RacePhase.Banning:
                    DrawBans(s, center);
                    break;
                case RacePhase.Starting:
                    Panel(center - 290f, 56f, 580f, 70f, new Color(0f, 0f, 0f, 0.5f));
                    Label(center - 290f, 62f, 580f, 30f, s.MatchLabel(true), 22f, Neutral, TextAlignmentOptions.Center);
                    string hint;
                    // Three hints: a practice run already begun can be restarted, and a match run
                    // begun after leaving the match world cannot. Before any attempt, the key
                    // either starts the run or, outside the menu, must be pressed twice to join.
                    if (s.Practice && s.AttemptBegun)
                        hint = "Press " + RaceConfig.JoinKey.Value + " for a fresh run";
                    else if (!s.Practice && s.AttemptBegun)
                        hint = "You left the match world. Restarts are off in matches: " + RaceConfig.ForfeitKey.Value + " twice forfeits";
                    else
                        hint = inMenu
                            ? "Press " + RaceConfig.JoinKey.Value + " to start your run"
                            : "Press " + RaceConfig.JoinKey.Value + " twice to leave this run and join the match";
                    Label(center - 290f, 94f, 580f, 24f, hint, 15f, Warning, TextAlignmentOptions.Center);
                    break;
                case RacePhase.Loading:
                    Label(center - 400f, _vh * 0.4f, 800f, 36f, "LOADING MATCH WORLD...", 26f, Neutral, TextAlignmentOptions.Center);
                    break;
                case RacePhase.Waiting:
                    if (s.ReadySeconds > 0)
                    {
                        DrawReadyCheck(s, center);
                    }
                    else
                    {
                        Label(center - 500f, _vh * 0.36f, 1000f, 40f, "GET READY", 28f, Neutral, TextAlignmentOptions.Center);
                        Label(center - 500f, _vh * 0.36f + 42f, 1000f, 24f, "Your world is loaded. The run starts in a moment.", 15f, new Color(1f, 1f, 1f, 0.7f), TextAlignmentOptions.Center);
                    }
                    break;
                case RacePhase.Countdown:
                    if (!s.Held)
                    {
                        // Whole seconds left before the start, rounded up and never below 1:
                        // RaceMs -2300 shows 3, and -800 shows 1.
                        int count = Mathf.Max(1, Mathf.CeilToInt(-s.RaceMs / 1000f));
                        Label(center - 150f, _vh * 0.3f, 300f, 120f, count.ToString(), 100f, Warning, TextAlignmentOptions.Center);
                        Label(center - 300f, _vh * 0.3f + 116f, 600f, 30f, "GET READY", 22f, Neutral, TextAlignmentOptions.Center);
                    }
                    break;
            }

            // Splits and the flash appear only while racing or after, and not while you are
            // spectating someone.
            if (s.Phase == RacePhase.Racing || s.Phase == RacePhase.Finished || s.Phase == RacePhase.Done)
            {
                if (Spectating == null)
                {
                    // Splits always show on the final Done screen; otherwise they show only when
                    // enabled in the config.
                    if (RaceConfig.ShowSplits.Value || s.Phase == RacePhase.Done) DrawSplits(s);
                    DrawFlash(center);
                }
            }
            // The result panel is drawn here, before DrawToasts, so _resultBottom is already set
            // when the toasts are placed.
            if (s.Phase == RacePhase.Done && !s.ResultClosed) DrawResult(s, center);
            if ((s.AfterWin || s.LastStanding) && s.Phase == RacePhase.Racing) DrawWinPrompt(s, center);
            if (s.Held && s.IsActive) DrawPause(s, center);
            DrawGhostMarkers(s);
            DrawBanners(s, linkUp, center);
            DrawFooter(s);

            if (Spectating != null)
            {
                DrawSpectating(s, Spectating, center);
                DrawFeed();
                return;
            }
            // While spectating, DrawSpectating draws this count itself and returns before this
            // point.
            if (Spectators > 0) DrawSpectatorCount();
        }

        private void DrawSpectating(RaceSession s, Spectator spectator, float center)
        {
            float x = center - 320f;
            float y = _vh - 150f;
            Panel(x, y, 640f, 92f, new Color(0f, 0f, 0f, 0.45f));
            Rival watched = spectator.Watched;
            // The time and state suffixes stay blank until the watched rival has data.
            string time = watched != null && watched.Last != null ? "   " + RaceFormat.Time(watched.Last.RaceTimeMs, 1) : "";
            string state = watched == null ? "" : watched.Finished ? "   FINISHED" : watched.IsOut ? "   OUT" : "";
            Label(x, y + 4f, 640f, 30f, "SPECTATING  " + Shorten(spectator.WatchedName, 24).ToUpperInvariant() + time + state, 22f, Warning, TextAlignmentOptions.Center);
            // The mouse-look and zoom help applies only in third person.
            string help = "LEFT / RIGHT CLICK: NEXT / PREVIOUS PLAYER     [" + RaceConfig.SpectateViewKey.Value + "] "
                + (spectator.FirstPerson ? "THIRD PERSON" : "FIRST PERSON")
                + (spectator.FirstPerson ? "" : "     MOUSE: LOOK AROUND   WHEEL: ZOOM");
            Label(x, y + 36f, 640f, 22f, help, 13f, new Color(1f, 1f, 1f, 0.85f), TextAlignmentOptions.Center);
            Label(x, y + 60f, 640f, 22f, "Not 100% accurate: built from the players' positions, in your own copy of their world.", 12f, Dim, TextAlignmentOptions.Center);
            if (Spectators > 0) DrawSpectatorCount();
        }

        private void DrawSpectatorCount()
        {
            Label(_vw - 236f, 12f, 220f, 22f, "SPECTATORS  " + Spectators, 15f, new Color(1f, 1f, 1f, 0.7f), TextAlignmentOptions.Right);
        }

        private void DrawReadyCheck(RaceSession s, float center)
        {
            float top = _vh * 0.3f;
            MatchRoster roster = s.Roster;
            // Shown as ready once either the pressed flag or the confirmed flag is set.
            bool ready = s.ReadyPressed || s.ReadyConfirmed;
            // -1 means there is no deadline yet; the status line then reports loading progress
            // instead of a countdown.
            int secondsLeft = s.ReadyDeadline >= 0f ? Mathf.Max(0, Mathf.CeilToInt(s.ReadyDeadline - Time.unscaledTime)) : -1;
            int total = roster != null ? roster.Racers.Count : s.PlayerCount;
            int readyCount = 0;
            int loadedCount = 0;
            if (roster != null)
            {
                foreach (RosterEntry entry in roster.Racers)
                {
                    if (entry.Status == RacerStatus.Ready) readyCount++;
                    // Ready racers count as loaded too, so loadedCount is never below readyCount.
                    if (entry.Status == RacerStatus.Ready || entry.Status == RacerStatus.Loaded) loadedCount++;
                }
            }
            // At most 15 roster rows; the panel is 132 units plus 21 per row, so 4 racers give
            // 216.
            int shown = roster != null ? Mathf.Min(roster.Racers.Count, 15) : 0;
            float height = 132f + shown * 21f;
            Panel(center - 330f, top, 660f, height, new Color(0f, 0f, 0f, 0.6f));
            Label(center - 330f, top + 10f, 660f, 40f, ready ? "READY" : "PRESS " + RaceConfig.JoinKey.Value + " WHEN READY", 32f, ready ? Ahead : Warning, TextAlignmentOptions.Center);

            string status;
            if (secondsLeft >= 0)
                status = readyCount + " of " + total + " ready.  " + secondsLeft + " s left" + (s.Party ? " (then the match starts anyway)" : "");
            else
                status = "Waiting for every game to load (" + loadedCount + " of " + total + ")...";
            Label(center - 330f, top + 54f, 660f, 24f, status, 17f, Neutral, TextAlignmentOptions.Center);
            Label(center - 330f, top + 80f, 660f, 22f, s.MatchLabel(false) + "  -  " + RulesText.Describe(s.Rules), 14f, Dim, TextAlignmentOptions.Center);
            if (roster == null) return;

            float y = top + 112f;
            for (int i = 0; i < shown; i++)
            {
                RosterEntry entry = roster.Racers[i];
                // Your own row is found by comparing racer ids.
                string name = entry.Racer == s.YourRacer ? entry.Name + " (you)" : entry.Name;
                string state;
                Color color;
                switch (entry.Status)
                {
                    case RacerStatus.Ready:
                        state = "READY";
                        color = Ahead;
                        break;
                    case RacerStatus.Loaded:
                        state = "LOADED";
                        color = Warning;
                        break;
                    case RacerStatus.Loading:
                        state = "LOADING";
                        color = Dim;
                        break;
                    // Any status other than ready, loaded or loading is shown as LEFT.
                    default:
                        state = "LEFT";
                        color = Behind;
                        break;
                }
                Label(center - 250f, y, 340f, 21f, Shorten(name, 28), 15f, Neutral, TextAlignmentOptions.Left);
                Label(center + 90f, y, 160f, 21f, state, 15f, color, TextAlignmentOptions.Right);
                y += 21f;
            }
        }

        private void DrawBans(RaceSession s, float center)
        {
            float x = center - 310f;
            float top = _vh * 0.18f;
            BanState bans = s.Bans;
            // The panel height keeps room for at least one row for the waiting message: an empty
            // pool gives 148, and five artifacts give 268.
            int count = bans != null ? bans.Pool.Count : 0;
            float height = 118f + Mathf.Max(1, count) * 30f;
            Panel(x, top, 620f, height, new Color(0f, 0f, 0f, 0.93f));
            Label(x, top + 12f, 620f, 34f, "ARTIFACT BANS", 28f, Neutral, TextAlignmentOptions.Center);
            Label(x, top + 46f, 620f, 22f, s.MatchLabel(false), 15f, Dim, TextAlignmentOptions.Center);
            float listTop = top + 78f;
            if (count == 0)
            {
                Label(x, listTop, 620f, 30f, bans != null && bans.Done ? "Nothing to ban." : "Waiting for both games to be ready...", 18f, Neutral, TextAlignmentOptions.Center);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                string item = bans.Pool[i];
                // Banned and BannedBy are read as parallel lists: the item's index in Banned picks
                // who banned it.
                int banned = bans.Banned.IndexOf(item);
                float rowY = listTop + i * 30f;
                // The cursor highlight shows only while it is your turn, your pick is not yet sent
                // and the row is still open.
                if (bans.YourTurn && !s.BanPickSent && banned < 0 && i == s.BanCursor)
                    Panel(x + 20f, rowY, 580f, 28f, CurrentRow);
                // Only the first nine rows get number keys 1-9.
                string key = i < 9 ? (i + 1).ToString() : " ";
                Label(x + 34f, rowY + 2f, 30f, 30f, key, 18f, banned < 0 ? Warning : Dim, TextAlignmentOptions.Left);
                Label(x + 70f, rowY + 2f, 300f, 30f, ArtifactBans.Label(item), 19f, banned < 0 ? Neutral : Dim, TextAlignmentOptions.Left);
                if (banned >= 0)
                    Label(x + 330f, rowY + 2f, 260f, 30f, "BANNED BY " + bans.BannedBy[banned].ToUpperInvariant(), 15f, Behind, TextAlignmentOptions.Right);
            }

            float footY = listTop + count * 30f + 8f;
            // Counts down locally from the received SecondsLeft, using the time since the ban
            // state arrived: 30 s received 12.4 s ago shows 30 - 12 = 18.
            int secondsLeft = Mathf.Max(0, bans.SecondsLeft - Mathf.FloorToInt(Time.unscaledTime - s.BansReceivedAt));
            string text;
            Color color = Neutral;
            if (bans.Done)
            {
                text = "Bans done. Loading the match...";
            }
            else if (bans.YourTurn && s.BanPickSent)
            {
                text = "Sending your ban...";
            }
            else if (bans.YourTurn)
            {
                text = "YOUR BAN: press 1-" + Mathf.Min(count, 9) + " (or Up/Down + Enter). 0 = no ban.  " + secondsLeft + " s";
                color = Warning;
            }
            else if (bans.TurnName.Length > 0)
            {
                text = "Waiting for " + bans.TurnName + " to ban...  " + secondsLeft + " s";
            }
            else
            {
                text = "Waiting for both games to be ready...";
            }
            Label(x, footY, 620f, 24f, text, 16f, color, TextAlignmentOptions.Center);
        }

        private void DrawSplits(RaceSession s)
        {
            // A right-hand column 340 units wide, 22 units from the right edge.
            float x = _vw - 340f - 22f;
            float y = 130f;
            // A negative race time during the countdown is treated as zero when compared with the
            // opponent.
            int raceMs = Math.Max(0, s.RaceMs);

            if (s.Party)
            {
                y = DrawPosition(s, x, y, 340f);
            }
            else
            {
                Color headerColor = s.OpponentFinished ? Behind : Dim;
                // Folds the header's number and flag inputs into one long, so the Memo can check
                // them together with the opponent name and practice-best text. The header string
                // is rebuilt when the key or either reference differs from last time.
                long key = (long)s.OpponentRating << 34
                    ^ (long)(s.OpponentFinished ? s.OpponentFinishMs + 1 : 0) << 3
                    ^ (s.Practice ? 4 : 0)
                    ^ (s.Ranked ? 2 : 0)
                    ^ (s.PracticeBestMs >= 0 ? 1 : 0)
                    ^ (s.RankedSolo ? 1L << 62 : 0L)
                    ^ (long)s.Segment << 54;
                if (!_header.Is(s.OpponentName, s.PracticeBestText, key))
                {
                    string header;
                    // Practice headers depend on ranked solo, segment and whether a best time
                    // exists; a finished opponent then overrides any header with their finish
                    // time.
                    if (s.Practice)
                    {
                        if (s.RankedSolo)
                            header = s.Segment != 0 ? s.SegmentLabel : "RANKED SOLO";
                        else if (s.PracticeBestMs < 0 && s.Segment != 0)
                            header = s.SegmentLabel + ", UNRANKED";
                        else if (s.PracticeBestMs >= 0)
                            header = (s.GhostIsMine ? "VS YOUR BEST " : "VS " + s.OpponentName.ToUpperInvariant() + " ") + s.PracticeBestText;
                        else
                            header = "UNRANKED";
                    }
                    else
                    {
                        header = "VS " + s.OpponentName.ToUpperInvariant() + "  " + s.OpponentRating + (s.Ranked ? "" : "  FRIENDLY");
                    }
                    if (s.OpponentFinished)
                        header = s.OpponentName.ToUpperInvariant() + " FINISHED " + RaceFormat.Time(s.OpponentFinishMs, 2);
                    _header.Set(s.OpponentName, s.PracticeBestText, key, header);
                }
                Label(x, y, 340f, 20f, _header.Text, 13f, headerColor, TextAlignmentOptions.Left);
                y += 18f;
                SplitRecord latest = s.Compare != null ? s.Compare.Latest() : null;
                // The opponent's latest level is shown under the header only before they finish
                // and after their first split.
                if (!s.OpponentFinished && latest != null && latest.Index > 0)
                    Label(x, y, 340f, 18f, Labels.At(latest.Level), 12f, Dim, TextAlignmentOptions.Left);
                y += 20f;
            }

            int count = s.MySplits.Count;
            int rows = s.Party ? 1 : RaceConfig.SplitRows.Value;
            int upcoming = s.Party ? 1 : RaceConfig.UpcomingSplits.Value;
            // Shows the last rows splits but never index 0: with 6 splits and 3 rows, indexes 3, 4
            // and 5 are shown. Party races show one row.
            int first = Math.Max(1, count - rows);

            // The delta just before the first shown row, so its colour can tell gaining from losing.
            int previousDelta = int.MinValue;
            // Seeds previousDelta from the split just above the shown window, so the first visible
            // row can still be coloured as gaining or losing.
            if (first > 1)
            {
                SplitRecord mine = s.FindMySplit(first - 1);
                SplitRecord theirs = mine != null ? s.FindOpponentAt(mine.Key) : null;
                if (mine != null && theirs != null) previousDelta = mine.TimeMs - theirs.TimeMs;
            }

            int lastDelta = int.MinValue;
            for (int i = first; i < count; i++)
            {
                SplitRecord mine = s.MySplits[i];
                SplitRecord theirs = s.FindOpponentAt(mine.Key);
                Label(x + 6f, y, 180f, 23f, Labels.Short(mine.Level), 16f, Neutral, TextAlignmentOptions.Left);
                if (theirs != null)
                {
                    // A positive delta means you reached this split later than the opponent.
                    int delta = mine.TimeMs - theirs.TimeMs;
                    Label(x + 180f, y, 80f, 23f, DeltaText(delta), 16f, GapColor(delta, previousDelta), TextAlignmentOptions.Right);
                    // A split with no opponent time leaves previousDelta unchanged, so the next
                    // comparison uses the last known gap.
                    previousDelta = delta;
                    lastDelta = delta;
                }
                Label(x + 260f, y, 74f, 23f, TimeText(mine.TimeMs), 16f, Neutral, TextAlignmentOptions.Right);
                y += 23f;
            }

            int behindNow = int.MinValue;
            if (s.Phase == RacePhase.Racing)
            {
                // The row for the level being run shows the opponent's time there and, once your
                // clock passes it, how far behind you already are.
                string next = GameBridge.LevelNameAhead(1);
                SplitRecord theirs = string.IsNullOrEmpty(next) ? null : s.FindOpponentAt(s.NextKey(next));
                Panel(x, y, 340f, 23f, CurrentRow);
                Label(x + 6f, y, 180f, 23f, Labels.Short(next), 16f, Color.white, TextAlignmentOptions.Left);
                // behindNow is set only while unpaused and past the opponent's split: a raceMs of
                // 65400 against 63000 gives a 2400 ms gap in red.
                if (theirs != null && raceMs > theirs.TimeMs && !s.Held)
                {
                    behindNow = raceMs - theirs.TimeMs;
                    Label(x + 180f, y, 80f, 23f, DeltaText(behindNow), 16f, BehindLosing, TextAlignmentOptions.Right);
                }
                Label(x + 260f, y, 74f, 23f, theirs != null ? TimeText(theirs.TimeMs) : "-", 16f, Dim, TextAlignmentOptions.Right);
                y += 23f;

                // Further levels ahead, up to the configured count, stopping at the first level
                // with no name.
                for (int i = 1; i <= upcoming; i++)
                {
                    string level = GameBridge.LevelNameAhead(1 + i);
                    if (string.IsNullOrEmpty(level)) break;
                    SplitRecord ahead = s.FindOpponentAt(s.NextKey(level));
                    Label(x + 6f, y, 180f, 23f, Labels.Short(level), 16f, Dim, TextAlignmentOptions.Left);
                    Label(x + 260f, y, 74f, 23f, ahead != null ? TimeText(ahead.TimeMs) : "-", 16f, Dim, TextAlignmentOptions.Right);
                    y += 23f;
                }
            }

            int clockMs;
            // Clock source: the result time on Done (EndRaceMs when no time was recorded), your
            // finish time once finished, otherwise the running race time.
            if (s.Phase == RacePhase.Done)
                clockMs = s.Result != null && s.Result.YourTimeMs >= 0 ? s.Result.YourTimeMs : s.EndRaceMs;
            else if (s.Phase == RacePhase.Finished && s.MyFinishMs >= 0)
                clockMs = s.MyFinishMs;
            else
                clockMs = raceMs;

            Color clockColor = Neutral;
            // Colour priority: amber while paused, then red if already behind at the next level,
            // then green or red by the sign of the last split's delta, otherwise neutral.
            if (s.Held) clockColor = Warning;
            else if (behindNow != int.MinValue) clockColor = BehindLosing;
            else if (lastDelta != int.MinValue) clockColor = lastDelta <= 0 ? AheadGaining : BehindLosing;

            y += 4f;
            // The clock is the only label drawn with rich set to true, because ClockText builds
            // its own size tags.
            Label(x, y, 334f, 44f, ClockText(clockMs), 38f, clockColor, TextAlignmentOptions.Right, true);
            // The attempt number shows from the second attempt on.
            if (s.Attempt > 1)
            {
                if (!_attempt.Is(null, null, s.Attempt)) _attempt.Set(null, null, s.Attempt, "ATTEMPT " + s.Attempt);
                Label(x + 6f, y + 8f, 140f, 20f, _attempt.Text, 13f, Dim, TextAlignmentOptions.Left);
            }
        }

        /// <summary>
        /// Draws the party place block, any recent gaps and the versus line, and returns the y
        /// below them.
        /// </summary>
        private float DrawPosition(RaceSession s, float x, float y, float width)
        {
            // An unknown place is keyed as -1, so switching to or from unknown rebuilds the text.
            long placeKey = _placeUnknown ? -1 : _place;
            if (!_placeText.Is(null, null, placeKey))
                _placeText.Set(null, null, placeKey, _placeUnknown ? "?" : _place > 0 ? Standings.Ordinal(_place).ToUpperInvariant() : "-");
            if (!_partyText.Is(null, null, _placeOf))
                _partyText.Set(null, null, _placeOf, "PARTY  " + _placeOf + " PLAYERS");

            // Amber when the place is unknown, green in first place.
            Color placeColor = _placeUnknown ? Warning : _place == 1 ? Ahead : Neutral;
            Label(x, y - 18f, width - 6f, 64f, _placeText.Text, 58f, placeColor, TextAlignmentOptions.Right);
            Label(x, y + 2f, width - 130f, 20f, _partyText.Text, 13f, Dim, TextAlignmentOptions.Left);
            if (_placeUnknown)
                Label(x, y + 22f, width - 130f, 18f, "SHORTCUT: PLACE UNKNOWN", 12f, Warning, TextAlignmentOptions.Left);
            y += 50f;

            float remaining = _gapsUntil - Time.unscaledTime;
            if (remaining > 0f)
            {
                float alpha = Mathf.Clamp01(remaining / 0.6f);
                foreach (Gap gap in _gaps)
                {
                    // Behind means the rival trails you, drawn green; otherwise Ms is your gap to
                    // them, green at zero or below and red above.
                    Color color = gap.Behind ? Ahead : gap.Ms <= 0 ? Ahead : Behind;
                    color.a = alpha;
                    string text = gap.Behind
                        ? Shorten(gap.Name, 20) + " BEHIND BY " + RaceFormat.Time(Math.Max(0, gap.Ms), 1)
                        : RaceFormat.Delta(gap.Ms, 1) + "  TO " + Shorten(gap.Name, 22).ToUpperInvariant();
                    Label(x, y, width - 6f, 24f, text, 18f, color, TextAlignmentOptions.Right);
                    y += 24f;
                }
            }

            if (s.Compare != null)
            {
                // Keyed on the name object alone.
                if (!_versus.Is(s.Compare.Name, null, 0L))
                    _versus.Set(s.Compare.Name, null, 0L, "SPLITS VS " + Shorten(s.Compare.Name, 20).ToUpperInvariant());
                Label(x, y, width, 18f, _versus.Text, 12f, Dim, TextAlignmentOptions.Left);
            }
            return y + 20f;
        }

        /// <summary>
        /// Gaining when the gap shrank or held since the previous split, or when there is nothing
        /// to compare with. Previous +300 ms then +120 ms is behind but gaining; previous -200 then
        /// -50 is ahead but losing.
        /// </summary>
        private static Color GapColor(int delta, int previousDelta)
        {
            bool gaining = previousDelta == int.MinValue || delta <= previousDelta;
            if (delta <= 0) return gaining ? AheadGaining : AheadLosing;
            return gaining ? BehindGaining : BehindLosing;
        }

        /// <summary>The big clock, rebuilt only when the displayed hundredths change.</summary>
        private static string ClockText(int ms)
        {
            // Negative times show as zero.
            if (ms < 0) ms = 0;
            // Rebuilt only when the hundredths change, so frames at 83456 ms and 83459 ms share
            // one string.
            if (ms / 10 == _clockFor) return _clockText;
            _clockFor = ms / 10;

            // For 83456 ms: 83 s, hundredths 45, no hours, 1 minute and 23 seconds, giving "1:23"
            // then ".45" in the smaller size. 3723450 ms gives "1:02:03" and ".45".
            int totalSeconds = ms / 1000;
            int hundredths = ms % 1000 / 10;
            int hours = totalSeconds / 3600;
            int minutes = totalSeconds / 60 % 60;
            int seconds = totalSeconds % 60;

            int n = 0;
            // Minutes are padded to two digits only when hours are shown.
            if (hours > 0)
            {
                n = Digits(ClockChars, n, hours, 1);
                ClockChars[n++] = ':';
                n = Digits(ClockChars, n, minutes, 2);
            }
            else
            {
                n = Digits(ClockChars, n, minutes, 1);
            }
            ClockChars[n++] = ':';
            n = Digits(ClockChars, n, seconds, 2);
            // The decimal point and the hundredths are wrapped in a TextMeshPro size tag at 65%.
            foreach (char ch in "<size=65%>.") ClockChars[n++] = ch;
            n = Digits(ClockChars, n, hundredths, 2);
            foreach (char ch in "</size>") ClockChars[n++] = ch;
            return _clockText = new string(ClockChars, 0, n);
        }

        /// <summary>
        /// Writes a non-negative value in decimal at buffer[at], zero-padded to minDigits, and
        /// returns the index just after it: 7 with minDigits 2 writes "07" and returns at + 2.
        /// </summary>
        private static int Digits(char[] buffer, int at, int value, int minDigits)
        {
            int length = 1;
            // Counts the digits: 1 for 0-9, 2 for 10-99, and so on.
            for (int rest = value; rest >= 10; rest /= 10) length++;
            if (length < minDigits) length = minDigits;
            for (int i = length - 1; i >= 0; i--)
            {
                // Fills the digits from the rightmost one leftward.
                buffer[at + i] = (char)('0' + value % 10);
                value /= 10;
            }
            return at + length;
        }

        private static string TimeText(int ms)
        {
            // Keyed by whole seconds, so every ms value within one second reuses the text made for
            // the first of them.
            long key = Math.Max(0, ms) / 1000;
            string text;
            if (TimeTexts.TryGetValue(key, out text)) return text;
            // The cache is cleared all at once when full, not trimmed.
            if (TimeTexts.Count > 2000) TimeTexts.Clear();
            return TimeTexts[key] = RaceFormat.Time(ms, 0);
        }

        private static string DeltaText(int ms)
        {
            long tenths = Math.Abs((long)ms) / 100L;
            // Negative deltas map to -tenths - 1, so they never share a key with positive ones:
            // -50 ms gets -1 while +50 ms gets 0, and -250 ms gets -3 while +250 ms gets 2.
            long key = ms < 0 ? -tenths - 1L : tenths;
            string text;
            if (DeltaTexts.TryGetValue(key, out text)) return text;
            if (DeltaTexts.Count > 4000) DeltaTexts.Clear();
            return DeltaTexts[key] = RaceFormat.Delta(ms, 1);
        }

        /// <summary>
        /// The title and the value share one fade over the last 0.6 s of the three-second flash.
        /// </summary>
        private void DrawFlash(float center)
        {
            float remaining = _flashUntil - Time.unscaledTime;
            if (remaining <= 0f) return;
            float alpha = Mathf.Clamp01(remaining / 0.6f);
            Color titleColor = Neutral;
            titleColor.a = alpha;
            Color valueColor = _flashColor;
            valueColor.a = alpha;
            Label(center - 400f, _vh * 0.6f, 800f, 26f, _flashTitle, 18f, titleColor, TextAlignmentOptions.Center);
            Label(center - 400f, _vh * 0.6f + 26f, 800f, 50f, _flashValue, 40f, valueColor, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Shown while racing after an opponent's death or as the last one standing, until
        /// PromptUntil, fading over its last two seconds.
        /// </summary>
        private void DrawWinPrompt(RaceSession s, float center)
        {
            float remaining = s.PromptUntil - Time.unscaledTime;
            if (remaining <= 0f) return;
            float alpha = Mathf.Clamp01(remaining / 2f);
            float x = center - 280f;
            float y = 96f;
            Color border = new Color(1f, 0.85f, 0.45f, 0.85f * alpha);
            Panel(x, y, 560f, 70f, new Color(0f, 0f, 0f, 0.35f * alpha));
            // Four 2-unit panels form the border around the backdrop.
            Panel(x, y, 560f, 2f, border);
            Panel(x, y + 70f - 2f, 560f, 2f, border);
            Panel(x, y, 2f, 70f, border);
            Panel(x + 560f - 2f, y, 2f, 70f, border);
            string title = s.LastStanding ? "YOU ARE THE LAST ONE STANDING" : "YOUR OPPONENT DIED - YOU WIN";
            Label(x, y + 8f, 560f, 26f, title, 20f, new Color(1f, 0.85f, 0.45f, alpha), TextAlignmentOptions.Center);
            string keys = "[" + KeyNames.Name((int)RaceConfig.KeepRunningKey.Value) + "] KEEP RUNNING        ["
                + KeyNames.Name((int)RaceConfig.EndRunKey.Value) + "] END RUN";
            Label(x, y + 38f, 560f, 22f, keys, 15f, new Color(1f, 1f, 1f, 0.9f * alpha), TextAlignmentOptions.Center);
        }

        private void DrawResult(RaceSession s, float center)
        {
            MatchResult result = s.Result;
            if (result == null) return;
            // Party results get their own panel unless the match was aborted, which uses this duel
            // layout.
            if (s.Party && result.Outcome != MatchOutcome.Aborted)
            {
                DrawPartyResult(s, result, center);
                return;
            }

            string title;
            Color titleColor;
            switch (result.Outcome)
            {
                case MatchOutcome.Win:
                    // In practice, a win reads "NEW BEST" only when the reason text starts with
                    // "New best".
                    title = !s.Practice ? "VICTORY" : result.Reason.StartsWith("New best", StringComparison.Ordinal) ? "NEW BEST" : "FINISHED";
                    titleColor = Ahead;
                    break;
                case MatchOutcome.Loss:
                    title = !s.Practice ? "DEFEAT" : result.End == MatchEnd.Death ? "DIED" : "NOT COUNTED";
                    titleColor = Behind;
                    break;
                default:
                    title = s.Practice ? "RUN ENDED" : "MATCH ABORTED";
                    titleColor = Warning;
                    break;
            }

            float x = center - 220f;
            float top = ResultTop;
            float width = 440f;
            List<string> reason = WrapChat(result.Reason ?? "", 50);
            string yourTime = result.YourTimeMs >= 0 ? RaceFormat.Time(result.YourTimeMs, 2) : "-";
            string theirTime = result.OpponentTimeMs >= 0 ? RaceFormat.Time(result.OpponentTimeMs, 2) : "-";
            // The opponent line shows in every match, but in practice only when a best time
            // exists.
            bool showOpponent = !s.Practice || result.OpponentTimeMs >= 0;
            string opponentLine = !s.Practice ? Shorten(s.OpponentName, 30) + " " + theirTime : "Best " + theirTime;

            string ratingLine;
            Color ratingColor = Dim;
            if (s.Practice)
            {
                ratingLine = !s.RankedSolo
                    ? "Unranked run: nothing is uploaded"
                    : s.Segment != 0
                        ? "Segment run: your best time counts for its leaderboard"
                        : "Ranked solo: your best finished time counts";
            }
            else if (result.Outcome == MatchOutcome.Aborted)
            {
                ratingLine = null;
            }
            else if (!s.Ranked)
            {
                ratingLine = "Friendly match: no rating change";
            }
            else
            {
                // Rating change with its sign: 1500 to 1488 gives "(-12)" in red, and 1500 to 1512
                // gives "(+12)" in green.
                int change = result.NewRating - result.OldRating;
                ratingLine = "Rating " + result.OldRating + " > " + result.NewRating + "  (" + (change >= 0 ? "+" : "") + change + ")";
                ratingColor = change >= 0 ? Ahead : Behind;
            }

            int closesIn = Mathf.Max(0, Mathf.CeilToInt(s.DoneUntil - Time.unscaledTime));
            string next = s.Practice
                ? "Press " + RaceConfig.JoinKey.Value + " (or your restart bind) for a fresh run."
                : "For another match: WKSR, in the pause menu or the main menu.";

            // The height adds up the rows drawn below: title 62, 20 per reason row, 8, 24 for your
            // time plus 24 more with the opponent, 26 with a rating line, 6, then 36 for the two
            // footer lines and 8. Two reason rows with opponent and rating give 234.
            float height = 62 + reason.Count * 20 + 8 + (showOpponent ? 48 : 24) + (ratingLine != null ? 26 : 0) + 6 + 36 + 8;
            Panel(x, top, width, height, new Color(0f, 0f, 0f, 0.88f));
            // Lets DrawToasts start below this panel.
            _resultBottom = top + height;
            Label(x, top + 10f, width, 48f, title, 42f, titleColor, TextAlignmentOptions.Center);

            float y = top + 62f;
            foreach (string row in reason)
            {
                Label(x + 12f, y, width - 24f, 20f, row, 15f, new Color(1f, 1f, 1f, 0.8f), TextAlignmentOptions.Center);
                y += 20f;
            }
            y += 8f;
            Label(x, y, width, 24f, "You " + yourTime, 18f, Neutral, TextAlignmentOptions.Center);
            y += 24f;
            if (showOpponent)
            {
                Label(x, y, width, 24f, opponentLine, 18f, Neutral, TextAlignmentOptions.Center);
                y += 24f;
            }
            if (ratingLine != null)
            {
                Label(x, y + 4f, width, 22f, ratingLine, 16f, ratingColor, TextAlignmentOptions.Center);
                y += 26f;
            }
            y += 6f;
            Label(x, y, width, 18f, next, 13f, new Color(1f, 1f, 1f, 0.55f), TextAlignmentOptions.Center);
            Label(x, y + 18f, width, 18f, "This closes in " + closesIn + " s.", 13f, new Color(1f, 1f, 1f, 0.55f), TextAlignmentOptions.Center);
        }

        /// <summary>Where the result panel starts: below any notices at the top.</summary>
        private float ResultTop
        {
            // Each notice takes 66 units: one notice puts the panel at 80 and two at 146, just
            // under notices at 14 and 80 that are 58 tall.
            get { return _topNotices > 0 ? 14 + _topNotices * 66 : 14; }
        }

        private void DrawPartyResult(RaceSession s, MatchResult r, float center)
        {
            // Up to 15 standings; the panel is 150 units plus 23 per row.
            int shown = Mathf.Min(r.Standings.Count, 15);
            float x = center - 320f;
            float top = ResultTop;
            float width = 640f;
            Panel(x, top, width, 150 + shown * 23, new Color(0f, 0f, 0f, 0.88f));
            _resultBottom = top + 150f + shown * 23;

            // First place gets its own title; other places read as the place out of the number of
            // standings.
            string title = r.Place == 1 ? "1ST PLACE!" : Standings.Ordinal(r.Place).ToUpperInvariant() + " OF " + r.Standings.Count;
            Label(x, top + 10f, width, 48f, title, 42f, r.Place == 1 ? Ahead : r.Place <= 3 ? Warning : Neutral, TextAlignmentOptions.Center);
            Label(x + 16f, top + 62f, width - 32f, 22f, r.Reason, 14f, new Color(1f, 1f, 1f, 0.8f), TextAlignmentOptions.Center);

            float y = top + 94f;
            for (int i = 0; i < shown; i++)
            {
                Standing standing = r.Standings[i];
                // Your own standing is highlighted by racer id.
                if (standing.Racer == s.YourRacer) Panel(x + 20f, y, width - 40f, 22f, CurrentRow);
                string detail;
                switch (standing.Status)
                {
                    case RacerStatus.Finished:
                        detail = RaceFormat.Time(standing.TimeMs, 1);
                        break;
                    case RacerStatus.Out:
                        detail = (string.IsNullOrEmpty(standing.Note) ? "OUT" : Shorten(standing.Note, 26)) + "  " + standing.Levels + " LV";
                        break;
                    case RacerStatus.Left:
                        detail = "LEFT  " + standing.Levels + " LV";
                        break;
                    default:
                        detail = "DNF  " + standing.Levels + " LV";
                        break;
                }
                Label(x + 30f, y, 60f, 22f, Standings.Ordinal(standing.Place), 16f, standing.Place == 1 ? Ahead : Neutral, TextAlignmentOptions.Left);
                Label(x + 90f, y, 300f, 22f, Shorten(standing.Name, 26), 16f, Neutral, TextAlignmentOptions.Left);
                Label(x + 330f, y, width - 360f, 22f, detail, 16f, Dim, TextAlignmentOptions.Right);
                y += 23f;
            }

            int closesIn = Mathf.Max(0, Mathf.CeilToInt(s.DoneUntil - Time.unscaledTime));
            Label(x, y + 10f, width, 20f, "Party match: no rating change. Back to the lobby in WKSR for a rematch. This closes in " + closesIn + " s.", 13f, new Color(1f, 1f, 1f, 0.55f), TextAlignmentOptions.Center);
        }

        private void DrawPause(RaceSession s, float center)
        {
            float x = center - 290f;
            float y = _vh * 0.32f;
            float width = 580f;
            Panel(x, y, width, 128f, new Color(0f, 0f, 0f, 0.55f));
            if (s.ResumePending)
            {
                // Whole seconds until the resume, rounded up and never below 1.
                int count = Mathf.Max(1, Mathf.CeilToInt(s.MsUntilResume / 1000f));
                Label(x, y + 10f, width, 40f, "RESUMING", 32f, Ahead, TextAlignmentOptions.Center);
                Label(x, y + 52f, width, 66f, count.ToString(), 58f, Warning, TextAlignmentOptions.Center);
                return;
            }
            Label(x, y + 10f, width, 40f, "MATCH PAUSED", 32f, Warning, TextAlignmentOptions.Center);
            Label(x + 16f, y + 56f, width - 32f, 26f, s.HoldReason, 18f, Neutral, TextAlignmentOptions.Center);
            // Seconds before the hold deadline; once this reaches zero, the panel shows that it is
            // waiting for the server instead.
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(s.HoldDeadline - Time.unscaledTime));
            string text = secondsLeft > 0
                ? "The match clock is stopped. Not back within " + secondsLeft + " s counts as a forfeit."
                : "Time is up. Waiting for the server's decision...";
            Label(x + 16f, y + 92f, width - 32f, 22f, text, 14f, new Color(1f, 1f, 1f, 0.75f), TextAlignmentOptions.Center);
        }

        private void DrawGhostMarkers(RaceSession s)
        {
            // No markers during the countdown, after the race or while the match is held.
            if (s.Phase != RacePhase.Racing || s.Held) return;
            // Smaller labels when there are more than eight players.
            float size = s.PlayerCount > 8 ? 8.400001f : 14f;
            foreach (Rival rival in s.Rivals.Values)
            {
                // Arrows for off-screen rivals are drawn only outside party races.
                if (rival.Ghost.Visible) DrawGhostMarker(rival, !s.Party, size, Talking(rival.Racer));
            }
        }

        private void DrawGhostMarker(Rival rival, bool arrow, float size, bool talking)
        {
            Ghost ghost = rival.Ghost;
            Camera cam = Viewer();
            if (cam == null) return;

            // The label anchors 0.45 above the ghost's eye, while distance and rise are measured
            // from the eye itself.
            Vector3 head = ghost.EyeWorld + Vector3.up * 0.45f;
            Vector3 screen = cam.WorldToScreenPoint(head);
            float distance = Vector3.Distance(cam.transform.position, ghost.EyeWorld);
            float rise = ghost.EyeWorld.y - cam.transform.position.y;
            int metres = Mathf.RoundToInt(distance);
            int riseMetres = Mathf.RoundToInt(rise);
            // Marker text is cached on the rival and rebuilt only when the rounded distance or
            // rise changes or the name object is replaced, e.g. "Alex  42 m, 3 m above".
            if (rival.MarkerText == null || rival.MarkerMetres != metres || rival.MarkerRise != riseMetres || !ReferenceEquals(rival.MarkerName, rival.Name))
            {
                rival.MarkerMetres = metres;
                rival.MarkerRise = riseMetres;
                rival.MarkerName = rival.Name;
                rival.MarkerText = rival.Name + "  " + metres + " m"
                    + (riseMetres != 0 ? ", " + Mathf.Abs(riseMetres) + " m " + (riseMetres > 0 ? "above" : "below") : "");
            }
            string text = rival.MarkerText;
            Color color = talking ? SpeakerLit : new Color(0.7f, 0.9f, 1f, 0.95f);

            // Converts screen pixels to virtual units and flips y, because WorldToScreenPoint
            // measures y up from the bottom. On a 1440-pixel-tall screen with a 1080 virtual
            // height, pixel y 1000 becomes (1440 - 1000) * 0.75 = 330.
            float scale = _vh / Screen.height;
            float sx = screen.x * scale;
            float sy = (Screen.height - screen.y) * scale;
            // On screen means in front of the camera and at least 30 units inside every edge.
            bool onScreen = screen.z > 0f && sx > 30f && sx < _vw - 30f && sy > 30f && sy < _vh - 30f;
            if (onScreen)
            {
                Label(sx - 200f, sy - 22f, 400f, 20f, text, size, color, TextAlignmentOptions.Center);
                if (talking)
                {
                    float icon = size >= 14f ? 26f : 18f;
                    // The speaker icon sits just above the name label.
                    Speaker(sx - icon / 2f, sy - 24f - icon, icon, true);
                }
                return;
            }
            if (!arrow) return;

            // Off screen: an arrow at the edge pointing towards the rival.
            Vector2 dir = new Vector2(sx - _vw / 2f, sy - _vh / 2f);
            // A point behind the camera projects mirrored, so the direction is flipped to point
            // the right way.
            if (screen.z < 0f) dir = -dir;
            // A point almost exactly at the centre has no usable direction, so straight down is
            // used.
            if (dir.sqrMagnitude < 1f) dir = Vector2.down;
            dir.Normalize();
            // Places the arrow on an ellipse: horizontally up to 50 units from the side edges,
            // vertically only as far from the centre as half the shorter side minus 50.
            Vector2 at = new Vector2(_vw / 2f + dir.x * (_vw / 2f - 50f), _vh / 2f + dir.y * (Mathf.Min(_vw, _vh) / 2f - 50f));
            Arrow(at, dir, 28f, color);
            Label(at.x - 150f, at.y + 18f, 300f, 20f, text, 13f, color, TextAlignmentOptions.Center);
        }

        private void DrawBanners(RaceSession s, bool linkUp, float center)
        {
            // Banners stack upward from 86 units above the bottom, 24 units per line.
            float y = _vh - 86f;
            if (s.Cheated && s.IsActive)
            {
                Label(center - 600f, y, 1200f, 22f, "CHEATS DETECTED - THIS RUN WILL BE DISQUALIFIED", 16f, Behind, TextAlignmentOptions.Center);
                y -= 24f;
            }
            if (HookHealth.Count > 0)
            {
                Label(center - 600f, y, 1200f, 22f, HookHealth.Summary(), 14f, Behind, TextAlignmentOptions.Center);
                y -= 24f;
            }
            if (!linkUp && s.IsActive && !s.Held)
                Label(center - 600f, y, 1200f, 22f, "LOST CONNECTION TO WKSR", 15f, Behind, TextAlignmentOptions.Center);
        }

        private void DrawFooter(RaceSession s)
        {
            // The key help line is hidden on the result screen, while any chat is open and while
            // spectating.
            if (s.Phase == RacePhase.Done || ChatBox.AnyOpen || Spectating != null || s.Spectating) return;
            // The join key's label depends on the phase: ready during a ready check, restart in
            // practice, start otherwise.
            string join = s.Phase == RacePhase.Waiting && s.ReadySeconds > 0 ? " ready   " : s.Practice ? " restart   " : " start   ";
            string text = RaceConfig.JoinKey.Value + join
                + RaceConfig.ForfeitKey.Value + " x2 forfeit   "
                + RaceConfig.SplitsKey.Value + " splits   "
                + RaceConfig.GhostKey.Value + " ghost   "
                + RaceConfig.ChatKey.Value + " chat";
            Label(46f, _vh - 26f, 900f, 18f, text, 12f, new Color(1f, 1f, 1f, 0.35f), TextAlignmentOptions.Left);
        }

        private void DrawVoice()
        {
            VoiceActivity voice = _voice;
            if (voice == null || !voice.On) return;
            // Your own icon, lit while you are speaking.
            Speaker(14f, _vh - 36f, 26f, voice.Me);
        }

        private void Speaker(float x, float y, float size, bool lit)
        {
            // Both sprites are generated together the first time any icon is drawn.
            if (_speakerQuiet == null)
            {
                _speakerQuiet = MakeSpeakerSprite(false);
                _speakerLoud = MakeSpeakerSprite(true);
            }
            Image icon;
            // Reused from the pool in call order, like labels.
            if (_iconsUsed < _icons.Count)
            {
                icon = _icons[_iconsUsed];
            }
            else
            {
                GameObject go = new GameObject("Speaker", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                icon = go.AddComponent<Image>();
                icon.raycastTarget = false;
                Place(icon.rectTransform);
                _icons.Add(icon);
            }
            _iconsUsed++;

            icon.rectTransform.anchoredPosition = new Vector2(x, -y);
            icon.rectTransform.sizeDelta = new Vector2(size, size);
            icon.sprite = lit ? _speakerLoud : _speakerQuiet;
            icon.color = lit ? SpeakerLit : SpeakerDim;
            if (!icon.enabled) icon.enabled = true;
        }

        /// <summary>
        /// Builds the canvas on first use or after Destroy. Then, every frame, it syncs the sort
        /// order and virtual resolution and retries the font search; it returns true on every path.
        /// </summary>
        private bool EnsureCanvas()
        {
            if (_root == null)
            {
                _root = new GameObject(_chatOnly ? "WKRace chat" : "WKRace HUD");
                // DontDestroyOnLoad keeps the overlay alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Canvas c = _root.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = _chatOnly ? OrderChat : OrderOnTop;
                _canvasComponent = c;
                _scaler = _root.AddComponent<CanvasScaler>();
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scales by height only; because the reference resolution is given the screen's
                // own aspect, one virtual unit is Screen.height / _vh pixels in both directions.
                _scaler.matchWidthOrHeight = 1f;
                _canvas = (RectTransform)_root.transform;
                // A new root means new children, so the pools from the old canvas are dropped.
                _labels.Clear();
                _panels.Clear();
                _icons.Clear();
                _arrow = null;
            }
            // The window goes on top while you are in the menu, so the race HUD
            // steps behind it then and back above it when the match shows through.
            int order = _chatOnly ? OrderChat : (MenuUi.IsOpen ? OrderUnderWindow : OrderOnTop);
            if (_canvasComponent.sortingOrder != order) _canvasComponent.sortingOrder = order;

            float scale = Mathf.Max(0.1f, RaceConfig.HudScale.Value);
            // HudScale 1 gives a canvas 1080 units tall, and 1.5 gives 720 units, so everything
            // draws 1.5 times larger; a 2560 by 1440 screen at 1.5 becomes 1280 by 720. The scale
            // is floored at 0.1.
            _vh = 1080f / scale;
            // The width follows the screen's aspect; a zero screen height falls back to a
            // 1920-unit base width.
            _vw = Screen.height > 0 ? Screen.width * _vh / Screen.height : 1920f / scale;
            _scaler.referenceResolution = new Vector2(_vw, _vh);

            // The search is retried at most once per second until the font is found.
            if (_font == null && Time.unscaledTime >= _nextFontSearch) FindFont();

            return true;
        }

        private void FindFont()
        {
            _nextFontSearch = Time.unscaledTime + 1f;
            // Resources.FindObjectsOfTypeAll also returns assets that are not in the scene, so the
            // font is found even when no game text is showing.
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font.name != GameFontName) continue;
                _font = font;
                // A copy, so the underlay settings do not change the game's own text.
                _material = new Material(font.material);
                _material.name = "WKRace HUD text";
                // Glow is off and a dark, soft underlay is offset right and down, which gives the
                // text a drop shadow.
                _material.DisableKeyword("GLOW_ON");
                _material.EnableKeyword("UNDERLAY_ON");
                _material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f));
                _material.SetFloat("_UnderlayOffsetX", 0.7f);
                _material.SetFloat("_UnderlayOffsetY", -0.7f);
                _material.SetFloat("_UnderlayDilate", 0.3f);
                _material.SetFloat("_UnderlaySoftness", 0.25f);
                // Labels created before the font was found switch over now; later ones get it when
                // Label creates them.
                foreach (TextMeshProUGUI label in _labels) ApplyFont(label);
                return;
            }
        }

        private void ApplyFont(TextMeshProUGUI label)
        {
            // Until the font is found, labels keep TextMeshPro's default font.
            if (_font == null) return;
            label.font = _font;
            label.fontSharedMaterial = _material;
        }

        private void Begin()
        {
            _labelsUsed = 0;
            _panelsUsed = 0;
            _iconsUsed = 0;
            // The arrow is not pooled; hiding it here and enabling it in Arrow makes it visible
            // only in frames that drew it.
            if (_arrow != null) _arrow.enabled = false;
        }

        private void End()
        {
            // Hide whatever was not used this frame. This is what makes the pooling
            // safe: nothing can have been drawn that is still on screen.
            for (int i = _labelsUsed; i < _labels.Count; i++) if (_labels[i].enabled) _labels[i].enabled = false;
            for (int i = _panelsUsed; i < _panels.Count; i++) if (_panels[i].enabled) _panels[i].enabled = false;
            for (int i = _iconsUsed; i < _icons.Count; i++) if (_icons[i].enabled) _icons[i].enabled = false;
        }

        private void Label(float x, float y, float w, float h, string text, float size, Color color, TextAlignmentOptions alignment, bool rich = false)
        {
            // Every text reaches the renderer as rich text. Unless the caller built
            // its own tags, strip '<' so names and messages cannot inject any.
            if (!rich && text != null && text.IndexOf('<') >= 0) text = text.Replace("<", "");
            TextMeshProUGUI label;
            if (_labelsUsed < _labels.Count)
            {
                label = _labels[_labelsUsed];
            }
            else
            {
                GameObject go = new GameObject("Label", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                label = go.AddComponent<TextMeshProUGUI>();
                label.raycastTarget = false;
                // No wrapping and overflow allowed: text runs past its rectangle instead of
                // breaking, so the width mostly matters for alignment.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                label.richText = true;
                ApplyFont(label);
                Place(label.rectTransform);
                _labels.Add(label);
            }
            _labelsUsed++;

            RectTransform rt = label.rectTransform;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            if (label.text != text) label.text = text;   // TMP rebuilds buffers on every write
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            if (!label.enabled) label.enabled = true;
        }

        private void Panel(float x, float y, float w, float h, Color color)
        {
            Image image;
            if (_panelsUsed < _panels.Count)
            {
                image = _panels[_panelsUsed];
            }
            else
            {
                GameObject go = new GameObject("Panel", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                // Each new panel therefore also sits behind the panels created before it.
                go.transform.SetAsFirstSibling();   // panels go behind the labels
                image = go.AddComponent<Image>();
                image.raycastTarget = false;
                Place(image.rectTransform);
                _panels.Add(image);
            }
            _panelsUsed++;

            image.rectTransform.anchoredPosition = new Vector2(x, -y);
            image.rectTransform.sizeDelta = new Vector2(w, h);
            image.color = color;
            if (!image.enabled) image.enabled = true;
        }

        private void Arrow(Vector2 center, Vector2 dir, float size, Color color)
        {
            if (_arrow == null)
            {
                GameObject go = new GameObject("Arrow", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                _arrow = go.AddComponent<Image>();
                _arrow.raycastTarget = false;
                _arrow.sprite = MakeArrowSprite();
                // Anchored top-left like everything else, but pivoting on its centre
                // so it turns in place.
                RectTransform rt = _arrow.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
            }
            _arrow.rectTransform.anchoredPosition = new Vector2(center.x, -center.y);
            _arrow.rectTransform.sizeDelta = new Vector2(size, size);
            // The sprite points up. With y down on screen, dir (0, 1) points down and gives
            // Atan2(0, -1) = 180 degrees; dir (1, 0) points right and gives -90 degrees, a
            // clockwise quarter turn.
            _arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(-dir.x, -dir.y) * Mathf.Rad2Deg);
            _arrow.color = color;
            _arrow.enabled = true;
        }

        /// <summary>Anchor top-left so y measures down from the top, matching every draw call.</summary>
        private static void Place(RectTransform rt)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
        }

        /// <summary>A speaker as pixels: a box with a cone, and sound waves when loud.</summary>
        private static Sprite MakeSpeakerSprite(bool loud)
        {
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture from being unloaded with scenes, which is why
            // Destroy frees it by hand.
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] px = new Color32[N * N];
            Color32 white = new Color32(255, 255, 255, 255);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float band = Mathf.Abs(y - 31.5f);   // the cone widens toward the mouth
                    // Box: columns 6-17, rows within 9 of the centre. Cone: columns 18-33,
                    // widening by 0.875 per column, so 22.125 either side at the mouth.
                    bool box = x >= 6 && x < 18 && band <= 9f;
                    bool cone = x >= 18 && x < 34 && band <= 9f + (x - 18) * 0.875f;
                    // Waves: rings growing out of the mouth while the voice is loud.
                    bool wave = false;
                    if (loud && x > 36)
                    {
                        // Two rings of radius 16 and 26, each 4 wide, centred on (30, 31.5) and
                        // kept to a wedge that opens to the right.
                        float d = Mathf.Sqrt((x - 30f) * (x - 30f) + (y - 31.5f) * (y - 31.5f));
                        wave = band <= (x - 30f) * 1.2f && (Mathf.Abs(d - 16f) <= 2f || Mathf.Abs(d - 26f) <= 2f);
                    }
                    // Pixels outside every shape are fully transparent, so the Image colour tints
                    // only the drawn shape.
                    px[y * N + x] = box || cone || wave ? white : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // A 64-pixel square sprite pivoting on its centre.
            return Sprite.Create(tex, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f));
        }

        /// <summary>An upward-pointing arrowhead, drawn into a transparent sprite and
        /// tinted; the marker is rotated to point where it should.</summary>
        private static Sprite MakeArrowSprite()
        {
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                // The half-width falls from 32 at texture row 0 to 0 at row 63; row 0 is the
                // bottom of a Unity texture, so the tip is at the top.
                float half = (N - 1 - y) / (float)(N - 1) * (N / 2f);   // widens toward the tail
                for (int x = 0; x < N; x++)
                {
                    // A pixel is on when its distance from the centre column, 31.5, is within the
                    // row's half-width.
                    bool on = Mathf.Abs(x - (N - 1) / 2f) <= half;
                    px[y * N + x] = on ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f));
        }
    }
}
