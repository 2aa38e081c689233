using System;
using System.Windows.Forms;

namespace ZeroLauncher
{
  // shown while the worker extracts or embeds the game
  public class Loading : Form
  {
    private Label TextLabel = new Label();
    private Timer DoneTimer = new Timer();

    public Loading()
    {
      DisplayText = "Loading";
      TextLabel.Dock = DockStyle.Fill;
      TextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      Controls.Add(TextLabel);

      //close once the worker is done
      DoneTimer.Interval = 100;
      DoneTimer.Tick += (sender, e) =>
      {
        // a Forms timer ticks on the UI thread, so Close is called on the thread that owns the
        // form.
        if (Program.IsDoneExtracting())
          Close();
      };
      DoneTimer.Start();
    }

    public string DisplayText
    {
      get { return TextLabel.Text; }
      // also sets the window title.
      set { Text = value; TextLabel.Text = value; }
    }
  }
}
