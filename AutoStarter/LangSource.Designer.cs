namespace AutoStarter {
    using System;
    public static class LangSource {
        /// <summary>
        ///   Returns the resource string with the given name.
        /// </summary>
        public static string Get(string key) {
            try {
                return ResMan.GetString(key, Culture);
            }
            catch (Exception) {
                return "";
            }
        }
        public static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentUICulture;
        private static readonly System.Resources.ResourceManager ResMan = new System.Resources.ResourceManager("AutoStarter.Lang", System.Reflection.Assembly.GetExecutingAssembly());
    }
}
