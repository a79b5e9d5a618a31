using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using WKRace.Client;
using WKRace.Protocol;

namespace WKRace.Mod
{
    //The IMGUI overlay's chat panel, opened with RaceConfig.ChatKey.
    //Reading, scrolling, typing a message and clicking the rows it draws.
    //Gameplay input is blocked while the panel is open (ChatInputBlock).
    internal sealed class ChatBox
    {
        //Latest click rectangles this frame, so the overlay can route a click
        //to the row under the mouse.
        public struct Hit
        {
            public Rect Area;
            public Action Do;
        }

        public bool Open { get; private set; }
        //True while the chat box must not reach gameplay input.
        public bool Typing { get { return Open; } }

        public string Draft { get; private set; } = "";
        public int Scroll;
        //Whether the panel lists the joined rooms.
        public bool ShowRooms;

        /// <summary>
        /// Filled by the drawing code each frame; cleared on Close.
        /// </summary>
        public readonly List<Hit> Hits = new List<Hit>();

        //Fellow overlays (race board, end screen) skip their toggle keys while
        //the panel is open or being typed in.
        public static bool AnyOpen { get; private set; }

        public void OpenPanel()
        {
            if (Open)
            {
                return;
            }
            Open = true;
            AnyOpen = true;
            Draft = "";
            Scroll = 0;
            ShowRooms = false;
            // Remembered so Update can skip the frame whose key press opened the panel.
            _openedFrame = Time.frameCount;
            // Begin snapshots the held buttons, so it must run as the panel opens, before typing
            // starts.
            ChatInputBlock.Begin();
        }

        //Closes the panel, drops the draft and releases the input block.
        public void Close()
        {
            if (!Open)
            {
                return;
            }
            Open = false;
            AnyOpen = false;
            Draft = "";
            // Clears the typing indicator, since a dropped draft is no longer being typed.
            EmbeddedClient.Vm?.NoteTyping(false);
            ShowRooms = false;
            Hits.Clear();
            ChatInputBlock.End();
        }

        //Input for the open panel (called every frame the race overlay draws;
        //nothing happens while closed). Returns a chat line to send, or null.
        public string Update(float virtualWidth, float virtualHeight)
        {
            if (!Open)
            {
                return null;
            }
            //The opening frame is OpenPanel's own: the key's keydown is still
            //current, and acting on it here would close the panel the same frame.
            if (Time.frameCount == _openedFrame)
            {
                return null;
            }
            if (Input.GetKeyDown(RaceConfig.ChatKey.Value))
            {
                Close();
                return null;
            }

            var wheel = Input.mouseScrollDelta.y;
            if (wheel > 0)
            {
                // Scroll counts up from the newest line: wheel up and PageUp raise it, wheel down
                // and PageDown lower it, never below 0.
                Scroll += 3;
            }
            else if (wheel < 0)
            {
                Scroll = Math.Max(0, Scroll - 3);
            }
            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                Scroll += 10;
            }
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                Scroll = Math.Max(0, Scroll - 10);
            }

            // The screen size check keeps the conversion below from dividing by zero.
            if (Input.GetMouseButtonDown(0) && Screen.width > 0 && Screen.height > 0)
            {
                var m = Input.mousePosition;
                // Screen pixels to overlay space, flipping y because Unity's mouse y counts from
                // the bottom. Example: 1920x1080 screen, 960x540 virtual, mouse (960, 1080) gives
                // (480, 0).
                var point = new Vector2(m.x * virtualWidth / Screen.width,
                    (Screen.height - m.y) * virtualHeight / Screen.height);
                for (var i = Hits.Count - 1; i >= 0; i--) //overlapping rows: last drawn wins
                {
                    var h = Hits[i];
                    if (!h.Area.Contains(point))
                    {
                        continue;
                    }
                    // Do() may change Hits (Close clears it), so the loop stops right after one
                    // call.
                    Hits[i].Do();
                    break;
                }
            }

            var submitted = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            var sb = new StringBuilder(Draft);
            var typed = Input.inputString;
            // inputString holds this frame's typed characters; '\b' deletes one, Enter submits.
            for (var i = 0; i < typed.Length; i++)
            {
                var c = typed[i];
                if (c == '\b')
                {
                    if (sb.Length > 0)
                    {
                        sb.Length--;
                    }
                }
                else if (c == '\n' || c == '\r')
                {
                    submitted = true;
                }
                else if (!char.IsControl(c) && sb.Length < ProtocolConstants.MaxChatLength)
                {
                    sb.Append(c);
                }
            }
            Draft = sb.ToString();
            // The indicator is on only while a non-blank draft is unsent.
            EmbeddedClient.Vm?.NoteTyping(!submitted && Draft.Trim().Length > 0);
            if (!submitted)
            {
                return null;
            }
            var vm = EmbeddedClient.Vm;
            if (vm != null && vm.ChatSilencedSeconds > 0)
            {
                // Returning before the reset keeps the draft for when the mute ends.
                return null; //muted: keep the draft, the status line says why
            }
            var text = Draft.Trim();
            Draft = "";
            // Back to the newest lines so the sent message is visible.
            Scroll = 0;
            return text.Length > 0 ? text : null;
        }

        private int _openedFrame; //the frame OpenPanel ran
    }
}
