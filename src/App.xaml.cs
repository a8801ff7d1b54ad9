/*
 * Parses the command line at startup and holds the logger, localized messages and silent-mode flag
 * that other classes read through the App instance. With no arguments the app runs normally. A
 * single "-s" turns on silent mode. Anything else shows a usage box and shuts down.
 */
using System.Windows;

namespace IXVEVO.BRCU
{
    public partial class App : Application
    {
        private bool _silentModeOn;
        private LocaleMessages _localization;
        private Logger _errorLogger = new Logger();

        public bool SilentModeOn
        {
            get { return _silentModeOn; }
        }

        public Logger ErrorLogger
        {
            get { return _errorLogger; }
        }

        public LocaleMessages TranslatedMessages
        {
            get { return _localization; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // This is built before the arguments are checked because the usage box takes its text
            // from this dictionary, and it logs through the same shared logger.
            _localization = new LocaleMessages(_errorLogger);

            bool invalidArguments = false;
            if (e.Args.Length != 0)
            {
                // ToLower makes "-S" valid too, while two or more arguments, or any other single
                // one, go to the usage branch.
                if (e.Args.Length == 1 && e.Args[0].ToLower() == "-s")
                {
                    _silentModeOn = true;
                }
                else
                {
                    invalidArguments = true;
                    string exeName = "HPBRCU.exe";
                    MessageBox.Show(exeName + " -s " + _localization.Dictionary["SilentModeVersion"] + "\n\n" + exeName + " " + _localization.Dictionary["GUIVersion"],
                        _localization.Dictionary["AppUsage"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
            }

            if (invalidArguments)
            {
                Shutdown();
            }
        }
    }
}
