using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZeroLauncher
{
  // runs the built launcher with mono as a user does, answering its dialogs with xdotool
  public class LauncherTests
  {
    /// <summary>
    /// tests run from bin/&lt;configuration&gt;/&lt;framework&gt;, so the parent folder names the
    /// configuration used to find the launcher and stub.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    /// <summary>
    /// four levels up from the framework folder is the repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Launcher = Path.Combine(Root, "src/bin", Configuration, "net48/ZeroLauncher.exe");
    private static readonly string Editor = Path.Combine(Root, "stubs/ZeroEditor/bin", Configuration, "net48/ZeroEditor.exe");

    private static string NewFolder()
    {
      // no dots, so the name reused for a game has no extension.
      var folder = Path.Combine(Path.GetTempPath(), "test" + Path.GetRandomFileName().Replace(".", ""));
      Directory.CreateDirectory(folder);
      return folder;
    }

    // a game folder holding a project, a file in a subfolder and a .pdb
    private static string NewGame(bool withEditor)
    {
      var game = NewFolder();
      File.WriteAllText(Path.Combine(game, "Project.zeroproj"), "the project");
      Directory.CreateDirectory(Path.Combine(game, "Levels"));
      File.WriteAllText(Path.Combine(game, "Levels", "One.level"), "a level");
      File.WriteAllText(Path.Combine(game, "Game.pdb"), "symbols");
      if (withEditor)
        File.Copy(Editor, Path.Combine(game, "ZeroEditor.exe"));
      return game;
    }

    // starts a process in folder with a new home, so the save dialog opens there,
    // then answers each dialog (window name, text typed, key) in turn
    private static string Run(string file, string arguments, string folder, params string[] dialogs)
    {
      // timeout ends a launcher still running after 60 seconds, giving a nonzero exit code that
      // fails the test.
      var start = new ProcessStartInfo("timeout", "60 " + file + " " + arguments);
      start.WorkingDirectory = folder;
      start.RedirectStandardOutput = true;
      start.Environment["MONO_DEBUG"] = "no-gdb-backtrace";
      start.Environment["HOME"] = NewFolder();
      using (var process = Process.Start(start))
      {
        // read while dialogs are answered, so a full output pipe cannot stall the process.
        var output = process.StandardOutput.ReadToEndAsync();
        for (int i = 0; i < dialogs.Length; i += 3)
        {
          // --sync waits for the window; ^ and $ match the whole name only.
          Run("xdotool", "search --sync --onlyvisible --name \"^" + dialogs[i] + "$\"", null);
          Run("xdotool", "type \"" + dialogs[i + 1] + "\"", null);
          Run("xdotool", "key " + dialogs[i + 2], null);
        }
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output.Result;
      }
    }

    // exports the game as name, copies the exe alone into an empty folder and returns its path
    private static string Export(string game, string name)
    {
      var saved = Path.Combine(NewFolder(), name + ".exe");
      Run("mono", Launcher + " " + game + " " + name, Path.GetDirectoryName(saved), "Save As", name + ".exe", "Return");
      var played = Path.Combine(NewFolder(), name + ".exe");
      // played from an otherwise empty folder, so the exe must carry the game itself.
      File.Copy(saved, played);
      return played;
    }

    // the game folder given as it is and with a trailing slash
    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public void ExportThenPlay(string slash)
    {
      var name = Path.GetFileName(NewFolder());
      var played = Export(NewGame(true) + slash, name);
      var bytes = File.ReadAllBytes(played);
      // an exported exe ends with the ten-byte marker.
      Assert.Equal("ZEROLAUNCH", System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - 10, 10));

      var project = Path.Combine(Path.GetTempPath(), name + "ZeroProject");
      var expected = "/play " + Path.Combine(project, "Project.zeroproj");
      Assert.Contains(expected, Run("mono", played, Path.GetDirectoryName(played)));
      Assert.True(File.Exists(Path.Combine(project, "Levels", "One.level")));
      Assert.False(File.Exists(Path.Combine(project, "Game.pdb")));

      //a second play replaces the old folder
      File.WriteAllText(Path.Combine(project, "Old.txt"), "old");
      Assert.Contains(expected, Run("mono", played, Path.GetDirectoryName(played)));
      Assert.False(File.Exists(Path.Combine(project, "Old.txt")));
    }

    [Fact]
    public void CancelWritesNothing()
    {
      var folder = NewFolder();
      Run("mono", Launcher + " " + NewGame(true) + " Game", folder, "Save As", "Game.exe", "Escape");
      Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void OneArgumentShowsMessageAndWritesNothing()
    {
      var folder = NewFolder();
      // only the game folder is given, so the name is typed, then the message is closed.
      Run("mono", Launcher + " " + NewGame(true), folder, "Save As", "Game.exe", "Return", "OK", "", "Return");
      Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void PlayWithoutEditorShowsMessage()
    {
      var played = Export(NewGame(false), "NoEditor");
      // without ZeroEditor.exe in the game the stub never runs, so nothing prints /play.
      Assert.DoesNotContain("/play", Run("mono", played, Path.GetDirectoryName(played), "OK", "", "Return"));
    }
  }
}
