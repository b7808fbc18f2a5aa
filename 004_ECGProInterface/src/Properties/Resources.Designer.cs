namespace ECGProInterface.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ECGProInterface.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Full_Settings {
            get {
                return ResourceManager.GetString("Full_Settings", resourceCulture);
            }
        }
        
        internal static string SerialPortSettingTemplate {
            get {
                return ResourceManager.GetString("SerialPortSettingTemplate", resourceCulture);
            }
        }
        
        internal static string WarningMessage {
            get {
                return ResourceManager.GetString("WarningMessage", resourceCulture);
            }
        }
        
        internal static string InfoMessage1 {
            get {
                return ResourceManager.GetString("InfoMessage1", resourceCulture);
            }
        }
        
        internal static string InfoMessage2 {
            get {
                return ResourceManager.GetString("InfoMessage2", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap LoadingEclipse128px {
            get {
                object obj = ResourceManager.GetObject("LoadingEclipse128px", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap tick_50 {
            get {
                object obj = ResourceManager.GetObject("tick_50", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap cross_50 {
            get {
                object obj = ResourceManager.GetObject("cross_50", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap amedtec_abpm_plug {
            get {
                object obj = ResourceManager.GetObject("amedtec_abpm_plug", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap amedtec_abpm_connection_1 {
            get {
                object obj = ResourceManager.GetObject("amedtec_abpm_connection_1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap amedtec_abpm_connection_2 {
            get {
                object obj = ResourceManager.GetObject("amedtec_abpm_connection_2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
