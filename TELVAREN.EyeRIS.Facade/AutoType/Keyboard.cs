using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TELVAREN.MouseDev;

namespace TELVAREN_AutoType
{
    /// <summary>
    /// Sends key combinations to the focused window: X11 XTest on Linux, user32 on Windows.
    /// </summary>
    public class Keyboard
    {
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

        [DllImport("user32.dll")]
        private static extern short VkKeyScan(char c);

        private static readonly Keyboard instance = new Keyboard();

        public static Keyboard Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Named keys as { X11 keysym, Windows virtual-key code }.
        /// </summary>
        private static readonly Dictionary<string, int[]> Named = new Dictionary<string, int[]>
        {
            { "ctrl", new[] { 0xffe3, 0x11 } }, { "control", new[] { 0xffe3, 0x11 } },
            { "shift", new[] { 0xffe1, 0x10 } }, { "alt", new[] { 0xffe9, 0x12 } },
            { "win", new[] { 0xffeb, 0x5b } }, { "super", new[] { 0xffeb, 0x5b } },
            { "enter", new[] { 0xff0d, 0x0d } }, { "return", new[] { 0xff0d, 0x0d } },
            { "esc", new[] { 0xff1b, 0x1b } }, { "escape", new[] { 0xff1b, 0x1b } },
            { "tab", new[] { 0xff09, 0x09 } }, { "space", new[] { 0x20, 0x20 } },
            { "backspace", new[] { 0xff08, 0x08 } }, { "delete", new[] { 0xffff, 0x2e } },
            { "insert", new[] { 0xff63, 0x2d } }, { "home", new[] { 0xff50, 0x24 } },
            { "end", new[] { 0xff57, 0x23 } }, { "pageup", new[] { 0xff55, 0x21 } },
            { "pagedown", new[] { 0xff56, 0x22 } }, { "left", new[] { 0xff51, 0x25 } },
            { "up", new[] { 0xff52, 0x26 } }, { "right", new[] { 0xff53, 0x27 } },
            { "down", new[] { 0xff54, 0x28 } }
        };

        private Keyboard() { }

        /// <summary>
        /// Presses the keys of a combination such as "ctrl+z" or "alt+F4" in their order and
        /// releases them in reverse. A key is a name above, F1 to F24, or one character; case is
        /// ignored. An unknown key throws ArgumentException before anything is pressed.
        /// </summary>
        public void PressKey(string combination)
        {
            var keys = new List<int[]>();
            foreach (string name in combination.Split('+'))
                keys.Add(Key(name.Trim().ToLowerInvariant()));

            foreach (int[] key in keys)
                Send(key, true);
            for (int i = keys.Count - 1; i >= 0; i--)
                Send(keys[i], false);
        }

        private static int[] Key(string name)
        {
            int[] key;
            int f;
            if (Named.TryGetValue(name, out key))
                return key;
            if (name.Length > 1 && name[0] == 'f' && int.TryParse(name.Substring(1), out f) && f >= 1 && f <= 24)
                return new[] { 0xffbd + f, 0x6f + f };
            // The keysyms of the printable ASCII characters are their codes; the Windows key code
            // is looked up when the key is sent.
            if (name.Length == 1 && name[0] >= 0x20 && name[0] < 0x7f)
                return new[] { (int)name[0], -1 };
            throw new ArgumentException("Unknown key: " + name);
        }

        private static void Send(int[] key, bool press)
        {
            if (X11.IsUsed)
                X11.Send(d => X11.XTestFakeKeyEvent(d, X11.XKeysymToKeycode(d, (UIntPtr)key[0]), press, UIntPtr.Zero));
            else
                keybd_event((byte)(key[1] >= 0 ? key[1] : VkKeyScan((char)key[0])), 0, press ? 0u : 2u, UIntPtr.Zero);
        }
    }
}
