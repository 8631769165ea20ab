namespace TradeApp.Setup.BA.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл Resources.resx, а затем перезапустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TradeApp.Setup.BA.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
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
        
        public static string ButtonCancel {
            get {
                return ResourceManager.GetString("ButtonCancel", resourceCulture);
            }
        }
        
        public static string ButtonChoose {
            get {
                return ResourceManager.GetString("ButtonChoose", resourceCulture);
            }
        }
        
        public static string ButtonClose {
            get {
                return ResourceManager.GetString("ButtonClose", resourceCulture);
            }
        }
        
        public static string ButtonInstall {
            get {
                return ResourceManager.GetString("ButtonInstall", resourceCulture);
            }
        }
        
        public static string ButtonNo {
            get {
                return ResourceManager.GetString("ButtonNo", resourceCulture);
            }
        }
        
        public static string ButtonRepair {
            get {
                return ResourceManager.GetString("ButtonRepair", resourceCulture);
            }
        }
        
        public static string ButtonUninstall {
            get {
                return ResourceManager.GetString("ButtonUninstall", resourceCulture);
            }
        }
        
        public static string ButtonYes {
            get {
                return ResourceManager.GetString("ButtonYes", resourceCulture);
            }
        }
        
        public static string CancelSetupConfirmationDialogWindowMessage {
            get {
                return ResourceManager.GetString("CancelSetupConfirmationDialogWindowMessage", resourceCulture);
            }
        }
        
        public static string CancelSetupConfirmationDialogWindowTitle {
            get {
                return ResourceManager.GetString("CancelSetupConfirmationDialogWindowTitle", resourceCulture);
            }
        }
        
        public static string ErrorViewTitle {
            get {
                return ResourceManager.GetString("ErrorViewTitle", resourceCulture);
            }
        }
        
        public static string FinishViewModelDowngradeError {
            get {
                return ResourceManager.GetString("FinishViewModelDowngradeError", resourceCulture);
            }
        }
        
        public static string FinishViewModelDowngradeErrorDescription {
            get {
                return ResourceManager.GetString("FinishViewModelDowngradeErrorDescription", resourceCulture);
            }
        }
        
        public static string InstallationModeCancelResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeCancelResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeCancelSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeCancelSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeCancelTitle {
            get {
                return ResourceManager.GetString("InstallationModeCancelTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeDowngradeResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeDowngradeResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeDowngradeSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeDowngradeSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeDowngradeTitle {
            get {
                return ResourceManager.GetString("InstallationModeDowngradeTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeInstallResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeInstallResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeInstallSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeInstallSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeInstallTitle {
            get {
                return ResourceManager.GetString("InstallationModeInstallTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeRepairResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeRepairResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeRepairSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeRepairSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeRepairTitle {
            get {
                return ResourceManager.GetString("InstallationModeRepairTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUndefinedResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeUndefinedResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUndefinedSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeUndefinedSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUndefinedTitle {
            get {
                return ResourceManager.GetString("InstallationModeUndefinedTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUninstallResultViewTitle {
            get {
                return ResourceManager.GetString("InstallationModeUninstallResultViewTitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUninstallSubtitle {
            get {
                return ResourceManager.GetString("InstallationModeUninstallSubtitle", resourceCulture);
            }
        }
        
        public static string InstallationModeUninstallTitle {
            get {
                return ResourceManager.GetString("InstallationModeUninstallTitle", resourceCulture);
            }
        }
        
        public static string InstallViewAcceptLicense {
            get {
                return ResourceManager.GetString("InstallViewAcceptLicense", resourceCulture);
            }
        }
        
        public static string InstallViewModelSelectFolder {
            get {
                return ResourceManager.GetString("InstallViewModelSelectFolder", resourceCulture);
            }
        }
        
        public static string License_en {
            get {
                return ResourceManager.GetString("License_en", resourceCulture);
            }
        }
        
        public static string License_ru {
            get {
                return ResourceManager.GetString("License_ru", resourceCulture);
            }
        }
        
        public static string MaintenanceWelcomeViewRemoveAllFiles {
            get {
                return ResourceManager.GetString("MaintenanceWelcomeViewRemoveAllFiles", resourceCulture);
            }
        }
        
        public static string MaintenanceWelcomeViewSubTitle {
            get {
                return ResourceManager.GetString("MaintenanceWelcomeViewSubTitle", resourceCulture);
            }
        }
        
        public static string MaintenanceWelcomeViewTitle {
            get {
                return ResourceManager.GetString("MaintenanceWelcomeViewTitle", resourceCulture);
            }
        }
        
        public static string MainWindowSubtitle {
            get {
                return ResourceManager.GetString("MainWindowSubtitle", resourceCulture);
            }
        }
        
        public static string MainWindowTitleBarTitle {
            get {
                return ResourceManager.GetString("MainWindowTitleBarTitle", resourceCulture);
            }
        }
        
        public static string SystemCompatibilityErrorIsNot64Bit {
            get {
                return ResourceManager.GetString("SystemCompatibilityErrorIsNot64Bit", resourceCulture);
            }
        }
        
        public static string SystemCompatibilityErrorOldSystem {
            get {
                return ResourceManager.GetString("SystemCompatibilityErrorOldSystem", resourceCulture);
            }
        }
        
        public static string WelcomeWindowLanguageSelectorItemEnglish {
            get {
                return ResourceManager.GetString("WelcomeWindowLanguageSelectorItemEnglish", resourceCulture);
            }
        }
        
        public static string WelcomeWindowLanguageSelectorItemRussian {
            get {
                return ResourceManager.GetString("WelcomeWindowLanguageSelectorItemRussian", resourceCulture);
            }
        }
        
        public static string WelcomeWindowLanguageSelectorItemSpain {
            get {
                return ResourceManager.GetString("WelcomeWindowLanguageSelectorItemSpain", resourceCulture);
            }
        }
        
        public static string WelcomeWindowLanguageSelectorItemUkranian {
            get {
                return ResourceManager.GetString("WelcomeWindowLanguageSelectorItemUkranian", resourceCulture);
            }
        }
    }
}
