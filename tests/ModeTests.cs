/*
 * Runs small models under each simulator mode and checks the files against exact answers. These
 * are closed-form decay for the ODE solvers, the reversible chain's mean and marginals for CME,
 * and state and transition counts for -states. JIT must match a seeded stochastic run, spatial
 * diffusion must conserve mass, and hybrid output must match binomial statistics.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CliLBS.Tests
{
  public class ModeTests
  {
    const string Reversible = "directive sample 5.0 10\ndirective parameters [k1 = 1.0; k2 = 0.5]\ninit A 3 |\nA <->{k1}{k2} B\n";

    [Theory]
    [InlineData("Sundials", "sundials")]
    [InlineData("SundialsStiff", "sundialsstiff")]
    public void Sundials_matches_the_closed_form(string mode, string file)
    {
      Cli cli = new Cli();
      cli.Run(cli.Write("decay.lbs", "directive sample 10.0 10\ndirective parameters [k = 0.5]\ninit A 100 | A ->{k}"), "-simulate", "-simulator", mode);
      // The output file name is the mode name in lower case.
      double[][] rows = cli.Rows("decay_simulation/" + file + ".tsv");
      Assert.Equal(11, rows.Length);
      Assert.All(rows, r => Assert.Equal(100 * Math.Exp(-0.5 * r[0]), r[1], 1e-3));
    }

    [Fact]
    public void Cme_gives_expected_values_and_marginals()
    {
      Cli cli = new Cli();
      cli.Run(cli.Write("rev.lbs", Reversible), "-simulate", "-simulator", "Cme");
      // Each of three molecules is A with equilibrium chance k2/(k1+k2) = 1/3 and relaxes at rate
      // k1+k2 = 1.5, so mean A = 1 + 2·exp(-1.5t).
      Assert.All(cli.Rows("rev_simulation/cme.tsv"), r => Assert.Equal(1 + 2 * Math.Exp(-1.5 * r[0]), r[1], 1e-4));
      Assert.Equal(new[] { "Time", "A = 0", "A = 1", "A = 2", "A = 3" }, cli.Header("rev_simulation/marginal_A.tsv"));
      double[][] marginal = cli.Rows("rev_simulation/marginal_A.tsv");
      Assert.Equal(11, marginal.Length);
      // In every row the probabilities of A = 0 to 3 must add up to one.
      Assert.All(marginal, r => Assert.Equal(1.0, r.Skip(1).Sum(), 1e-5));
    }

    [Fact]
    public void States_counts_the_chain()
    {
      Cli cli = new Cli();
      string output = cli.Run(cli.Write("rev.lbs", Reversible), "-states");
      Assert.Contains("Number of terminal states: 0", output);
      // With three molecules A can be 0 to 3, giving four states. Each neighbouring pair has one
      // forward and one backward move, giving six transitions.
      Assert.Contains("Number of states: 4", output);
      Assert.Contains("Number of transitions: 6", output);
      Assert.Contains("State space computation finished!", output);
    }

    [Fact]
    public void Jit_runs_the_stochastic_process_over_the_chain()
    {
      Cli cli = new Cli();
      cli.Write("rev.lbs", "directive seed 5\n" + Reversible);
      Assert.Contains("Number of states: 4", cli.Run("rev.lbs", "-simulate", "-simulator", "JIT", "-states"));
      cli.Run("rev.lbs", "-simulate", "-simulator", "Stochastic");
      Assert.Equal(new[] { "Time", "A", "B" }, cli.Header("rev_simulation/jit.tsv"));
      // With the same seed, the JIT run must reproduce the stochastic run row for row.
      Assert.Equal(cli.Rows("rev_simulation/stochastic.tsv"), cli.Rows("rev_simulation/jit.tsv"));
    }

    [Fact]
    public void Spatial_diffuses_on_the_grid()
    {
      Cli cli = new Cli();
      const string spatial = "directive sample 1.0 4\ndirective simulation spatial\ndirective diffusion A 0.1\ninit A 10\n";
      cli.Run(cli.Write("line.lbs", "directive spatial {dimensions = 1; nx = 5; xmax = 1.0}\n" + spatial), cli.Write("square.lbs", "directive spatial {dimensions = 2; nx = 2; xmax = 1.0}\n" + spatial), "-simulate");
      // Five points over 0 to 1 lie 0.25 apart, and all 10 units start in the middle cell.
      Assert.Equal(new[] { "Time", "0", "0.25", "0.5", "0.75", "1" }, cli.Header("line_simulation/spatial.tsv"));
      double[][] rows = cli.Rows("line_simulation/spatial.tsv");
      Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0 }, rows[0]);
      Assert.All(rows, r => Assert.Equal(10, r.Skip(1).Sum(), 1e-5));
      // Diffusion keeps the total at 10 while moving more than 1 unit into the x = 0 cell by time
      // 1.
      Assert.True(rows.Last()[1] > 1);
      Assert.Equal(new[] { "Time", "x=0, y=0", "x=0, y=1", "x=1, y=0", "x=1, y=1" }, cli.Header("square_simulation/spatial.tsv"));
    }

    [Fact]
    public void Hybrid_gives_mean_and_standard_deviation()
    {
      Cli cli = new Cli();
      cli.Run(cli.Write("decay.lbs", "directive sample 2.0 4\ndirective simulation hybrid\ndirective parameters [k = 0.5]\ninit A 100 | A ->{k}"), "-simulate");
      Assert.Equal(new[] { "Time", "A (Mean)", "A (Std)" }, cli.Header("decay_simulation/mean_std.tsv"));
      foreach (double[] r in cli.Rows("decay_simulation/mean_std.tsv"))
      {
        // Each molecule survives to time t with chance p, so the count is binomial with mean 100p
        // and standard deviation √(100p(1−p)).
        double p = Math.Exp(-0.5 * r[0]);
        Assert.Equal(100 * p, r[1], 1e-3);
        Assert.Equal(Math.Sqrt(100 * p * (1 - p)), r[2], 1e-3);
      }
    }
  }
}
