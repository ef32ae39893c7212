// Stand-in for the Sunny.UI control library, which NuGet does not serve here: only the two members
// SLC1_N uses, the UITextBox control and the IsNullOrEmpty() string extension.
using System.Windows.Forms;

namespace Sunny.UI
{
    public class UITextBox : TextBox
    {
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
    }
}
