/*
 * Runs the built CliLBS.dll through dotnet in a temporary folder, as a user would. It then reads
 * back the console output and the tab-separated files the program writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CliLBS.Tests
{
  // Starts the built CliLBS.dll in a temporary folder, as a user runs it, and reads what it writes.
  public class Cli
  {
    /// <summary>
    /// Each Cli gets its own new folder, so tests never see one another's files.
    /// </summary>
    public readonly string dir = Directory.CreateTempSubdirectory("clilbs").FullName;

    public string Write(string name, string text)
    {
      File.WriteAllText(Path.Combine(dir, name), text);
      return name;
    }

    public string Run(params string[] args)
    {
      ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CliLBS.dll"));
      foreach (string a in args)
      {
        info.ArgumentList.Add(a);
      }
      using (Process p = Process.Start(info))
      {
        // Standard output is read to its end before standard error, and the two are returned
        // joined in that order.
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
      }
    }

    public string[] Header(string file)
    {
      return File.ReadLines(Path.Combine(dir, file)).First().Split('\t');
    }

    public double[][] Rows(string file)
    {
      return File.ReadAllLines(Path.Combine(dir, file)).Skip(1).Where(l => l.Trim() != "").Select(l => l.Trim().Split('\t').Select(double.Parse).ToArray()).ToArray();
    }
  }
}
