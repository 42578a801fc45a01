/*
 * Event data that pairs a ButtonType with a string, both still readable and writable after
 * construction.
 */
namespace TELVAREN.EyeRIS.UI
{
    using System;

    public class ButtonClickedEventArgs : EventArgs
    {
        private ButtonType type;

        private string str;

        public ButtonType Type
        {
            get => type;
            set => type = value;
        }

        public string Str
        {
            get => str;
            set => str = value;
        }

        /// <summary>
        /// Assigns through the property setters, so a null string is stored without any check.
        /// </summary>
        public ButtonClickedEventArgs(ButtonType type, string str)
        {
            this.Type = type;
            this.Str = str;
        }
    }
}
