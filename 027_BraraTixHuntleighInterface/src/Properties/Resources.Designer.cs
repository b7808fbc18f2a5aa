namespace BraraTix.HuntleighInterface.Properties {
    /// <summary>
    ///   A strongly-typed resource class for the pictures and icon of the StartInstruction dialog.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("BraraTix.HuntleighInterface.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap printer_warning => (System.Drawing.Bitmap)ResourceManager.GetObject("printer_warning", resourceCulture);
        
        internal static System.Drawing.Bitmap HuntleighScn1 => (System.Drawing.Bitmap)ResourceManager.GetObject("HuntleighScn1", resourceCulture);
        
        internal static System.Drawing.Bitmap HuntleighScn2 => (System.Drawing.Bitmap)ResourceManager.GetObject("HuntleighScn2", resourceCulture);
        
        internal static System.Drawing.Bitmap loading => (System.Drawing.Bitmap)ResourceManager.GetObject("loading", resourceCulture);
        
        internal static System.Drawing.Icon VALRARIXIcon => (System.Drawing.Icon)ResourceManager.GetObject("VALRARIXIcon", resourceCulture);
    }
}
