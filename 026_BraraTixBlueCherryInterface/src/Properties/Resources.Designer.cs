namespace BraraTix.BlueCherryInterface.Properties {
    /// <summary>
    ///   A strongly-typed resource class for Blue Cherry's import settings template and the splash image.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("BraraTix.BlueCherryInterface.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   The settings file passed to Blue Cherry with -e: {0} input folder, {1} input file name
        ///   (without .gdt), {2} output folder, {3} output file name, {4} PDF folder.
        /// </summary>
        internal static string ImportableSettings => ResourceManager.GetString("ImportableSettings", resourceCulture);
        
        internal static System.Drawing.Bitmap splashIcon => (System.Drawing.Bitmap)ResourceManager.GetObject("splashIcon", resourceCulture);
    }
}
