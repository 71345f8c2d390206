/*
 * Turns simulation results into text. One method writes a header and then the point store into a
 * single string. progress_bucket hands its inputs to AccumulateUntilLimit with a start of zero. A
 * nested printer pads a sweep's reports to a common length, prints them as transposed rows and
 * writes them to a tab-separated file named after the sweep in out_dir.
 */
using System.IO;
using System.Text;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.Research.ModellingEngine;
using FileIo;

namespace Microsoft.Research.LBS
{
  public static partial class Main
  {
    // The progress bucket: the largest multiple of step below percent.
    public static double progress_bucket(double percent, double step)
    {
      return AccumulateUntilLimit(percent, step, 0.0);
    }

    public static string display_simulation_results<a>(Term.t<string, a> sim_term, FSharpList<FSharpList<double>> store, bool std)
    {
      StringBuilder sb = new StringBuilder();
      display_simulation_header<a>(sb, sim_term, std);
      display_pointstore<string, a>(sb, sim_term, store);
      return sb.ToString();
    }

    internal partial class BestReportPrinter
    {
      public override Unit Invoke(string sweep_name, FSharpList<FSharpList<FSharpList<double>>> reports)
      {
        // F# List.max throws on an empty list, so at least one report is needed.
        int max_length = ListModule.Max<int>(ListModule.Map<FSharpList<FSharpList<double>>, int>(new ListLengthSelector(), reports));
        FSharpList<FSharpList<FSharpList<double>>> padded = ListModule.Map<FSharpList<FSharpList<double>>, FSharpList<FSharpList<double>>>(new RowPadder(max_length), reports);
        StringBuilder sb = new StringBuilder();
        PrintTransposedRows(new StringAppender(sb), padded);
        Io.write_file(Path.Combine(out_dir, sweep_name + ".tsv"), sb.ToString());
        return null;
      }
    }
  }
}
