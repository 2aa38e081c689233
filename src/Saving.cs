using System;
using System.Windows.Forms;

namespace ZeroLauncher
{
  // asks where to save the exported game
  public class Saving : Form
  {
    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);

      var dialog = new SaveFileDialog();
      dialog.Filter = "Executable (*.exe)|*.exe";
      var arguments = Environment.GetCommandLineArgs();
      // index 0 is the program itself, so the third entry is the game name.
      if (arguments.Length >= 3)
        dialog.FileName = arguments[2] + ".exe";

      //left null on cancel, so nothing is written
      if (dialog.ShowDialog() == DialogResult.OK)
        Program.ExeToSave = dialog.FileName;

      // closes even on cancel.
      Close();
    }
  }
}
