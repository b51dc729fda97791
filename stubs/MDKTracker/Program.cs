// Stand-in for MDK Tracker: a window that shows the folder it was started in.
namespace MDKTracker;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.Run(new Form
        {
            Text = "MDK Tracker",
            Controls = { new Label { Dock = DockStyle.Fill, Text = Environment.CurrentDirectory } }
        });
    }
}
