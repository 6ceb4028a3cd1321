namespace AltaTro {
    /// <summary>
    ///   En streng-formateret ressursklasse til m.m. typen for å slå opp lokalisert strenger.
    /// </summary>
    // Denne klassen ble generert automatisk av StronglyTypedResourceBuilder
    // av klassen via et verktøy som Resursvervalter eller Visual Studio.
    // For å legge til eller fjerne et medlem, redigerer du .ResX-filen og deretter kjør StronglyTypedResourceBuilder
    // med kommandolinjealternativ til å kjøre ResGen (/str), eller bygg VS-prosjektet på nytt.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class AdditonalData {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AdditonalData() {
        }
        
        /// <summary>
        ///   Returnerer buffet ResourceManager-klasse som brukes av denne klassen.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AltaTro.AdditonalData", typeof(AdditonalData).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overstyrer den gjeldende trådens gjeldende verdi for CurrentUICulture-egenskapen i gjeldende tråd.
        ///   for alle ressursoppslag som bruker denne sterkt typet ressursklassen.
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
        
        public static string bygningstype {
            get {
                return ResourceManager.GetString("bygningstype", resourceCulture);
            }
        }
        
        public static string DefaultExportSettings {
            get {
                return ResourceManager.GetString("DefaultExportSettings", resourceCulture);
            }
        }
        
        public static string IFC_Mapping {
            get {
                return ResourceManager.GetString("IFC_Mapping", resourceCulture);
            }
        }
    }
}
