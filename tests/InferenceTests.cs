/*
 * Writes data generated from a known decay rate and runs the program with -inference. It then
 * compares the recovered rate and the fitted curves with the known values.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CliLBS.Tests
{
  public class InferenceTests
  {
    static void WriteData(Cli cli, string name, double a0)
    {
      Directory.CreateDirectory(Path.Combine(cli.dir, "data"));
      // Eleven points at times 0 to 5 in steps of 0.5, with A = a0·exp(-0.25 i) = a0·exp(-0.5 t),
      // so the true k is 0.5.
      cli.Write("data/" + name + ".txt", "Time\tA\n" + string.Join("\n", Enumerable.Range(0, 11).Select(i => i * 0.5 + "\t" + a0 * Math.Exp(-0.25 * i))));
    }

    const string Program = "directive parameters [k = 0.2, (0.01, 2.0); a0 = 100]\ndirective inference {burnin = 100; samples = 50; thin = 2; noise = 1.0}\ninit A a0 | A ->{k}\n";

    [Fact]
    public void Inference_finds_the_parameter_of_the_data()
    {
      Cli cli = new Cli();
      WriteData(cli, "d1", 100);
      cli.Write("decay.lbs", "directive data [d1]\n" + Program);
      Assert.Contains("Iteration 0: log-likelihood", cli.Run("decay.lbs", "-inference", "data"));
      string trial = Path.Combine(cli.dir, "decay_inference/Trial0");
      Assert.True(File.Exists(Path.Combine(trial, "decay.lbs")));
      Assert.Contains("Best log-likelihood", File.ReadAllText(Path.Combine(trial, "final_out.txt")));
      Assert.Equal(new[] { "iteration", "likelihood", "k" }, cli.Header("decay_inference/Trial0/posterior.tsv"));
      // Column 2 of the posterior is k, after the iteration and likelihood columns.
      Assert.Equal(0.5, cli.Rows("decay_inference/Trial0/posterior.tsv").Average(r => r[2]), 0.02);
      Assert.Equal(100 * Math.Exp(-2.5), cli.Rows("decay_inference/Trial0/output.tsv").Last()[1], 1.0);
      cli.Run("decay.lbs", "-inference", "data", "-multicore");
      // The second run writes Trial1 beside Trial0, so each run gets the next trial number.
      Assert.Equal(0.5, cli.Rows("decay_inference/Trial1/posterior.tsv").Average(r => r[2]), 0.02);
    }

    [Fact]
    public void Each_data_set_is_fitted_by_its_sweep_combination()
    {
      Cli cli = new Cli();
      WriteData(cli, "d1", 100);
      WriteData(cli, "d2", 50);
      cli.Run(cli.Write("decay.lbs", "directive data [d1; d2]\ndirective sweep s1 = {a0 = [100.0, 50.0]}\n" + Program), "-inference", "data");
      double[] last = cli.Rows("decay_inference/Trial0/s1.tsv").Last();
      // The last row holds, for each data set in turn, the time 5 and the fitted A: 100·exp(-2.5)
      // ≈ 8.2 for d1 and 50·exp(-2.5) ≈ 4.1 for d2.
      Assert.Equal(new double[] { 5, 100 * Math.Exp(-2.5), 5, 50 * Math.Exp(-2.5) }, last, (x, y) => Math.Abs(x - y) < 1.0);
    }
  }
}
