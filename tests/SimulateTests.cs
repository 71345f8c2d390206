/*
 * Checks the -simulate command line end to end: the default mode, overriding it with -simulator,
 * seeding, sweeps and the progress step. It also covers running several programs with -multicore
 * and the messages for bad options or faulty program text.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Research.ModellingEngine;
using Xunit;

namespace CliLBS.Tests
{
  public class SimulateTests
  {
    const string Decay = "directive sample 10.0 10\ndirective parameters [k = 0.5]\ninit A 100 |\nA ->{k} B\n";

    /// <summary>
    /// Sample 10.0 10 gives 11 rows at times 0 to 10. A must follow 100·exp(-kt), and since each
    /// decayed A becomes a B, B must equal 100 − A.
    /// </summary>
    static void AssertDecay(double[][] rows, double k, double tolerance)
    {
      Assert.Equal(11, rows.Length);
      foreach (double[] r in rows)
      {
        Assert.Equal(100 * Math.Exp(-k * r[0]), r[1], tolerance);
        Assert.Equal(100 - r[1], r[2], tolerance);
      }
    }

    [Fact]
    public void Simulate_writes_the_program_mode_with_progress()
    {
      Cli cli = new Cli();
      string output = cli.Run(cli.Write("decay.lbs", Decay), "-simulate");
      // Without -step, progress is reported every 10%.
      Assert.Contains(": 10% done...", output);
      Assert.Contains("Time elapsed during simulation", output);
      Assert.Equal(new[] { "Time", "A", "B" }, cli.Header("decay_simulation/deterministic.tsv"));
      AssertDecay(cli.Rows("decay_simulation/deterministic.tsv"), 0.5, 1e-4);
      Assert.Equal(10.0, cli.Rows("decay_simulation/deterministic.tsv").Last()[0]);
    }

    [Fact]
    public void Simulator_option_overrides_the_mode()
    {
      Cli cli = new Cli();
      cli.Write("decay.lbs", Decay);
      Assert.Matches(@"Simulation 1: seed \d+", cli.Run("decay.lbs", "-simulate", "-simulator", "Stochastic"));
      double[][] counts = cli.Rows("decay_simulation/stochastic.tsv");
      // Stochastic output holds whole molecule counts, and A + B stays at 100 in every row.
      Assert.All(counts.SelectMany(r => r.Skip(1)), v => Assert.Equal(Math.Round(v), v));
      Assert.All(counts, r => Assert.Equal(100, r[1] + r[2]));
      Assert.True(counts.Last()[1] < counts[0][1]);
      cli.Run("decay.lbs", "-simulate", "-simulator", "DeterministicStiff");
      AssertDecay(cli.Rows("decay_simulation/deterministicstiff.tsv"), 0.5, 1e-3);
    }

    [Fact]
    public void Simulations_repeat_with_the_directive_seed_only()
    {
      Cli cli = new Cli();
      cli.Write("free.lbs", "directive simulation stochastic\n" + Decay);
      cli.Write("seeded.lbs", "directive simulation stochastic\ndirective seed 7\n" + Decay);
      cli.Run("free.lbs", "seeded.lbs", "-simulations", "3");
      double[][] seeded = cli.Rows("seeded_simulation/stochastic1.tsv");
      // With directive seed 7 every repeat is identical; without it the first and third runs
      // differ.
      Assert.Equal(seeded, cli.Rows("seeded_simulation/stochastic3.tsv"));
      Assert.NotEqual(cli.Rows("free_simulation/stochastic1.tsv"), cli.Rows("free_simulation/stochastic3.tsv"));
    }

    [Fact]
    public void Sweep_writes_one_file_per_combination()
    {
      Cli cli = new Cli();
      cli.Run(cli.Write("decay.lbs", "directive sweep s1 = {k = [0.5, 1.0]}\n" + Decay), "-simulate");
      // Each combination gets its own file under the sweep folder, with the value written as the
      // number prints, so 1.0 appears as k=1.
      AssertDecay(cli.Rows("decay_simulation/s1/deterministic_k=0.5.tsv"), 0.5, 1e-4);
      AssertDecay(cli.Rows("decay_simulation/s1/deterministic_k=1.tsv"), 1.0, 1e-4);
    }

    [Fact]
    public void Step_sets_the_progress_interval()
    {
      Cli cli = new Cli();
      string output = cli.Run(cli.Write("decay.lbs", Decay), "-simulate", "-step", "25");
      Assert.Contains(": 25% done...", output);
      Assert.Contains(": 50% done...", output);
      // With -step 25, the 10% mark is not reported.
      Assert.DoesNotContain(": 10% done...", output);
    }

    [Fact]
    public void Multicore_simulates_every_program()
    {
      Cli cli = new Cli();
      // Both programs run in one invocation, and each gets its own output folder named after its
      // file.
      cli.Run(cli.Write("a.lbs", Decay), cli.Write("b.lbs", Decay.Replace("k = 0.5", "k = 1.0")), "-simulate", "-multicore");
      AssertDecay(cli.Rows("a_simulation/deterministic.tsv"), 0.5, 1e-4);
      AssertDecay(cli.Rows("b_simulation/deterministic.tsv"), 1.0, 1e-4);
    }

    [Fact]
    public void Bad_command_lines_print_the_error_or_the_usage()
    {
      Cli cli = new Cli();
      // An unknown simulator name stops the run before any output folder is created.
      string wrong = cli.Run(cli.Write("decay.lbs", Decay), "-simulator", "Fast", "-simulate");
      Assert.Contains("Error: argument of -simulate must be 'Stochastic'", wrong);
      Assert.False(Directory.Exists(Path.Combine(cli.dir, "decay_simulation")));
      // Running with no arguments prints the usage text.
      Assert.Contains("provide one or more filenames followed by options:", cli.Run());
      Assert.Contains("option '-step' expects a number", cli.Run("decay.lbs", "-step", "x"));
    }

    /// <summary>
    /// Each case pairs faulty program text with part of the message it must raise, which names the
    /// problem and, where given, the line of the program text.
    /// </summary>
    [Theory]
    [InlineData("directive parameters [k = 1]\nA ->{q} B", "Unknown parameter q at line 2")]
    [InlineData("directive sample 10\ninit A 1 |\nA ->{1} B }", "expected '|' at line 3")]
    [InlineData("directive simulation fast", "Unknown simulation fast at line 1")]
    [InlineData("directive plot C\ninit A 1", "Unknown species C")]
    [InlineData("init A 1 | A ->{1} B", "Species B has no init line")]
    public void Program_errors_say_what_and_where(string program, string message)
    {
      // The text is parsed and solved in-process through Gui rather than through the CLI, so the
      // thrown exception's message can be checked directly.
      Exception e = Assert.ThrowsAny<Exception>(() => Gui.solve(new Microsoft.FSharp.Core.FSharpRef<bool>(false), Gui.setLBSProgramText(program, Gui.empty)));
      Assert.Contains(message, e.Message);
    }
  }
}
