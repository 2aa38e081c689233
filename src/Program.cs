/*
 * The executable both packages and plays a project. At startup it reads its own bytes and checks
 * whether they end with a footer marker. If they don't, it shows the Saving form. A worker thread
 * then zips the folder named on the command line and writes a copy of the executable with the zip,
 * its 4-byte length and the footer appended to the path in ExeToSave. If the footer is present,
 * the worker cuts the zip out, extracts it to a temp folder and starts the engine in play mode.
 * The UI thread runs the Loading form and joins the worker at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Threading;

namespace ZeroLauncher
{
  static class Program
  {
    /// <summary>
    /// Appended one byte per character as the very last bytes of a packaged executable, so finding
    /// it at the end marks the file as embedded.
    /// </summary>
    private const string Footer = "ZEROLAUNCH";
    private const string EngineExe = "ZeroEditor.exe";
    private const string ProjectFile = "Project.zeroproj";

    /// <summary>
    /// Added to the executable's name to form the extraction folder, e.g. "Game.exe" gives
    /// "&lt;temp&gt;\GameZeroProject".
    /// </summary>
    private const string TempAppend = "ZeroProject";

    private const int CompressionLevel = 3;

    private static Thread WorkerThread;
    /// <summary>
    /// Destination for the packaged executable; Main quits without packaging if this is still null
    /// after the Saving form closes.
    /// </summary>
    public static string ExeToSave;

    private class RunInfo
    {
      /// <summary>
      /// Holds the same bytes as Bytes; the array form is needed for BitConverter, while the list
      /// form is extended when packaging.
      /// </summary>
      public byte[] ByteArray;
      public List<byte> Bytes;
      public bool IsEmbeddedProject;
    }

    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      var runInfo = GetRunInfo();

      if (!runInfo.IsEmbeddedProject)
      {
        Application.Run(new Saving());
        if (ExeToSave == null)
          return;
      }

      var loading = new Loading();
      // The work runs off the UI thread so the Loading form's message loop stays responsive while
      // zipping or extracting.
      WorkerThread = new Thread(ExtractOrEmbed);
      WorkerThread.Start(runInfo);

      if (runInfo.IsEmbeddedProject)
      {
        //extract
        Application.Run(loading);
      }
      else
      {
        //embed
        loading.DisplayText = "Saving";
        loading.Focus();
        Application.Run(loading);
      }

      // Waits for the worker so the write or launch finishes even after the form closes.
      WorkerThread.Join();
    }

    public static bool IsDoneExtracting()
    {
      // Reports whether the worker has finished, whether it was extracting or embedding.
      return !WorkerThread.IsAlive;
    }


    private static RunInfo GetRunInfo()
    {
      RunInfo runInfo = new RunInfo();
      runInfo.ByteArray = File.ReadAllBytes(Application.ExecutablePath);
      runInfo.Bytes = runInfo.ByteArray.ToList();

      //assume it is embedded until the footer does not match

      runInfo.IsEmbeddedProject = true;

      // Compares from the end backwards: the last byte must equal 'H', the one before it 'C', and
      // so on across all ten footer characters.
      for (int i = 0; i < Footer.Length; ++i)
      {
        if (runInfo.Bytes[runInfo.Bytes.Count - i - 1] != (byte)Footer[Footer.Length - i - 1])
        {
          runInfo.IsEmbeddedProject = false;
          break;
        }
      }

      return runInfo;
    }

    private static void ExtractOrEmbed(object obj)
    {
      var runInfo = obj as RunInfo;

      if (runInfo.IsEmbeddedProject)
      {
        //the footer is preceded by the zip length, which is preceded by the zip itself
        int endOfFile = runInfo.Bytes.Count - Footer.Length - 4;

        // Reads in machine byte order, matching BitConverter.GetBytes used when writing.
        int zipLength = BitConverter.ToInt32(runInfo.ByteArray, endOfFile);
        int zipStart = endOfFile - zipLength;

        List<byte> zipBytes = new List<byte>();

        for (int i = 0; i < zipLength; ++i)
          zipBytes.Add(runInfo.Bytes[zipStart + i]);

        var tempLocation = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Application.ExecutablePath) + TempAppend);

        try
        {
          // Removes a previous extraction so stale files from an older payload don't remain.
          if (Directory.Exists(tempLocation))
            Directory.Delete(tempLocation, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
          //files of an engine that still runs can't be deleted
          MessageBox.Show("Could not replace the project folder '" + tempLocation + "': " + e.Message);
          return;
        }

        //now unwrap it
        ExtractZipFile(zipBytes.ToArray(), tempLocation);

        //kick off the file now
        var exePath = Path.Combine(tempLocation, EngineExe);
        var zeroProject = Path.Combine(tempLocation, ProjectFile);

        if (File.Exists(exePath) && File.Exists(zeroProject))
        {
          // The project path is quoted so paths containing spaces reach the engine as one
          // argument.
          Process.Start(exePath, "/play \"" + zeroProject + "\"");
        }
        else
          MessageBox.Show("Zero engine executable or project file not found! '" + exePath + "' '" + zeroProject + "'");
      }
      else
      {
        var arguments = Environment.GetCommandLineArgs();

        // Index 0 is the program path, so two user arguments are needed; only the folder is read
        // here, and the output path comes from ExeToSave.
        if (arguments.Length >= 3)
        {
          var folderName = arguments[1];

          var zipBytes = ZipFolder(folderName);
          // Appends to this executable's own bytes, which carry no footer on this branch, so the
          // output holds exactly one payload.
          runInfo.Bytes.AddRange(zipBytes);
          runInfo.Bytes.AddRange(BitConverter.GetBytes(zipBytes.Length));

          for (int i = 0; i < Footer.Length; ++i)
            runInfo.Bytes.Add((byte)Footer[i]);

          File.WriteAllBytes(ExeToSave, runInfo.Bytes.ToArray());
        }
        else
        {
          MessageBox.Show("Improper number of arguments <folder> <name>");
        }
      }
    }

    private static byte[] ZipFolder(string folderName)
    {
      MemoryStream outputMemStream = new MemoryStream(1024 * 4);
      ZipOutputStream zipStream = new ZipOutputStream(outputMemStream);

      zipStream.SetLevel(CompressionLevel);

      // Strips the root and its separator from entry names, e.g. "C:\Proj" gives 8, so
      // "C:\Proj\a.txt" becomes "a.txt".
      int folderOffset = folderName.Length + (folderName.EndsWith("\\") || folderName.EndsWith("/") ? 0 : 1);

      CompressFolder(folderName, zipStream, folderOffset);

      // Closing also closes the MemoryStream; ToArray still returns its contents afterwards.
      zipStream.IsStreamOwner = true;
      zipStream.Close();

      return outputMemStream.ToArray();
    }

    private static void CompressFolder(string path, ZipOutputStream zipStream,
        int folderOffset)
    {
      string[] files = Directory.GetFiles(path);

      foreach (string filename in files)
      {
        var extension = Path.GetExtension(filename);
        // Debug symbol and compiled Python files are left out of the package.
        if (extension == ".pdb" || extension == ".pyc")
          continue;

        FileInfo fi = new FileInfo(filename);

        string entryName = filename.Substring(folderOffset);
        entryName = ZipEntry.CleanName(entryName);

        ZipEntry newEntry = new ZipEntry(entryName);
        newEntry.DateTime = fi.LastWriteTime;

        newEntry.Size = fi.Length;

        zipStream.PutNextEntry(newEntry);

        // Zip the file in buffered chunks
        byte[] buffer = new byte[1024 * 4];
        using (FileStream streamReader = File.OpenRead(filename))
        {
          StreamUtils.Copy(streamReader, zipStream, buffer);
        }
        zipStream.CloseEntry();
      }

      string[] folders = Directory.GetDirectories(path);

      foreach (string folder in folders)
      {
        // The same offset is passed down so nested entries stay relative to the top folder, e.g.
        // "sub/b.txt".
        CompressFolder(folder, zipStream, folderOffset);
      }
    }

    private static void ExtractZipFile(byte[] bytes, string outFolder)
    {
      ZipFile zf = null;

      try
      {
        MemoryStream ms = new MemoryStream(bytes);
        zf = new ZipFile(ms);

        // The trailing separator keeps the prefix check from accepting a sibling folder such as
        // "GameZeroProjectX".
        string baseFolder = Path.GetFullPath(outFolder);
        if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
          baseFolder += Path.DirectorySeparatorChar;

        foreach (ZipEntry zipEntry in zf)
        {
          if (!zipEntry.IsFile)
          {
            continue;           // Ignore directories
          }
          String entryFileName = zipEntry.Name;

          String fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));
          // Entries whose names contain ".." segments can resolve outside the output folder; these
          // are not written.
          if (!fullZipToPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            continue;           // Ignore entries that resolve outside the output folder

          byte[] buffer = new byte[1024 * 4];
          Stream zipStream = zf.GetInputStream(zipEntry);
          string directoryName = Path.GetDirectoryName(fullZipToPath);
          if (directoryName.Length > 0)
            Directory.CreateDirectory(directoryName);

          using (FileStream streamWriter = File.Create(fullZipToPath))
          {
            StreamUtils.Copy(zipStream, streamWriter, buffer);
          }
        }
      }
      finally
      {
        if (zf != null)
        {
          // Runs even if extraction throws, and also closes the MemoryStream.
          zf.IsStreamOwner = true;
          zf.Close();
        }
      }
    }
  }
}
