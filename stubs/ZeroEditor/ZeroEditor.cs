using System;
using System.IO;

namespace ZeroLauncher
{
  // stand-in for ZeroEditor.exe, the zero engine's editor, which can't be had here:
  // prints the arguments it got and the text of the project it was asked to play
  static class ZeroEditor
  {
    static void Main(string[] arguments)
    {
      Console.WriteLine(string.Join(" ", arguments));

      if (arguments.Length >= 2 && arguments[0] == "/play")
        Console.WriteLine(File.ReadAllText(arguments[1]));
    }
  }
}
