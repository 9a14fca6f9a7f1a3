using System.Windows.Forms;

namespace Vallaza.Agent.Service;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new MainForm());
}
