namespace MiroTra.Properties
{
    /// <summary>
    /// MiroTra's settings: the address of Renmera's patient web service, which an installation's
    /// own WebServiceUrl replaces (see Renmera), and which the program's .config may set
    /// (applicationSettings, MiroTra.Properties.Settings).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8211/soap/IPatientWebService")]
        public string MiroTra_RenmeraWebReference_IPatientWebServiceservice
        {
            get { return ((string)(this["MiroTra_RenmeraWebReference_IPatientWebServiceservice"])); }
        }
    }
}
