namespace J1939DatalinkDiagnosticTool.Recording {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("J1939DatalinkDiagnosticTool.Recording.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string S_SAVEHEADER {
            get {
                return ResourceManager.GetString("S_SAVEHEADER", resourceCulture);
            }
        }
        
        internal static string S_SAVEMODULE {
            get {
                return ResourceManager.GetString("S_SAVEMODULE", resourceCulture);
            }
        }
        
        internal static string S_SAVEBUSSTAT {
            get {
                return ResourceManager.GetString("S_SAVEBUSSTAT", resourceCulture);
            }
        }
        
        internal static string S_SAVEMODSTAT {
            get {
                return ResourceManager.GetString("S_SAVEMODSTAT", resourceCulture);
            }
        }
        
        internal static string S_LOADHEADER {
            get {
                return ResourceManager.GetString("S_LOADHEADER", resourceCulture);
            }
        }
        
        internal static string S_LOADMODULES {
            get {
                return ResourceManager.GetString("S_LOADMODULES", resourceCulture);
            }
        }
        
        internal static string S_LOADBUSSTAT {
            get {
                return ResourceManager.GetString("S_LOADBUSSTAT", resourceCulture);
            }
        }
        
        internal static string S_LOADMODSTAT {
            get {
                return ResourceManager.GetString("S_LOADMODSTAT", resourceCulture);
            }
        }
        
        internal static string S_MISSINGDATA {
            get {
                return ResourceManager.GetString("S_MISSINGDATA", resourceCulture);
            }
        }
    }
}
