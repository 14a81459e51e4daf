using System.Windows;

namespace Rocks
{
    public partial class App : Application
    {
        public IServiceProvider ServiceProvider { get; private set; }
    }
}
