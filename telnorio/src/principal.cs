/*
 * Shows and paints the splash window at once, since no message loop runs yet, then builds the main
 * window and runs the loop on it; other windows reach the main window through the static
 * formulario1.
 */
using System.Windows.Forms;


namespace telnorio
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    sealed class principal
    {

        public static Form1 formulario1;

        public static Form2 splashvar;

        public static void Main()
        {
            // Ver http://go.microsoft.com/fwlink/?LinkId=28051 para ver
            // más información de las posibles inicializaciones para aplicaciones Windows Forms.
            splashvar = new Form2();

            splashvar.Hide();
            splashvar.Show();
            splashvar.Update();

            formulario1 = new Form1();

            Application.Run(formulario1);

            Application.Exit();
        }
    }
}
