/*
 * Closes every open About window from any thread. It first copies the list of open About forms,
 * because closing a form changes the collection being walked.
 */
using System.Linq;
using Valmeza.Controls;
using System.Windows.Forms;

namespace Valmeza
{
    public class About : Form
    {
        public static void CloseAll()
        {
            foreach (About a in Application.OpenForms.OfType<About>().ToList())
                a.InvokeIfRequired(f => f.Close());
        }
    }
}
