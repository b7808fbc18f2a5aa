namespace SelfUnzip.Properties
{
    /// <summary>
    /// The package's texts and images, read from Properties/Resources.resx (the images are blank
    /// placeholders).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("SelfUnzip.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>
        /// The images are embedded as PNG files of their own (SelfUnzip.Resources.&lt;name&gt;.png),
        /// not in the .resx: read through System.Resources.Extensions, they would need that
        /// library beside the package, which runs alone.
        /// </summary>
        private static global::System.Drawing.Bitmap GetImage(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("SelfUnzip.Resources." + name + ".png"))
                return new global::System.Drawing.Bitmap(stream);
        }

        /// <summary>The event log source of the package.</summary>
        internal static string Package_Title => ResourceManager.GetString("Package_Title", resourceCulture);
        internal static string Program_Name => ResourceManager.GetString("Program_Name", resourceCulture);
        internal static string Title => ResourceManager.GetString("Title", resourceCulture);
        /// <summary>The program run from the unzipped package.</summary>
        internal static string SetupProgram => ResourceManager.GetString("SetupProgram", resourceCulture);
        internal static string Iterations => ResourceManager.GetString("Iterations", resourceCulture);
        internal static string Salt => ResourceManager.GetString("Salt", resourceCulture);
        internal static string EncryptedHash => ResourceManager.GetString("EncryptedHash", resourceCulture);
        internal static global::System.Drawing.Bitmap SetupImage => GetImage("SetupImage");
        internal static global::System.Drawing.Bitmap Gear => GetImage("Gear");
        internal static global::System.Drawing.Bitmap RightArrow => GetImage("RightArrow");
        internal static global::System.Drawing.Bitmap Tick => GetImage("Tick");
        internal static global::System.Drawing.Bitmap Cross => GetImage("Cross");
    }
}
