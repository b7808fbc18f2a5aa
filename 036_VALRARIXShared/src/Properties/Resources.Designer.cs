namespace VALRARIX.Properties
{
    /// <summary>
    /// The images shared by the suite's programs (VALRARIXShared.dll), read from
    /// Properties/Resources.resx. All are blank placeholders.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("VALRARIX.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static global::System.Drawing.Icon VALRARIXIcon => (global::System.Drawing.Icon)ResourceManager.GetObject("VALRARIXIcon", resourceCulture);

        public static global::System.Drawing.Bitmap Loading => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Loading", resourceCulture);

        public static global::System.Drawing.Bitmap Gear => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Gear", resourceCulture);

        public static global::System.Drawing.Bitmap CircleCross => (global::System.Drawing.Bitmap)ResourceManager.GetObject("CircleCross", resourceCulture);

        public static global::System.Drawing.Bitmap CircleTick => (global::System.Drawing.Bitmap)ResourceManager.GetObject("CircleTick", resourceCulture);

        public static global::System.Drawing.Bitmap Right => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Right", resourceCulture);

        public static global::System.Drawing.Bitmap Box => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Box", resourceCulture);
    }
}
