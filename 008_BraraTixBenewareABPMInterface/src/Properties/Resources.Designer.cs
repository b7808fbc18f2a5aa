namespace BraraTix.BenewareABPMInterface.Properties {
    /// <summary>
    ///  Klasa zasobu z zasobami widoku itp. dla różnych języków.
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
        
        /// <summary>
        ///  Zwraca buforowaną wystąpienie menedżera zasobów używane przez tę klasę.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BraraTix.BenewareABPMInterface.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///  Zastępuje bieżącą właściwość CurrentThread.CurrentUICulture dla wszystkich
        ///  przypadków przeszukiwania zasobów za pomocą tej klasy zasobu wpisanego i silnie.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///  Znajduje zlokalizowany zasób typu System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap battery_aa {
            get {
                object obj = ResourceManager.GetObject("battery_aa", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///  Find a localized string similar to &lt;?xml version="1.0" encoding="UTF-8" standalone="yes"?&gt;
        ///&lt;Settings LastUsedComPort="COM21" UpperSystolicThreshold="220" LowerSystolicThreshold="100" UpperDiastolicThreshold="100" LowerDiastolicThreshold="40" UpperMeanArterialPressureThreshold="120" LowerMeanArterialPressureThreshold="70" SysArrhythmiaSensitivity="Normal" DiaArrhythmiaSensitivity="Normal" UpperHeartRateThreshold="100" LowerHeartRateThreshold="60" PulsePressureLimitThreshold="10" DevLoadCriteria="Regular" BAPExportType="generic" ...
        /// </summary>
        internal static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///  Znajduje zlokalizowany zasób typu System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap usb_minib {
            get {
                object obj = ResourceManager.GetObject("usb_minib", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
