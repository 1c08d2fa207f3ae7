using System.Windows;

namespace VideoOptimiser;

public partial class App : Application
{
}
