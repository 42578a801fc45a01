namespace LicenseControl_Logic
{
    using System;

    /// <summary>
    /// A click in the licence window: the button and the licence key field's text at that moment.
    /// </summary>
    internal class ButtonClickedEventArgs : EventArgs
    {
        public ButtonType Type { get; set; }

        public string Str { get; set; }

        public ButtonClickedEventArgs(ButtonType type, string str)
        {
            this.Type = type;
            this.Str = str;
        }
    }
}
