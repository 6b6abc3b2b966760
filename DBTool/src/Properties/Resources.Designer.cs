#pragma warning disable 1591

namespace DBTool.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DBTool.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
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
        
        internal static string Conf1 {
            get {
                return ResourceManager.GetString("Conf1", resourceCulture);
            }
        }
        
        internal static string Conf2 {
            get {
                return ResourceManager.GetString("Conf2", resourceCulture);
            }
        }

        internal static string Conf3 {
            get {
                return ResourceManager.GetString("Conf3", resourceCulture);
            }
        }
        
        internal static string Err1 {
            get {
                return ResourceManager.GetString("Err1", resourceCulture);
            }
        }
        
        internal static string Err10 {
            get {
                return ResourceManager.GetString("Err10", resourceCulture);
            }
        }
        
        internal static string Err11 {
            get {
                return ResourceManager.GetString("Err11", resourceCulture);
            }
        }
        
        internal static string Err12 {
            get {
                return ResourceManager.GetString("Err12", resourceCulture);
            }
        }
        
        internal static string Err13 {
            get {
                return ResourceManager.GetString("Err13", resourceCulture);
            }
        }
        
        internal static string Err14 {
            get {
                return ResourceManager.GetString("Err14", resourceCulture);
            }
        }
        
        internal static string Err15 {
            get {
                return ResourceManager.GetString("Err15", resourceCulture);
            }
        }
        
        internal static string Err16 {
            get {
                return ResourceManager.GetString("Err16", resourceCulture);
            }
        }
        
        internal static string Err17 {
            get {
                return ResourceManager.GetString("Err17", resourceCulture);
            }
        }
        
        internal static string Err18 {
            get {
                return ResourceManager.GetString("Err18", resourceCulture);
            }
        }
        
        internal static string Err2 {
            get {
                return ResourceManager.GetString("Err2", resourceCulture);
            }
        }
        
        internal static string Err3 {
            get {
                return ResourceManager.GetString("Err3", resourceCulture);
            }
        }
        
        internal static string Err4 {
            get {
                return ResourceManager.GetString("Err4", resourceCulture);
            }
        }
        
        internal static string Err5 {
            get {
                return ResourceManager.GetString("Err5", resourceCulture);
            }
        }
        
        internal static string Err6 {
            get {
                return ResourceManager.GetString("Err6", resourceCulture);
            }
        }
        
        internal static string Err7 {
            get {
                return ResourceManager.GetString("Err7", resourceCulture);
            }
        }
        
        internal static string Err8 {
            get {
                return ResourceManager.GetString("Err8", resourceCulture);
            }
        }
        
        internal static string Err9 {
            get {
                return ResourceManager.GetString("Err9", resourceCulture);
            }
        }
        
        internal static string Msg1 {
            get {
                return ResourceManager.GetString("Msg1", resourceCulture);
            }
        }
        
        internal static string Msg2 {
            get {
                return ResourceManager.GetString("Msg2", resourceCulture);
            }
        }
        
        internal static string Msg3 {
            get {
                return ResourceManager.GetString("Msg3", resourceCulture);
            }
        }

        internal static string Msg4 {
            get {
                return ResourceManager.GetString("Msg4", resourceCulture);
            }
        }

        internal static string Msg5 {
            get {
                return ResourceManager.GetString("Msg5", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
