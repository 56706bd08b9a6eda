namespace ixneNex.My
{
    
    
    [global::Microsoft.VisualBasic.HideModuleNameAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class MySettingsProperty
    {
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::ixneNex.My.MySettings Settings
        {
            get
            {
                return global::ixneNex.My.MySettings.Default;
            }
        }
    }
}
