/*
 * Splash window shown while the main window is built. The main window sets cargado at the end of
 * its constructor; once the message loop runs, the timer sees it and the splash closes itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telnorio
{
    public class Form2 : Form
    {
        private Label Label1;
        private Timer Timer1;
        public bool cargado;

        public Form2()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Label1 = new Label();
            this.Timer1 = new Timer();
            this.Label1.Dock = DockStyle.Fill;
            this.Label1.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            this.Label1.Text = "Brabenia\r\nCargando...";
            this.Label1.TextAlign = ContentAlignment.MiddleCenter;
            this.Timer1.Interval = 1000;
            this.Timer1.Tick += new EventHandler(this.Timer1_Tick);
            this.Timer1.Enabled = true;
            this.ClientSize = new Size(240, 278);
            this.Controls.Add(this.Label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        private void Timer1_Tick(object sender, EventArgs e)
        {
            if (this.cargado)
            {
                this.Timer1.Enabled = false;
                this.Close();
            }
        }
    }
}
