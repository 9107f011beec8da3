using System.Windows;

namespace SLM
{
    public partial class App : Application
    {
    }
}
