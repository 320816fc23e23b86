namespace FTM.Data.DB.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Progress captions of the database analyzer (SQLiteDatabaseAnalyzer uses this class as
    // DbResources). The strings live in Resources.resx beside this file, which the build embeds as
    // FTM.Data.DB.Properties.Resources.resources.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.Equals(null, resourceMan)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FTM.Data.DB.Properties.Resources", typeof(Resources).Assembly);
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
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analyzing citations....
        /// </summary>
        public static string AnalyzeCitationsProgress {
            get {
                return ResourceManager.GetString("AnalyzeCitationsProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analyzing child relationships....
        /// </summary>
        public static string AnalyzeChildrenProgress {
            get {
                return ResourceManager.GetString("AnalyzeChildrenProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analyzing facts....
        /// </summary>
        public static string AnalyzeFactProgress {
            get {
                return ResourceManager.GetString("AnalyzeFactProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analyzing media links....
        /// </summary>
        public static string AnalyzeMediaLinkProgress {
            get {
                return ResourceManager.GetString("AnalyzeMediaLinkProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analyzing people....
        /// </summary>
        public static string AnalyzePeopleProgress {
            get {
                return ResourceManager.GetString("AnalyzePeopleProgress", resourceCulture);
            }
        }
    }
}
