// Stand-in for WPF's MessageBox in the net8.0 build of the shared classes: WPF has no Linux build,
// so the text goes to standard error.
namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
        }
    }
}
