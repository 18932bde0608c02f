/*
 * Map window: shows the last map image the tracking server pushed. Form1 puts the image in
 * PictureBox1 and keeps its stream in sf, which the image needs while it is shown.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace telnorio
{
    public class mapa : Form
    {
        internal PictureBox PictureBox1;
        public MemoryStream sf;

        public mapa()
        {
            this.PictureBox1 = new PictureBox();
            this.PictureBox1.Dock = DockStyle.Fill;
            this.PictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.ClientSize = new Size(240, 278);
            this.Controls.Add(this.PictureBox1);
            this.Text = "Mapa";
        }
    }
}
