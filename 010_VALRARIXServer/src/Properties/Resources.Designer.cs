namespace VALRARIX.Server.Properties
{
    /// <summary>
    /// The server's resources, read from Properties/Resources.resx: the schemas of its settings
    /// file and of the scheduled-test XML, and its images (blank placeholders).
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

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("VALRARIX.Server.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// The schema of Settings.xml (namespace Settings.SETTINGS_XSD_NAMESPACE).
        /// </summary>
        internal static string SettingsXsd => ResourceManager.GetString("SettingsXsd", resourceCulture);

        /// <summary>
        /// The schema of a scheduled test's XML (namespace http://valrarix.com/ScheduledTest).
        /// </summary>
        internal static string CommandXsd => ResourceManager.GetString("CommandXsd", resourceCulture);

        internal static global::System.Drawing.Bitmap RefreshIcon => (global::System.Drawing.Bitmap)ResourceManager.GetObject("RefreshIcon", resourceCulture);

        internal static global::System.Drawing.Bitmap Watermark => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Watermark", resourceCulture);

        internal static global::System.Drawing.Bitmap Computer => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Computer", resourceCulture);

        internal static global::System.Drawing.Bitmap ComputerDisabled => (global::System.Drawing.Bitmap)ResourceManager.GetObject("ComputerDisabled", resourceCulture);

        internal static global::System.Drawing.Bitmap Chevron => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Chevron", resourceCulture);
    }
}
