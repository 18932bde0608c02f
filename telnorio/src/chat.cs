/*
 * Takes typed messages in the lower box; pressing Send or Enter raises onchats with its text and
 * empties the box. The upper read-only box is only laid out here, and nothing in this class writes
 * to it. Losing activation calls the main window's dechat and hides the input panel. Gaining
 * activation shows the panel and focuses the input box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace telnorio
{
    public class chat : Form
    {
        [AccessedThroughProperty("TextBox2")]
        private TextBox _TextBox2;
        [AccessedThroughProperty("Button1")]
        private Button _Button1;
        [AccessedThroughProperty("MainMenu1")]
        private MainMenu _MainMenu1;
        [AccessedThroughProperty("TextBox1")]
        private TextBox _TextBox1;

        /// <summary>
        /// Subscribers get the raw text of the input box, which may be empty or hold line breaks.
        /// </summary>
        public delegate void onchatsEventHandler(string datos);
        private onchatsEventHandler onchatsEvent;
        /// <summary>
        /// Explicit accessors, each synchronized on the instance, add handlers to and remove them
        /// from onchatsEvent, which Button1_Click and TextBox2_Keydown invoke directly.
        /// </summary>
        public event onchatsEventHandler onchats
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onchatsEvent = (onchatsEventHandler)System.Delegate.Combine(onchatsEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onchatsEvent = (onchatsEventHandler)System.Delegate.Remove(onchatsEvent, value);
            }
        }
        public chat()
        {
            this.Deactivate += new EventHandler(config_minimize);
            this.Load += new EventHandler(chat_Load);
            this.Activated += new EventHandler(config_maximize);

            // This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        internal virtual TextBox TextBox2
        {
            get
            {
                TextBox Result = _TextBox2;
                return Result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Replaces both key handlers together and unhooks them from the old box first, so
                // Enter is never handled twice.
                if (_TextBox2 != null)
                {
                    _TextBox2.KeyUp -= TextBox2_Keyup;
                    _TextBox2.KeyDown -= TextBox2_Keydown;
                }

                _TextBox2 = value;
                if (_TextBox2 != null)
                {
                    _TextBox2.KeyUp += TextBox2_Keyup;
                    _TextBox2.KeyDown += TextBox2_Keydown;
                }
            }
        }

        internal virtual Button Button1
        {
            get
            {
                Button result = _Button1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_Button1 != null)
                {
                    _Button1.Click -= Button1_Click;
                }

                _Button1 = value;
                if (_Button1 != null)
                {
                    _Button1.Click += Button1_Click;
                }
            }
        }

        internal virtual MainMenu MainMenu1
        {
            get
            {
                MainMenu result = _MainMenu1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_MainMenu1 != null)
                {
                }

                _MainMenu1 = value;
                if (_MainMenu1 != null)
                {
                }
            }
        }

        internal virtual TextBox TextBox1
        {
            get
            {
                TextBox result = _TextBox1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_TextBox1 != null)
                {
                }

                _TextBox1 = value;
                if (_TextBox1 != null)
                {
                }
            }
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.TextBox2 = new TextBox();
            this.Button1 = new Button();
            this.MainMenu1 = new MainMenu();
            this.TextBox1 = new TextBox();
            // 
            // TextBox2
            // 
            this.TextBox2.Location = new Point(8, 144);
            this.TextBox2.Multiline = true;
            this.TextBox2.ScrollBars = ScrollBars.Vertical;
            this.TextBox2.Size = new Size(168, 40);
            this.TextBox2.Text = "";
            // 
            // Button1
            // 
            this.Button1.Location = new Point(184, 144);
            this.Button1.Size = new Size(48, 40);
            this.Button1.Text = "Send";
            // 
            // TextBox1
            // 
            this.TextBox1.Location = new Point(8, 16);
            this.TextBox1.Multiline = true;
            this.TextBox1.ReadOnly = true;
            this.TextBox1.ScrollBars = ScrollBars.Vertical;
            this.TextBox1.Size = new Size(224, 120);
            this.TextBox1.Text = "";
            this.Controls.Add(this.TextBox1);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.TextBox2);
            this.Menu = this.MainMenu1;
            this.Text = "Chat";
        }

        private void chat_Load(object sender, System.EventArgs e)
        {
            this.TextBox2.Focus();
        }
        /// <summary>
        /// Raises onchats even for an empty box; the null check only skips the call when nobody has
        /// subscribed. The box is cleared either way.
        /// </summary>
        private void Button1_Click(object sender, System.EventArgs e)
        {
            if (!(onchatsEvent == null))
            {
                onchatsEvent(TextBox2.Text);
            }
            TextBox2.Text = "";
        }

        /// <summary>
        /// Enter sends on key down, before the multiline box turns the key into a line break; with
        /// no subscriber, the text is still discarded.
        /// </summary>
        private void TextBox2_Keydown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                //mandar lo que el hay en la caja principal,
                if (!(onchatsEvent == null))
                {
                    onchatsEvent(TextBox2.Text);
                }

                //limpiar la caja.
                TextBox2.Text = "";
            }
        }

        /// <summary>
        /// Clears again on release, removing the line break the multiline box added for the Enter
        /// that Keydown already sent.
        /// </summary>
        private void TextBox2_Keyup(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                //limpiar la caja.
                TextBox2.Text = "";
            }
        }

        /// <summary>
        /// Runs every time the window loses activation; dechat needs principal.formulario1 to be
        /// set, as Main does before the loop starts.
        /// </summary>
        private void config_minimize(object sender, System.EventArgs e)
        {
            principal.formulario1.dechat();
            Sip.Hide();
        }

        /// <summary>
        /// Runs on each activation, so the input box regains focus whenever the window returns, not
        /// only on the first Load.
        /// </summary>
        private void config_maximize(object sender, System.EventArgs e)
        {
            Sip.Show();
            this.TextBox2.Focus();
        }
    }
}
