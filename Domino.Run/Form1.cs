/*
 * A blank Windows Forms window; its constructor only runs the designer's InitializeComponent.
 */
using System.Windows.Forms;

namespace Domino.Run
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
