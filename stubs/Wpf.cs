// Stand-in for WPF, which does not run here: only the member of Visibility that the code uses.
namespace System.Windows
{
    public enum Visibility
    {
        Visible
    }
}
