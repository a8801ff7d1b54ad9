// The program's App is a WPF Application, which does not load under Mono. The tests use this one in its
// place: it holds only what WebServices reads of App, made from the real Logger and LocaleMessages.
namespace IXVEVO.BRCU
{
    public class App
    {
        private Logger _errorLogger = new Logger();

        public App()
        {
            TranslatedMessages = new LocaleMessages(_errorLogger);
        }

        public Logger ErrorLogger
        {
            get { return _errorLogger; }
        }

        public LocaleMessages TranslatedMessages { get; private set; }
    }
}
