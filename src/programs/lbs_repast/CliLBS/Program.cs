/// <summary>
/// Entry point that passes the command-line arguments to Microsoft.Research.LBS.Main.main and
/// returns its result as the process exit code.
/// </summary>
static class Program
{
  static int Main(string[] args)
  {
    return Microsoft.Research.LBS.Main.main(args);
  }
}
