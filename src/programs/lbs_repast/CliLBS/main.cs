/*
 * Command-line driver that loads one or more model program files, runs their simulations,
 * optionally computes a state space, and optionally runs parameter inference. `main` parses the
 * arguments into `FSharpRef` cells through small setter closures, then passes each program to
 * `run`. `run` calls `Gui_of_file`, then `RunSimulations`, then `Simulator.simulate_sweep`, and
 * finally `SweepWriter` calls `write_sweep` and `write_pmap`, which write tab-separated files
 * under a `<name>_simulation` directory. `RunSimulations` creates a pointstores dictionary that
 * `PointstoreOutputterFactory` fills and `SweepWriter` reads, so each run is written from the data
 * it gathered itself. Inference runs after all simulations and writes into a fresh
 * `<name>_inference/TrialN` directory. The many nested `FSharpFunc` subclasses are closures handed
 * to F# list, sequence and async functions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.Research.ModellingEngine;
using FileIo;
using ArgType = Microsoft.FSharp.Text.ArgType;
using SimOutputter = Microsoft.FSharp.Core.FSharpFunc<double, Microsoft.FSharp.Core.FSharpFunc<Microsoft.Research.ModellingEngine.Settings.settings<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<string, double>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Collections.FSharpList<Microsoft.Research.ModellingEngine.Output.t<string>>, Microsoft.FSharp.Core.Unit>>>>;

namespace Microsoft.Research.LBS
{
  public static partial class Main
  {
    /// <summary>
    /// Appends the header line of a results table with no trailing newline. It writes "Time", then
    /// one tab-prefixed column per header. The headers come from the x positions (1-D spatial),
    /// from the (x, y) points (2-D spatial) or from the print species (other modes). With `std`
    /// each header appears twice: first every " (Mean)" label, then every " (Std)" label. For
    /// example, headers [A; B] with `std` give "Time\tA (Mean)\tB (Mean)\tA (Std)\tB (Std)".
    /// </summary>
    public static void display_simulation_header<meta>(StringBuilder sb, Term.t<string, meta> eng, Boolean std) 
    {
      Settings.settings<string> st = eng.settings;
      FSharpList<string> headers; 
      // The simulation mode alone decides which kind of header is built; only the Spatial case
      // reads the grid settings.
      SettingsConstants.sim_mode sim_mode = Settings.get_sim_mode<string>(st);

      if (sim_mode is SettingsConstants.sim_mode.Spatial)
      {
        SettingsConstants.sim_mode.Spatial spatial = ((SettingsConstants.sim_mode.Spatial)sim_mode);
        SettingsConstants.spatial_sim spatialsim = spatial.Item;

        double xmax = Settings.get_xmax<string>(st);
        int nx = Settings.get_nx<string>(st);
        // Builds `nx` evenly spaced positions from 0 to `xmax` inclusive. For example, `nx` = 3
        // and `xmax` = 10 give 0, 5 and 10.
        FSharpList<double> xlocs = ListModule.Initialize<double>(nx, new GridCoordinateFunction(xmax, nx));

        switch (spatialsim.dimensions)
        {
          case 1:
            // In one dimension there is one column per x position, labelled with the default
            // `ToString` of the double.
            headers = ListModule.Map<double, string>(new FloatToTextFunction(), xlocs);
            break;
          case 2:
            // The y axis reuses the same `xmax` and `nx`, so a 2-D grid is square and yields `nx *
            // nx` headers.
            FSharpList<double> ylocs = ListModule.Initialize<double>(nx, new AxisCoordinateFunction(xmax, nx));
            // Each (x, y) pair produced by `Lib.cartesian` becomes a label such as "x=0, y=5", in
            // the order that function returns the pairs.
            headers = ListModule.Map<System.Tuple<double,double>,string>(new PointLabelFormatter(),  Lib.cartesian<double, double>(xlocs, ylocs));
            break;
          default:
            // Spatial dimension counts other than 1 or 2 end the header build with a
            // `MatchFailureException`.
            throw new MatchFailureException("C:\\depot\\BiologyGit\\GEC\\CliLBS\\main.fs", 25, 10);
        }

      } else
      {
        // Species names pass through unchanged; only the `Plottable` formatting shapes the label.
        IdentityStringFunction f = new IdentityStringFunction();
        PlottableToStringFormatter g = new PlottableToStringFormatter(f);
        FSharpList<Expressions.Expressions.t<string>> ps;
        // In JIT mode the print species are computed from the term itself; in all other
        // non-spatial modes they are read from the settings.
        if (Settings.jit_mode<string>(st))
        {
          ps = Term.compute_all_printspecies<string, meta>(eng);
        }
        else
        {
          ps = Settings.get_printspecies<string>(st);
        }
        headers = ListModule.Map<Expressions.Expressions.t<string>, string>(g, ps);
      }

      // Every header gets a leading tab, so the columns line up after the literal "Time" column.
      TabPrefixAppender h = new TabPrefixAppender(sb);
      sb.Append("Time");
      if (std)
      {
        // All mean labels are written before any std label, not interleaved per species.
        ListModule.Iterate<string>(h, ListModule.Map<string,string>(new MeanLabelFormatter(), headers));
        ListModule.Iterate<string>(h, ListModule.Map<string,string>(new StdLabelFormatter(), headers));
      } else {
        ListModule.Iterate<string>(h, headers);
      }
    }

    /// <summary>
    /// Appends a tab and then the default `ToString` of the double, so the text follows the current
    /// culture's number format.
    /// </summary>
    internal static void WriteTabbedValue(StringBuilder sb, double f)
    {
      sb.Append("\t" + f);
    }

    /// <summary>
    /// Writes one data row: the first value without a tab, each later value tab-prefixed, then
    /// "\t0" fillers until the row has `longest` cells. For example, `longest` = 4 and [1; 2] give
    /// "1\t2\t0\t0". A non-null `TailOrNull` means the list is non-empty; an empty row writes
    /// nothing at all, not even padding.
    /// </summary>
    internal static void WritePointRow(StringBuilder sb, int longest, FSharpList<double> points)
    {
      if (points.TailOrNull != null)
      {
        double head = points.HeadOrDefault;
        FSharpList<double> tail = points.TailOrNull;
        sb.Append(head);
        WriteValueAction writeValue = new WriteValueAction(sb);
        ListModule.Iterate<double>(writeValue, tail);
        // The head and tail are joined again only to count the row; the difference from `longest`
        // is how many zero cells are appended.
        Lib.repeat<Unit>(longest - FSharpList<double>.Cons(head, tail).Length, new WriteZeroAction(sb));
      }
    }

    /// <summary>
    /// Appends rows after a header already in `sb`. `MaxLengthFolder` finds the widest row (0 for
    /// an empty store), and then every row is written on its own line and padded to that width.
    /// Each row is preceded by "\r\n", so the text never ends with a newline.
    /// </summary>
    public static void display_pointstore<species, meta>(StringBuilder sb, Term.t<species, meta> eng, FSharpList<FSharpList<double>> pointstore)
    {
      int longest = ListModule.Fold<FSharpList<double>, int>(new MaxLengthFolder(), 0, pointstore);
      ListModule.Iterate<FSharpList<double>>(new WriteRowAction(sb, longest), pointstore);
    }

    /// <summary>
    /// Logs the path before reading, so a failing read is preceded by the name of the file it
    /// tried.
    /// </summary>
    public static string string_of_file(string s)
    {
      Io.println("Loading file: " + s);
      return Io.read_file(s);
    }

    /// <summary>
    /// Reads the program file, loads it with weak typing enabled, solves it, and then replaces the
    /// solved settings with the command-line updates applied on top. `FoldBack` applies the list
    /// from its last element to its head, so the head is applied last and wins.
    /// `SimulatorModeParser` puts each new option at the head, so the last `-simulator` given on
    /// the command line takes effect.
    /// </summary>
    public static Gui.t Gui_of_file(FSharpList<ParseResult.settings_update<String>> settings_updates, string s)
    {
      Gui.t initial = Gui.setWeakTypingOption(true, Gui.empty);
      {
        Io.println("Loading file: " + s);
        string program = Io.read_file(s);
        Gui.t term = Gui.setLBSProgramText(program, initial);
        // `solve` receives a new ref cell holding false; the same pattern is used for
        // `simulate_sweep` and `analyse` below.
        Gui.t solved = Gui.solve(new FSharpRef<Boolean>(false), term);
        return Gui.setSimSettings(ListModule.FoldBack<ParseResult.settings_update<string>, Settings.settings<string>>(new SettingsUpdateApplier(), settings_updates, solved.Item.settings), solved);
      }
    }

    /// <summary>
    /// Chooses, and creates on disk, the output path for one sweep. The sweep key is split at '|'
    /// into a name and a label. The name "output" writes straight into
    /// `&lt;dir&gt;/&lt;program&gt;_simulation/`; any other name gets its own subdirectory, and a
    /// non-empty label is added to the file name. For example, program "m/foo.lbs" with key "k|a=1"
    /// and tag "stochastic2" gives "m/foo_simulation/k/stochastic2_a=1.tsv".
    /// </summary>
    public static string prepare_files_directories(string program, string sweep_key, string tag)
    {
      Tuple<string,string> tupled = Lib.split_string('|', sweep_key);
      string name = tupled.Item1;
      string label = tupled.Item2;
      string progname = Path.GetFileNameWithoutExtension(program);
      string dir = Path.GetDirectoryName(program);
      string subdir1 = Path.Combine(dir, progname + "_simulation");
      string subdir2 = Path.Combine(subdir1, name);
      // Only the exact, case-sensitive name "output" skips the per-sweep subdirectory.
      if (string.Equals(name, "output"))
      {
        // `CreateDirectory` also creates any missing parent directories and does nothing if the
        // directory already exists.
        Directory.CreateDirectory(subdir1);
        return Path.Combine(subdir1, tag + ".tsv");
      } else {
        Directory.CreateDirectory(subdir2);
        if (string.Equals(label, ""))
        {
          return Path.Combine(subdir2, tag + ".tsv");
        }
        else
        {
          return Path.Combine(subdir2, tag + "_" + label + ".tsv");
        }
      }
    }

    /// <summary>
    /// Writes the collected points of one sweep to its file. The file tag is the mode name, or
    /// "mean_std" for hybrid mode, followed by the run number when one is given. For example, a
    /// stochastic mode string with `i` = Some 3 gives a tag ending in "3", while None gives no
    /// suffix. Hybrid mode is the only case that asks `display_simulation_results` for mean and std
    /// columns.
    /// </summary>
    public static void write_sweep<a>(string program, string sweep_key, Term.t<string,a> sim_term, FSharpList<FSharpList<double>> store, FSharpOption<int> i)
    {
      SettingsConstants.sim_mode mode = Settings.get_sim_mode<string>(sim_term.settings);
      Tuple<string, Boolean> tupled;
      if (mode.IsHybrid)
      {
        tupled = new Tuple<string, Boolean>("mean_std", true);
      } else { 
        tupled = new Tuple<string,Boolean>(Settings.string_of_sim_mode(mode), false);
      }
      Boolean std = tupled.Item2;
      string mode_tag = tupled.Item1;
      string iter;
      // A null `FSharpOption` is F#'s None, meaning this is the only run and no number is
      // appended.
      if (i == null)
      {
        iter = "";
      } else {
        int tag = i.Value;
        iter = tag.ToString();
      }
      string trial = mode_tag + iter;
      string dir = prepare_files_directories(program, sweep_key, trial);
      // A failed write is reported on the console but does not throw or stop the remaining sweeps.
      if (Io.write_file(dir, display_simulation_results<a>(sim_term, store, std)))
      {
        Io.println("Wrote CSV file: " + dir);
      } else {
        Io.println("Could NOT write CSV file: " + dir);
      }           
    }

    /// <summary>
    /// Writes a marginal table for one species to "marginal_&lt;species&gt;.tsv". Its header is
    /// "Time" and one column per value from `min` to `max` inclusive, e.g. "A = 0", "A = 1". Each
    /// row is a time followed by that time's array, built by `TimeRowBuilder`. `Map2` requires
    /// `times` and `store` to have the same length and throws otherwise.
    /// </summary>
    public static void write_pmap<a,b>(string program, string sweep_key, string species, Term.t<a,b> sim_term, FSharpList<double> times, FSharpList<double[]> store, int min, int max) 
    {
      string dir = prepare_files_directories(program, sweep_key, "marginal_" + species);
      StringBuilder sb = new StringBuilder();
      sb.Append("Time");
      for (int i = min; i <= max; i++)
      {
        sb.Append("\t" + species + " = " + i);
      }
      display_pointstore<a,b>(sb, sim_term, ListModule.Map2<double,double[],FSharpList<double>>(new TimeRowBuilder(), times, store));
      if (Io.write_file(dir, sb.ToString()))
      {
        Io.println("Wrote CSV file: " + dir);
      } else {
        Io.println("Could NOT write CSV file: " + dir);
      }  
    }

    /// <summary>
    /// Keeps adding `n` to `total` while the next sum stays below `f`, and returns the last total
    /// below `f`. For example, `f` = 10, `n` = 3, `total` = 0 steps through 3, 6 and 9, then stops
    /// because 12 ≥ 10, returning 9. This requires `n` &gt; 0 whenever `total + n &lt; f`;
    /// otherwise the loop does not end.
    /// </summary>
    internal static double AccumulateUntilLimit(double f, double n, double total)
    {
      while (true)
        if (total + n >= f)
          return total;
        else{
          total = total + n;
        }
    }

    /// <summary>
    /// Wraps `SweepWriter` as the curried callback type that `simulate_sweep` expects.
    /// </summary>
    internal static FSharpFunc<string, FSharpFunc<Simulator.t<string, options>, Unit>> CreateSweepWriter<options>(int simulations, string s, int i, Dictionary<string,FSharpRef<FSharpList<FSharpList<double>>>> pointstores)
    {
      return new SweepWriter<options>(simulations, s, i, pointstores);
    }

    /// <summary>
    /// Runs one simulation pass of a solved program and writes every sweep it produces. Outputters
    /// created per sweep key fill a dictionary local to this call, and `SweepWriter` then writes
    /// from that same dictionary. Keeping it local means concurrent calls from the multicore path
    /// never share point stores. The wall-clock time of the sweep is printed afterwards.
    /// </summary>
    internal static void RunSimulations(int simulations, double step, string s, Gui.t g, double endtime, double printinterval, int i)
    {
      Dictionary<string,FSharpRef<FSharpList<FSharpList<double>>>> pointstores = Hashtable.empty<string,FSharpRef<FSharpList<FSharpList<double>>>>() ;  
      PointstoreOutputterFactory outputters = new PointstoreOutputterFactory(step, endtime, printinterval, pointstores);
      Gui.sim sim = Gui.initialise_simulator(g, outputters);
      Simulator.t<string,FileIo.Options.t> simk = sim.Item;
      // Only SSA simulators report their seed; a missing seed is printed as -1.
      if (simk.simulator.IsSSA)
      {
        FSharpOption<int> seed = Settings.get_seed<string>(Simulator.get_term<string, FileIo.Options.t>(simk).settings);
        System.Console.WriteLine("  Simulation {0}: seed {1}", i, seed == null ? -1 : seed.Value); 
      }
      System.Diagnostics.Stopwatch watch1 = new System.Diagnostics.Stopwatch();
      watch1.Start();
      Simulator.simulate_sweep<string,FileIo.Options.t>(simk, new FSharpRef< Boolean >(false), CreateSweepWriter<FileIo.Options.t>(simulations,s,i,pointstores));
      watch1.Stop();
      // `ElapsedMilliseconds` is a whole number of milliseconds; dividing by 1000.0 gives seconds,
      // e.g. 2500 ms prints as 2.5.
      double elapsedTime = watch1.ElapsedMilliseconds / 1000.0;
      // This is an F# printf format, so "%f" takes the double passed to the returned function.
      PrintfFormat<FSharpFunc<double,Unit>,TextWriter,Unit,Unit,double> elapsed_format = new PrintfFormat<FSharpFunc<double,Unit>,TextWriter,Unit,Unit,double>("\nTime elapsed during simulation: %f seconds\n");
      PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<double,Unit>>(Console.Out, elapsed_format).Invoke(elapsedTime);
    }

    /// <summary>
    /// Processes one program file. It loads and solves it with the settings updates, evaluates end
    /// time and print interval in the parameter environment, and runs simulations numbered 1 to
    /// `simulations`. With `multicore` the simulations run as parallel asyncs; otherwise they run
    /// one after another. If requested, it then computes the state space. With `simulations` = 0 no
    /// simulation runs at all.
    /// </summary>
    public static void run<a>(Boolean multicore, int simulations, Boolean profile, Main.exports export, double step, a opts, FSharpList<ParseResult.settings_update<string>> settings_updates, string s)
    {
      Gui.t g = Gui_of_file(settings_updates, s);
      {
        FSharpFunc<string, double> env_func = Settings.get_param_env<string>(g.Item.settings);
        // End time and print interval are expressions and must be evaluated with the parameter
        // environment before use as numbers.
        double endtime = Expressions.Value.eval(env_func, Settings.get_endtime<string>(g.Item.settings));
        double printinterval = Expressions.Value.eval(env_func, Settings.get_printinterval<string>(g.Item.settings));

        FSharpAsync<Unit[]> tasks;
        if (multicore)
        {
          // `RangeInt32(1, 1, simulations)` yields 1..`simulations` and is empty when
          // `simulations` < 1. `Parallel` starts one delayed async per run number, and
          // `RunSynchronously` blocks until all of them finish.
          tasks = FSharpAsync.Parallel<Unit>(ListModule.Map<int, FSharpAsync<Unit>>(new SimulationAsyncFactory(simulations, step, s, g, endtime, printinterval), SeqModule.ToList<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(1, 1, simulations)))));
          FSharpAsync.RunSynchronously<Unit[]>(tasks, null, null);
        } else {
          int j = 1;
          // Guards the do-while so that zero or negative counts run nothing; the loop then visits
          // `j` = 1..`simulations` exactly once each.
          if (simulations >= j)
          {
            do
            {
              RunSimulations(simulations, step, s, g, endtime, printinterval, j);
              j++;
            }
            while (j != simulations + 1);
          }
        }
        if (export.export_states)
        {
          Io.println("Starting state space computation...");
          double t1 = Microsoft.FSharp.Compatibility.OCaml.SysModule.time();
          // State-space analysis always uses the JIT stochastic mode. It runs on a copy `g1`; the
          // solved program `g` used above is left unchanged.
          Gui.t g1 = Gui.setSimulatorMode(SettingsConstants.sim_mode.NewStochastic(new SettingsConstants.stochastic_sim(SettingsConstants.stoch_alg.JIT)), g);
          Gui.state_space state_space = Gui.analyse(new FSharpRef<Boolean>(false), g1);
          StatespaceJIT.state_space<string, FileIo.Options.t> ss = state_space.Item;
          FSharpList<StatespaceJIT.state_info<string, FileIo.Options.t>> l = StatespaceJIT.get_state_list<string, FileIo.Options.t>(ss);
          // Tuple order is (total states, terminal states, transitions).
          Tuple<int, int, int> statistics = StatespaceJIT.get_state_space_statistics<string, FileIo.Options.t>(l);
          int terminalStates = statistics.Item2;
          int totalStates = statistics.Item1;
          int totalTransitions = statistics.Item3;
          double t3 = Microsoft.FSharp.Compatibility.OCaml.SysModule.time();
          Io.println("Number of terminal states: " + terminalStates);
          Io.println("Number of states: " + totalStates);
          Io.println("Number of transitions: " + totalTransitions);
          // The timing line is printed only with `profile`; the start and finish messages are
          // printed in every case.
          string report = "State space computation took " + Lib.display_float(t3-t1) + "s.";
          if (profile)
          {
            Io.println(report);
          }
          Io.println("State space computation finished!");
        }
      }
    }

    /// <summary>
    /// Opens a data file from the data directory, adding ".txt" when the name does not already end
    /// with it. For example, "run1" becomes "&lt;data_dir&gt;/run1.txt", while "run1.txt" is kept
    /// as is. The check is case-sensitive. The caller owns the returned stream.
    /// </summary>
    public static Stream read_data_file(string data_dir, string data_file_name)
    {
      string path = Path.Combine(data_dir, data_file_name);
      string data_path;
      if (path.EndsWith(".txt"))
      {
        data_path = path;
      } else {
        data_path = path + ".txt";
      }
      Io.println("Loading data file: " + data_path);
      return File.OpenRead(data_path);
    }

    internal static void PrintTransposedRows(FSharpFunc<string, Unit> print, FSharpList<FSharpList<FSharpList<double>>> todo)
    {
      while (ListModule.Head<FSharpList<FSharpList<double>>>(todo).TailOrNull != null)
      {
        FSharpList<FSharpList<double>> first_rows = ListModule.Map<FSharpList<FSharpList<double>>, FSharpList<double>>(new FirstRowSelector(), todo);
        FSharpList<FSharpList<FSharpList<double>>> rest_rows = ListModule.Map<FSharpList<FSharpList<double>>, FSharpList<FSharpList<double>>>(new RestRowsSelector(), todo);

        // Numbers are rendered with `Lib.display_float`, not the plain `ToString` used by the
        // simulation files.
        string line = Lib.string_of_list<double>(new FloatFormatter(), "\t", ListModule.Concat<double>(first_rows));
        print.Invoke(line);
        print.Invoke(Lib.newline);
        todo = rest_rows;
      }
    }

    /// <summary>
    /// Groups the simulation reports of an improvement report by sweep name and hands each group to
    /// `BestReportPrinter` with the output directory. The list is reversed before each report is
    /// consed onto its group, so groups keep the original report order. For example, r1, r2, r3 in
    /// one sweep are visited as r3, r2, r1 and end up as [r1; r2; r3].
    /// </summary>
    public static void print_best<species>(string out_dir, Filzbach.improvement_report<species> ir)
    {
      Dictionary<string, FSharpList<FSharpList<FSharpList<double>>>> data_hash = Hashtable.empty<string, FSharpList<FSharpList<FSharpList<double>>>>();

      FSharpFunc<Filzbach.sim_report<species>, Unit> f = new SimReportCollector<species>(data_hash);
      ListModule.Iterate<Filzbach.sim_report<species>>(f, ListModule.Reverse<Filzbach.sim_report<species>>(ir.sim_reports));

      Hashtable.iter<string, FSharpList<FSharpList<FSharpList<double>>>>(new BestReportPrinter(out_dir), data_hash);
    }

    /// <summary>
    /// Returns the first index, starting at `trial`, for which no "Trial&lt;n&gt;/" directory
    /// exists. For example, with Trial0 and Trial1 present and `trial` = 0 it returns 2. The check
    /// and the later `CreateDirectory` are separate steps.
    /// </summary>
    internal static int NextTrialIndex(string outDir, int trial)
    {
      while (true)
      {
        if (Directory.Exists(Path.Combine(outDir, "Trial" + trial + "/")))
        {
          trial = trial + 1;
        } else {
          break;
        }
      }
      return trial;
    }

    /// <summary>
    /// Formats each double with `ToString` and joins them with tabs, e.g. [1.5; 2] gives "1.5\t2".
    /// `Seq.reduce` throws on an empty sequence, so a sample must have at least one value.
    /// </summary>
    internal static string JoinTabSeparated(IEnumerable<double> line)
    {
      return SeqModule.Reduce<string>(new TabJoiner(), SeqModule.Map<double, string>(new DoubleToTextFunction(), line));
    }

    /// <summary>
    /// Runs parameter inference for one program. It creates a new `&lt;name&gt;_inference/TrialN/`
    /// directory, copies the program text into it, and runs Filzbach with callbacks. Those
    /// callbacks write the posterior to "posterior.tsv", track the latest improvement report and
    /// capture log text. After the run, the best report's simulation data is printed into the trial
    /// directory and the log text is saved as "final_out.txt".
    /// </summary>
    public static void do_inference(Boolean multicore, double step, FileIo.Options.t opts, FSharpList<ParseResult.settings_update<string>> settings_updates, string dataDir, string programFilename)
    {
      Io.println("Starting inference");
      string name = Path.GetFileNameWithoutExtension(programFilename);
      string dir = Path.GetDirectoryName(programFilename);
      string subdir1 = Path.Combine(dir, name + "_inference");
      int num = Main.NextTrialIndex(subdir1, 0);
      string trial = Path.Combine(subdir1, "Trial" + num + "/");
      Directory.CreateDirectory(trial);
      Io.println("Loading file: " + programFilename);
      string s = Io.read_file(programFilename);
      // The program is read here only to keep a copy beside the results; `Gui_of_file` reads the
      // file again for the actual run.
      Io.write_file(Path.Combine(trial, Path.GetFileName(programFilename)), s);
      string outputFile = Path.Combine(trial, "posterior.tsv");
      string log = Path.Combine(trial, "final_out.txt");
      Gui.t g = Gui_of_file(settings_updates, programFilename);
      Term.t<string,FileIo.Options.t> r = g.Item;
      FSharpFunc<string, Stream> open_data = new DataFileOpener(dataDir);
      // The starting report holds negative infinity and no simulation reports, so if no
      // improvement is ever logged `print_best` receives an empty report list.
      FSharpRef<Filzbach.improvement_report<string>> best = new FSharpRef<Filzbach.improvement_report<string>>(new Filzbach.improvement_report<string>(0, System.Double.NegativeInfinity, FSharpList<Filzbach.sim_report<string>>.Empty));
      FSharpFunc<Tuple<List<double[]>,IEnumerable<SettingsConstants.filzparam>>, Unit> write_posterior = new PosteriorWriter(outputFile);
      FSharpFunc<Filzbach.improvement_report<string>, Unit> log_improvement = new ImprovementLogger(best);
      FSharpRef<string> log_text = new FSharpRef<string>("");
      FSharpFunc<string, Unit> set_log = new LogStringSetter(log_text);
      // The record fields are positional: default progress and cancel callbacks, a display
      // reporter that discards everything, then the improvement, log and posterior callbacks built
      // above.
      Filzbach.run<string> callbacks = new Filzbach.run<string>(Filzbach.default_run<string>().report_progress, Filzbach.default_run<string>().cancel_req, new NullDisplayReporter(), log_improvement, set_log, write_posterior);
      if (multicore)
      {
        Filzbach.run_term_parallel<string,FileIo.Options.t>(r, open_data, callbacks);
      } else {
        Filzbach.run_term<string,FileIo.Options.t>(r, open_data, callbacks);
      }
      Main.print_best(trial, best.contents);
      Io.write_file(log, log_text.contents);
    }

    /// <summary>
    /// Entry point. Each option's callback writes into a ref cell created here, so all option
    /// values are known only after `ArgModule.parse` returns. Programs are then simulated,
    /// sequentially or in parallel, and inference runs afterwards if `-inference` was given. The
    /// defaults are a step of 10, single-core and zero simulations, so without `-simulate` or
    /// `-simulations` no simulation runs.
    /// </summary>
    [EntryPoint]
    public static int main(string[] args)
    {
      FSharpRef<FileIo.Options.t> opts = new FSharpRef<FileIo.Options.t>(FileIo.Options.default_options);
      FSharpRef<double> step = new FSharpRef<double>(10);
      FSharpRef<Boolean> multicore = new FSharpRef<Boolean>(false);
      FSharpRef<FSharpList<string>> programs = new FSharpRef<FSharpList<string>>(FSharpList<string>.Empty);
      FSharpRef<Boolean> profile = new FSharpRef<Boolean>(false);
      FSharpRef<int> simulations = new FSharpRef<int>(0);
      FSharpRef<Boolean> infer = new FSharpRef<Boolean>(false);
      FSharpRef<string> inferDataDirectory = new FSharpRef<string>("");
      // Both export flags start false; only `-states` sets one, by mutating this shared object.
      Main.exports exports = new Main.exports(false, false);
      FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates = new FSharpRef<FSharpList<ParseResult.settings_update<string>>>(FSharpList<ParseResult.settings_update<string>>.Empty);
      // Option table as (flag, handler, help text) tuples, built by nested `Cons` calls; the last
      // entry ends in the empty list.
      FSharpList<Tuple<string, ArgType, string>> argspec1 = 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-step", ArgType.Float(new StepSetter(step)), "Set reporting step for simulator (every n%)"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-multicore", ArgType.Unit(new MulticoreFlagSetter(multicore)), "Process different files using multiple cores (if possible)"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-states", ArgType.Unit(new ExportStatesSetter(exports)), "Compute state space (CTMC)"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-inference", ArgType.String(new InferenceSetter(infer, inferDataDirectory)), "Infer with a data file"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-simulate", ArgType.Unit(new SingleSimulationSetter(simulations)), "Do a simulation"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-simulations", ArgType.Int(new SimulationCountSetter(simulations)), "Set the number of simulation runs to perform"), 
        FSharpList<Tuple<string, ArgType, string>>.Cons(new Tuple<string, ArgType, string>("-simulator", 
          ArgType.String(new SimulatorModeParser(settings_updates)), 
          "Select a simulator mode - 'Stochastic', 'Deterministic', 'DeterministicStiff', 'JIT', 'Sundials', 'SundialsStiff' or 'Cme'"), 
        FSharpList<Tuple<string, ArgType, string>>.Empty)))))));
      // Arguments that are not options are treated as program file names and collected in order.
      ProgramAppender programAppender = new ProgramAppender(programs);

      try
      {
        // Errors raised as a plain `System.Exception` are matched by `FailurePattern` and their
        // message is printed. This includes the one `SimulatorModeParser` throws for an unknown
        // mode. Any other exception type is rethrown.
        Microsoft.FSharp.Compatibility.OCaml.ArgModule.parse(argspec1, programAppender, "provide one or more filenames followed by options:");
      }
      catch (Exception ex)
      {
        FSharpOption<string> f = Operators.FailurePattern(ex);
        if (f != null)
        {
          string message = f.Value;
          Io.println(message);
        }
        else
        {
          throw;
        }
      }

      // Printing usage does not stop the program; with no program files the loops below simply do
      // nothing.
      if ((args.Length == 0) || (programs.contents.Length == 0)) {
        Microsoft.FSharp.Compatibility.OCaml.ArgModule.usage(argspec1, "provide one or more filenames followed by options:");
      }
      
      // Sequential mode calls `run` with `multicore` false, so runs inside each file are also
      // sequential. Values are copied out of the refs here, after parsing.
      if (!multicore.contents) {
        ListModule.Iterate<String>(new RunFileAction(exports, simulations.contents, profile.contents, step.contents, opts.contents, settings_updates.contents), programs.contents);
      } else {
        // Multicore mode runs every file in parallel and passes `multicore` true to `run`, so each
        // file's runs also go parallel. `RunSynchronously` waits for all of them.
        FSharpAsync<Unit[]> tasks = FSharpAsync.Parallel<Unit>(ListModule.Map<string, FSharpAsync<Unit>>(new RunFileAsyncFactory(opts, step, profile, simulations, exports, settings_updates), programs.contents));
        FSharpAsync.RunSynchronously<Unit[]>(tasks, null, null);
      }

      // Inference starts only after every simulation task has finished, and then goes through the
      // programs one at a time.
      if (infer.contents)
      {
        ListModule.Iterate<String>(new InferenceFileAction(multicore.contents, step.contents, opts.contents, settings_updates.contents, inferDataDirectory.contents), programs.contents);
      }

      // The exit code is 0 in every case, including after a usage message or failed file writes.
      return 0;
    }

    /// <summary>
    /// Maps index `i` to `i * xmax / (nx - 1)`, the i-th of `nx` evenly spaced x positions from 0
    /// to `xmax`.
    /// </summary>
    internal class GridCoordinateFunction : FSharpFunc<int, double>
    {
      public double xmax;
      public int nx;

      internal GridCoordinateFunction(double xmax, int nx)
      {
        this.xmax = xmax;
        this.nx = nx;
      }

      public override double Invoke(int i)
      {
        // `nx - 1.0` forces floating-point division, so `i` = 1, `xmax` = 10, `nx` = 4 gives
        // 3.333… rather than an integer result.
        return i * xmax / (nx - 1.0);
      }
    }

    internal class FloatToTextFunction : FSharpFunc<double, string>
    {
      internal FloatToTextFunction() { }

      public override string Invoke(double value)
      {
        return value.ToString();
      }
    }

    /// <summary>
    /// Same formula as `GridCoordinateFunction`; used for the y axis of a 2-D grid.
    /// </summary>
    internal class AxisCoordinateFunction : FSharpFunc<int, double>
    {
      public double xmax;
      public int nx;

      internal AxisCoordinateFunction(double xmax, int nx)
      {
        this.xmax = xmax;
        this.nx = nx;
      }

      public override double Invoke(int i)
      {
        return i * xmax / (nx - 1.0);
      }
    }

    /// <summary>
    /// Formats a grid point as "x=&lt;x&gt;, y=&lt;y&gt;" using the default double `ToString`.
    /// </summary>
    internal class PointLabelFormatter : FSharpFunc<Tuple<double, double>, string>
    {
      internal PointLabelFormatter() { }

      public override string Invoke(Tuple<double, double> point)
      {
        double x = point.Item1;
        double y = point.Item2;
        return "x=" + x.ToString() + ", y=" + y.ToString();
      }
    }

    /// <summary>
    /// Identity name formatter handed to `Plottable.to_string`, so species names appear unchanged
    /// in headers.
    /// </summary>
    internal class IdentityStringFunction : FSharpFunc<string, string>
    {
      internal IdentityStringFunction() { }

      public override string Invoke(string x)
      {
        return x;
      }
    }

    /// <summary>
    /// Renders a plottable expression as a column label, applying the stored formatter to the
    /// species names inside it.
    /// </summary>
    internal class PlottableToStringFormatter : FSharpFunc<Expressions.Expressions.t<string>, string>
    {
      public FSharpFunc<string, string> formatter;

      internal PlottableToStringFormatter(FSharpFunc<string, string> formatter)
      {
        this.formatter = formatter;
      }

      public override string Invoke(Expressions.Expressions.t<string> expression)
      {
        return Plottable.to_string<string>(formatter, expression);
      }
    }

    /// <summary>
    /// Appends each string with a leading tab; used with `ListModule.Iterate` to write header
    /// columns.
    /// </summary>
    internal class TabPrefixAppender : FSharpFunc<string, Unit>
    {
      public StringBuilder sb;

      internal TabPrefixAppender(StringBuilder sb)
      {
        this.sb = sb;
      }

      public override Unit Invoke(string s)
      {
        sb.Append("\t" + s);
        // Null is the F# unit value that every unit-returning closure here must return.
        return null;
      }
    }

    internal class MeanLabelFormatter : FSharpFunc<string, string>
    {
      internal MeanLabelFormatter() { }

      public override string Invoke(string header)
      {
        return header + " (Mean)";
      }
    }

    internal class StdLabelFormatter : FSharpFunc<string, string>
    {
      internal StdLabelFormatter() { }

      public override string Invoke(string header)
      {
        return header + " (Std)";
      }
    }

    /// <summary>
    /// Fold step that keeps the larger of the running maximum and the current row's length; used to
    /// find the widest row.
    /// </summary>
    internal class MaxLengthFolder : OptimizedClosures.FSharpFunc<int, FSharpList<double>, int>
    {
      internal MaxLengthFolder() { }

      public override int Invoke(int x, FSharpList<double> points)
      {
        int length = points.Length;
        if (x < length)
        {
          return length;
        }
        return x;
      }
    }

    /// <summary>
    /// Iterate action that writes one tab-prefixed value; it writes every value after the first in
    /// a row.
    /// </summary>
    internal class WriteValueAction : FSharpFunc<double, Unit>
    {
      public StringBuilder sb;

      internal WriteValueAction(StringBuilder sb)
      {
        this.sb = sb;
      }

      public override Unit Invoke(double f)
      {
        Main.WriteTabbedValue(sb, f);
        return null;
      }
    }

    /// <summary>
    /// Padding action that ignores its unit argument and writes "\t0" for a missing cell.
    /// </summary>
    internal class WriteZeroAction : FSharpFunc<Unit, Unit>
    {
      public StringBuilder sb;

      internal WriteZeroAction(StringBuilder sb)
      {
        this.sb = sb;
      }

      public override Unit Invoke(Unit unitVar)
      {
        Main.WriteTabbedValue(sb, 0.0);
        return null;
      }
    }

    /// <summary>
    /// Writes one row on a new line, padded to `longest`. The line break comes before the row,
    /// which puts the first row under the header.
    /// </summary>
    internal class WriteRowAction : FSharpFunc<FSharpList<double>, Unit>
    {
      public StringBuilder sb;
      public int longest;

      internal WriteRowAction(StringBuilder sb, int longest)
      {
        this.sb = sb;
        this.longest = longest;
      }

      public override Unit Invoke(FSharpList<double> fs)
      {
        sb.Append("\r\n");
        Main.WritePointRow(sb, longest, fs);
        return null;
      }
    }

    /// <summary>
    /// `FoldBack` step: the update comes first and the accumulated settings second; each call
    /// returns new settings with that update applied.
    /// </summary>
    internal class SettingsUpdateApplier : OptimizedClosures.FSharpFunc<ParseResult.settings_update<string>, Settings.settings<string>, Settings.settings<string>>
    {
      internal SettingsUpdateApplier() { }

      public override Settings.settings<string> Invoke(ParseResult.settings_update<string> update, Settings.settings<string> settings)
      {
        return ParseResult.apply_settings_update<string>(update, settings);
      }
    }

    /// <summary>
    /// Prefixes an array of values with its time to form one table row, e.g. 2.0 and [0.1; 0.9]
    /// give [2.0; 0.1; 0.9].
    /// </summary>
    internal class TimeRowBuilder : OptimizedClosures.FSharpFunc<double, double[], FSharpList<double>>
    {
      internal TimeRowBuilder() { }

      public override FSharpList<double> Invoke(double t, double[] x)
      {
        return FSharpList<double>.Cons(t, ListModule.OfArray<double>(x));
      }
    }

    /// <summary>
    /// Mutable pair of export flags with structural equality, hashing and ordering. It is shared by
    /// reference: `main` creates it, `ExportStatesSetter` sets its states flag, and `run` reads the
    /// flag later.
    /// </summary>
    public sealed class exports : IEquatable<Main.exports>, System.Collections.IStructuralEquatable, IComparable<Main.exports>, IComparable, System.Collections.IStructuralComparable
    {
      public bool exportSbml;
      public bool exportStates;

      public bool export_sbml
      {
        get { return exportSbml; }
        set { exportSbml = value; }
      }

      public bool export_states
      {
        get { return exportStates; }
        set { exportStates = value; }
      }

      public exports(bool export_sbml, bool export_states)
      {
        exportSbml = export_sbml;
        exportStates = export_states;
      }

      /// <summary>
      /// Orders by `exportSbml` first, then `exportStates`, with false before true; a null argument
      /// makes this instance compare greater.
      /// </summary>
      public int CompareTo(Main.exports obj)
      {
        if (obj == null)
        {
          return 1;
        }
        int result = exportSbml.CompareTo(obj.exportSbml);
        if (result != 0)
        {
          return result;
        }
        return exportStates.CompareTo(obj.exportStates);
      }

      public int CompareTo(object obj)
      {
        // The cast throws `InvalidCastException` when `obj` is not an `exports`.
        return CompareTo((Main.exports)obj);
      }

      public int CompareTo(object obj, System.Collections.IComparer comp)
      {
        return CompareTo((Main.exports)obj);
      }

      public int GetHashCode(System.Collections.IEqualityComparer comp)
      {
        int hash = 0;
        // Mixes `exportStates` and then `exportSbml` into the hash with a fixed constant and
        // shifts, so equal flag pairs always hash the same.
        hash = -1640531527 + ((exportStates ? 1 : 0) + ((hash << 6) + (hash >> 2)));
        hash = -1640531527 + ((exportSbml ? 1 : 0) + ((hash << 6) + (hash >> 2)));
        return hash;
      }

      public override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, System.Collections.IEqualityComparer comp)
      {
        // The comparer is ignored; equality depends only on the two flags.
        return Equals(obj as Main.exports);
      }

      public bool Equals(Main.exports obj)
      {
        if (obj == null)
        {
          return false;
        }
        return exportSbml == obj.exportSbml && exportStates == obj.exportStates;
      }

      public override bool Equals(object obj)
      {
        Main.exports other = obj as Main.exports;
        if (other != null)
        {
          return Equals(other);
        }
        return false;
      }
    }

    /// <summary>
    /// Wraps a simulation outputter with console progress messages. Each call first forwards all
    /// four arguments to the wrapped outputter. It then computes the percentage done now and one
    /// print interval earlier, and prints a message when their progress buckets differ. For
    /// example, time 50, end time 100 and interval 5 compare 50% with 45%.
    /// </summary>
    internal class ProgressReporter : OptimizedClosures.FSharpFunc<double, Settings.settings<string>, FSharpFunc<string, double>, FSharpList<Output.t<string>>, Unit>
    {
      public double step;
      public double endtime;
      public double printinterval;
      public SimOutputter output;

      internal ProgressReporter(double step, double endtime, double printinterval, SimOutputter output)
      {
        this.step = step;
        this.endtime = endtime;
        this.printinterval = printinterval;
        this.output = output;
      }

      public override Unit Invoke(double time, Settings.settings<string> settings, FSharpFunc<string, double> env, FSharpList<Output.t<string>> dataList)
      {
        // `InvokeFast` passes all four arguments to the curried outputter in one call instead of
        // invoking it one argument at a time.
        FSharpFunc<double, Settings.settings<string>>.InvokeFast<FSharpFunc<string, double>, FSharpList<Output.t<string>>, Unit>(output, time, settings, env, dataList);
        double current = time / endtime * 100.0;
        double previous = (time - printinterval) / endtime * 100.0;
        if (Main.progress_bucket(current, step) > Main.progress_bucket(previous, step))
        {
          Io.println(": " + Lib.display_float(Main.progress_bucket(current, step)) + "% done...");
        }
        return null;
      }
    }

    /// <summary>
    /// Called once per sweep key. It creates a pointstore outputter that writes into the shared
    /// dictionary under that key, and wraps it in a `ProgressReporter`.
    /// </summary>
    internal class PointstoreOutputterFactory : FSharpFunc<string, SimOutputter>
    {
      public double step;
      public double endtime;
      public double printinterval;
      public Dictionary<string, FSharpRef<FSharpList<FSharpList<double>>>> pointstores;

      internal PointstoreOutputterFactory(double step, double endtime, double printinterval, Dictionary<string, FSharpRef<FSharpList<FSharpList<double>>>> pointstores)
      {
        this.step = step;
        this.endtime = endtime;
        this.printinterval = printinterval;
        this.pointstores = pointstores;
      }

      public override SimOutputter Invoke(string sweep_key)
      {
        SimOutputter output = SimulatorBase.pointstore_outputter<string>(pointstores, sweep_key);
        return new ProgressReporter(step, endtime, printinterval, output);
      }
    }

    /// <summary>
    /// For one species of a CME run, fetches its probability map and bounds and writes them with
    /// `write_pmap`. It passes the third bound item as the lowest column value and the second as
    /// the highest. `sim.times` is reversed before it is paired with the map rows.
    /// </summary>
    internal class MarginalWriter<options> : FSharpFunc<string, Unit>
    {
      public string s;
      public string sweep_key;
      public Term.t<string, options> sim_term;
      public SimulatorCme.t<string, options> sim;

      internal MarginalWriter(string s, string sweep_key, Term.t<string, options> sim_term, SimulatorCme.t<string, options> sim)
      {
        this.s = s;
        this.sweep_key = sweep_key;
        this.sim_term = sim_term;
        this.sim = sim;
      }

      public override Unit Invoke(string spec)
      {
        FSharpList<double[]> pmap = SimulatorCme.probability_map<string, options>(sim, spec);
        Tuple<double[], int, int> bounds = SimulatorCme.get_bounds<string, options>(sim, spec);
        Main.write_pmap<string, options>(s, sweep_key, spec, sim_term, ListModule.Reverse<double>(sim.times), pmap, bounds.Item3, bounds.Item2);
        return null;
      }
    }

    /// <summary>
    /// Identity species-name formatter used by `SweepWriter` when it lists CME species.
    /// </summary>
    internal class IdentityNameFormatter : FSharpFunc<string, string>
    {
      internal IdentityNameFormatter() { }

      public override string Invoke(string x)
      {
        return x;
      }
    }

    /// <summary>
    /// Renders a print-species expression as the species name given to `MarginalWriter`.
    /// </summary>
    internal class PlottableNameFormatter : FSharpFunc<Expressions.Expressions.t<string>, string>
    {
      public FSharpFunc<string, string> formatter;

      internal PlottableNameFormatter(FSharpFunc<string, string> formatter)
      {
        this.formatter = formatter;
      }

      public override string Invoke(Expressions.Expressions.t<string> expression)
      {
        return Plottable.to_string<string>(formatter, expression);
      }
    }

    /// <summary>
    /// Callback that `simulate_sweep` calls for each finished sweep. It reads that sweep's points
    /// from the shared dictionary, writes CME marginals per print species when the simulator is
    /// CME, and then writes the sweep table. The dictionary indexer throws `KeyNotFoundException`
    /// if no outputter stored points under this key.
    /// </summary>
    internal class SweepWriter<options> : OptimizedClosures.FSharpFunc<string, Simulator.t<string, options>, Unit>
    {
      public int simulations;
      public string s;
      public int i;
      public Dictionary<string, FSharpRef<FSharpList<FSharpList<double>>>> pointstores;

      internal SweepWriter(int simulations, string s, int i, Dictionary<string, FSharpRef<FSharpList<FSharpList<double>>>> pointstores)
      {
        this.simulations = simulations;
        this.s = s;
        this.i = i;
        this.pointstores = pointstores;
      }

      public override Unit Invoke(string sweep_key, Simulator.t<string, options> simk)
      {
        FSharpRef<FSharpList<FSharpList<double>>> store = pointstores[sweep_key];
        Term.t<string, options> term = Simulator.get_term<string, options>(simk);
        Simulator.sim<string, options> simulator = simk.simulator;
        if (simulator is Simulator.sim<string, options>.CME)
        {
          SimulatorCme.t<string, options> cme = ((Simulator.sim<string, options>.CME)simulator).Item;
          FSharpList<Expressions.Expressions.t<string>> printspecies = Term.compute_all_printspecies<string, options>(term);
          MarginalWriter<options> writer = new MarginalWriter<options>(s, sweep_key, term, cme);
          FSharpFunc<string, string> formatter = new IdentityNameFormatter();
          ListModule.Iterate<string>(writer, ListModule.Map<Expressions.Expressions.t<string>, string>(new PlottableNameFormatter(formatter), printspecies));
        }
        FSharpOption<int> index;
        // The run number is added to file names only when several runs are requested, so a single
        // run writes an unnumbered file.
        if (simulations > 1)
        {
          index = FSharpOption<int>.Some(i);
        } else {
          index = null;
        }
        Main.write_sweep<options>(s, sweep_key, term, store.contents, index);
        return null;
      }
    }

    /// <summary>
    /// Body of one parallel run: when the delayed async starts, it runs the simulation pass
    /// synchronously and returns unit.
    /// </summary>
    internal class SimulationAsyncBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public int simulations;
      public double step;
      public string s;
      public Gui.t g;
      public double endtime;
      public double printinterval;
      public int i;

      internal SimulationAsyncBody(int simulations, double step, string s, Gui.t g, double endtime, double printinterval, int i)
      {
        this.simulations = simulations;
        this.step = step;
        this.s = s;
        this.g = g;
        this.endtime = endtime;
        this.printinterval = printinterval;
        this.i = i;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        Main.RunSimulations(simulations, step, s, g, endtime, printinterval, i);
        return builder.Return<Unit>(null);
      }
    }

    /// <summary>
    /// Maps a run number to a delayed async. `Delay` makes sure no simulation starts while the list
    /// of asyncs is being built; work begins only when `Parallel` runs them.
    /// </summary>
    internal class SimulationAsyncFactory : FSharpFunc<int, FSharpAsync<Unit>>
    {
      public int simulations;
      public double step;
      public string s;
      public Gui.t g;
      public double endtime;
      public double printinterval;

      internal SimulationAsyncFactory(int simulations, double step, string s, Gui.t g, double endtime, double printinterval)
      {
        this.simulations = simulations;
        this.step = step;
        this.s = s;
        this.g = g;
        this.endtime = endtime;
        this.printinterval = printinterval;
      }

      public override FSharpAsync<Unit> Invoke(int i)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new SimulationAsyncBody(simulations, step, s, g, endtime, printinterval, i));
      }
    }

    /// <summary>
    /// Groups simulation data by sweep name, putting each report's data at the head of that sweep's
    /// list and creating the list on first sight.
    /// </summary>
    internal class SimReportCollector<species> : FSharpFunc<Filzbach.sim_report<species>, Unit>
    {
      public Dictionary<string, FSharpList<FSharpList<FSharpList<double>>>> data_hash;

      internal SimReportCollector(Dictionary<string, FSharpList<FSharpList<FSharpList<double>>>> data_hash)
      {
        this.data_hash = data_hash;
      }

      public override Unit Invoke(Filzbach.sim_report<species> sr)
      {
        FSharpOption<FSharpList<FSharpList<FSharpList<double>>>> existing = Hashtable.tryFind<string, FSharpList<FSharpList<FSharpList<double>>>>(data_hash, sr.sweep_name);
        if (existing != null)
        {
          data_hash[sr.sweep_name] = FSharpList<FSharpList<FSharpList<double>>>.Cons(sr.sim_data, existing.Value);
          return null;
        }
        data_hash[sr.sweep_name] = FSharpList<FSharpList<FSharpList<double>>>.Cons(sr.sim_data, FSharpList<FSharpList<FSharpList<double>>>.Empty);
        return null;
      }
    }

    /// <summary>
    /// Closure that appends each string it receives to the shared builder.
    /// </summary>
    internal class StringAppender : FSharpFunc<string, Unit>
    {
      public StringBuilder s;

      internal StringAppender(StringBuilder s)
      {
        this.s = s;
      }

      public override Unit Invoke(string text)
      {
        s.Append(text);
        return null;
      }
    }

    /// <summary>
    /// Returns the number of rows in a table.
    /// </summary>
    internal class ListLengthSelector : FSharpFunc<FSharpList<FSharpList<double>>, int>
    {
      internal ListLengthSelector() { }

      public override int Invoke(FSharpList<FSharpList<double>> list)
      {
        return list.Length;
      }
    }

    /// <summary>
    /// Pads a table with NaN rows until it has `max_length` rows, each as wide as the table's first
    /// row. For example, `max_length` 3 and [[1;2]] give [[1;2];[NaN;NaN];[NaN;NaN]]. It needs a
    /// non-empty table and `max_length` at least the current row count; `Replicate` throws on a
    /// negative count.
    /// </summary>
    internal class RowPadder : FSharpFunc<FSharpList<FSharpList<double>>, FSharpList<FSharpList<double>>>
    {
      public int max_length;

      internal RowPadder(int max_length)
      {
        this.max_length = max_length;
      }

      public override FSharpList<FSharpList<double>> Invoke(FSharpList<FSharpList<double>> l)
      {
        int missing = max_length - l.Length;
        return Operators.op_Append<FSharpList<double>>(l, ListModule.Replicate<FSharpList<double>>(missing, ListModule.Replicate<double>(l.Head.Length, double.NaN)));
      }
    }

    /// <summary>
    /// Takes the first row of a table; `Head` throws on an empty table.
    /// </summary>
    internal class FirstRowSelector : FSharpFunc<FSharpList<FSharpList<double>>, FSharpList<double>>
    {
      internal FirstRowSelector() { }

      public override FSharpList<double> Invoke(FSharpList<FSharpList<double>> list)
      {
        return ListModule.Head<FSharpList<double>>(list);
      }
    }

    /// <summary>
    /// Drops the first row of a table; `Tail` throws on an empty table.
    /// </summary>
    internal class RestRowsSelector : FSharpFunc<FSharpList<FSharpList<double>>, FSharpList<FSharpList<double>>>
    {
      internal RestRowsSelector() { }

      public override FSharpList<FSharpList<double>> Invoke(FSharpList<FSharpList<double>> list)
      {
        return ListModule.Tail<FSharpList<double>>(list);
      }
    }

    /// <summary>
    /// Formats a number with `Lib.display_float`, for the transposed output of best reports.
    /// </summary>
    internal class FloatFormatter : FSharpFunc<double, string>
    {
      internal FloatFormatter() { }

      public override string Invoke(double f)
      {
        return Lib.display_float(f);
      }
    }

    internal partial class BestReportPrinter : OptimizedClosures.FSharpFunc<string, FSharpList<FSharpList<FSharpList<double>>>, Unit>
    {
      /// <summary>
      /// Output directory for the per-sweep files; `print_best` passes the trial directory.
      /// </summary>
      public string out_dir;

      internal BestReportPrinter(string out_dir)
      {
        this.out_dir = out_dir;
      }
    }

    /// <summary>
    /// Data-file opener passed to Filzbach. Each requested name is resolved against `dataDir`, with
    /// ".txt" added when missing.
    /// </summary>
    internal class DataFileOpener : FSharpFunc<string, Stream>
    {
      public string dataDir;

      internal DataFileOpener(string dataDir)
      {
        this.dataDir = dataDir;
      }

      public override Stream Invoke(string data_file_name)
      {
        return Main.read_data_file(dataDir, data_file_name);
      }
    }

    /// <summary>
    /// Extracts a parameter's name for the posterior header.
    /// </summary>
    internal class FilzparamNameSelector : FSharpFunc<SettingsConstants.filzparam, string>
    {
      internal FilzparamNameSelector() { }

      public override string Invoke(SettingsConstants.filzparam p)
      {
        return p.name;
      }
    }

    /// <summary>
    /// Reduce step that joins two strings with a tab between them.
    /// </summary>
    internal class TabJoiner : OptimizedClosures.FSharpFunc<string, string, string>
    {
      internal TabJoiner() { }

      public override string Invoke(string s1, string s2)
      {
        return s1 + "\t" + s2;
      }
    }

    /// <summary>
    /// Default `ToString` of a double, used for posterior sample values.
    /// </summary>
    internal class DoubleToTextFunction : FSharpFunc<double, string>
    {
      internal DoubleToTextFunction() { }

      public override string Invoke(double f)
      {
        return f.ToString();
      }
    }

    /// <summary>
    /// Reduce step for the posterior header; joins the accumulated header and the next column name
    /// with a tab.
    /// </summary>
    internal class HeaderJoiner : OptimizedClosures.FSharpFunc<string, string, string>
    {
      internal HeaderJoiner() { }

      public override string Invoke(string acc, string header)
      {
        return acc + "\t" + header;
      }
    }

    /// <summary>
    /// Fold step that appends one sample as a new tab-separated line. It appends to the captured
    /// builder rather than to `acc`, but `PosteriorWriter` starts the fold with that same builder,
    /// so both refer to one object.
    /// </summary>
    internal class SampleRowFolder : OptimizedClosures.FSharpFunc<StringBuilder, double[], StringBuilder>
    {
      public StringBuilder sb;

      internal SampleRowFolder(StringBuilder sb)
      {
        this.sb = sb;
      }

      public override StringBuilder Invoke(StringBuilder acc, double[] sample)
      {
        return sb.Append("\r\n").Append(Main.JoinTabSeparated(sample));
      }
    }

    /// <summary>
    /// Rewrites the whole posterior file on each call. The header is "iteration", "likelihood" and
    /// then the parameter names, tab-separated, followed by one line per sample. Column counts
    /// between samples and the header are not compared.
    /// </summary>
    internal class PosteriorWriter : FSharpFunc<Tuple<List<double[]>, IEnumerable<SettingsConstants.filzparam>>, Unit>
    {
      public string posteriorFilename;

      internal PosteriorWriter(string posteriorFilename)
      {
        this.posteriorFilename = posteriorFilename;
      }

      public override Unit Invoke(Tuple<List<double[]>, IEnumerable<SettingsConstants.filzparam>> tupledArg)
      {
        List<double[]> samples = tupledArg.Item1;
        IEnumerable<SettingsConstants.filzparam> parameters = tupledArg.Item2;
        StringBuilder sb = new StringBuilder();
        IEnumerable<string> names = SeqModule.Map<SettingsConstants.filzparam, string>(new FilzparamNameSelector(), parameters);
        FSharpList<string> columns = FSharpList<string>.Cons("iteration", FSharpList<string>.Cons("likelihood", SeqModule.ToList<string>(names)));
        string header = SeqModule.Reduce<string>(new HeaderJoiner(), columns);
        StringBuilder result = SeqModule.Fold<double[], StringBuilder>(new SampleRowFolder(sb), sb.Append(header), samples);
        Io.write_file(posteriorFilename, result.ToString());
        return null;
      }
    }

    /// <summary>
    /// Prints each improvement report to the console and appends it to a file named "log" in the
    /// current working directory. It flushes the console and records the report as the best one. No
    /// comparison is made here, so the last report logged is the one `print_best` uses.
    /// </summary>
    internal class ImprovementLogger : FSharpFunc<Filzbach.improvement_report<string>, Unit>
    {
      public FSharpRef<Filzbach.improvement_report<string>> best;

      internal ImprovementLogger(FSharpRef<Filzbach.improvement_report<string>> best)
      {
        this.best = best;
      }

      public override Unit Invoke(Filzbach.improvement_report<string> ir)
      {
        string report = Filzbach.string_of_improvement_report<string>(ir);
        Microsoft.FSharp.Compatibility.OCaml.PervasivesModule.output_string(Console.Out, report);
        Io.append_file("log", report);
        Microsoft.FSharp.Compatibility.OCaml.PervasivesModule.flush(Console.Out);
        best.contents = ir;
        return null;
      }
    }

    /// <summary>
    /// Replaces the stored log text with each new string rather than appending; only the last text
    /// reaches "final_out.txt".
    /// </summary>
    internal class LogStringSetter : FSharpFunc<string, Unit>
    {
      public FSharpRef<string> log_sb;

      internal LogStringSetter(FSharpRef<string> log_sb)
      {
        this.log_sb = log_sb;
      }

      public override Unit Invoke(string s)
      {
        log_sb.contents = s;
        return null;
      }
    }

    /// <summary>
    /// Display callback that discards every report.
    /// </summary>
    internal class NullDisplayReporter : FSharpFunc<Filzbach.display_report, Unit>
    {
      internal NullDisplayReporter() { }

      public override Unit Invoke(Filzbach.display_report report)
      {
        return null;
      }
    }

    /// <summary>
    /// Single-case union holding a bool ref cell; `Tag` is always 0. Equality, hashing and ordering
    /// all delegate to the wrapped ref cell through the F# generic comparers.
    /// </summary>
    public class argspec : IEquatable<Main.argspec>, System.Collections.IStructuralEquatable, IComparable<Main.argspec>, IComparable, System.Collections.IStructuralComparable
    {
      internal readonly FSharpRef<bool> item;

      public static Main.argspec NewBool(FSharpRef<bool> item)
      {
        return new Main.argspec(item);
      }

      internal argspec(FSharpRef<bool> item)
      {
        this.item = item;
      }

      public FSharpRef<bool> Item
      {
        get { return item; }
      }

      public int Tag
      {
        get { return 0; }
      }

      public int CompareTo(Main.argspec obj)
      {
        if (obj == null)
        {
          return 1;
        }
        // Compares the wrapped ref cells using F# generic comparison.
        return item.CompareTo(obj.item, LanguagePrimitives.GenericComparer);
      }

      public int CompareTo(object obj)
      {
        return CompareTo((Main.argspec)obj);
      }

      public int CompareTo(object obj, System.Collections.IComparer comp)
      {
        Main.argspec other = (Main.argspec)obj;
        if (other == null)
        {
          return 1;
        }
        return item.CompareTo(other.item, comp);
      }

      public int GetHashCode(System.Collections.IEqualityComparer comp)
      {
        // The same fixed constant is added to the item's hash, so equal items produce equal
        // hashes.
        return -1640531527 + item.GetHashCode(comp);
      }

      public override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, System.Collections.IEqualityComparer comp)
      {
        Main.argspec other = obj as Main.argspec;
        if (other == null)
        {
          return false;
        }
        return item.Equals(other.item, comp);
      }

      public bool Equals(Main.argspec obj)
      {
        if (obj == null)
        {
          return false;
        }
        return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpRef<bool>>(item, obj.item);
      }

      public override bool Equals(object obj)
      {
        Main.argspec other = obj as Main.argspec;
        if (other != null)
        {
          return Equals(other);
        }
        return false;
      }
    }

    /// <summary>
    /// Stores the `-step` value, the reporting step in percent, replacing the default of 10.
    /// </summary>
    internal class StepSetter : FSharpFunc<double, Unit>
    {
      public FSharpRef<double> step;

      internal StepSetter(FSharpRef<double> step)
      {
        this.step = step;
      }

      public override Unit Invoke(double f)
      {
        step.contents = f;
        return null;
      }
    }

    /// <summary>
    /// Sets the multicore flag for `-multicore`; it affects both the file-level and the run-level
    /// parallelism.
    /// </summary>
    internal class MulticoreFlagSetter : FSharpFunc<Unit, Unit>
    {
      public FSharpRef<bool> multicore;

      internal MulticoreFlagSetter(FSharpRef<bool> multicore)
      {
        this.multicore = multicore;
      }

      public override Unit Invoke(Unit unitVar)
      {
        multicore.contents = true;
        return null;
      }
    }

    /// <summary>
    /// Sets `export_states` on the `exports` object shared with `main` and `run`.
    /// </summary>
    internal class ExportStatesSetter : FSharpFunc<Unit, Unit>
    {
      public Main.exports exports;

      internal ExportStatesSetter(Main.exports exports)
      {
        this.exports = exports;
      }

      public override Unit Invoke(Unit unitVar)
      {
        this.exports.export_states = true;
        return null;
      }
    }

    /// <summary>
    /// `-inference` both turns inference on and stores its argument as the data directory.
    /// </summary>
    internal class InferenceSetter : FSharpFunc<string, Unit>
    {
      public FSharpRef<bool> infer;
      public FSharpRef<string> inferDataDirectory;

      internal InferenceSetter(FSharpRef<bool> infer, FSharpRef<string> inferDataDirectory)
      {
        this.infer = infer;
        this.inferDataDirectory = inferDataDirectory;
      }

      public override Unit Invoke(string datafile)
      {
        infer.contents = true;
        inferDataDirectory.contents = datafile;
        return null;
      }
    }

    /// <summary>
    /// `-simulate` sets the run count to 1; this and `-simulations` write the same cell, so
    /// whichever is processed last wins.
    /// </summary>
    internal class SingleSimulationSetter : FSharpFunc<Unit, Unit>
    {
      public FSharpRef<int> simulations;

      internal SingleSimulationSetter(FSharpRef<int> simulations)
      {
        this.simulations = simulations;
      }

      public override Unit Invoke(Unit unitVar)
      {
        simulations.contents = 1;
        return null;
      }
    }

    /// <summary>
    /// Stores the `-simulations` count; a value of 0 or less means no simulation runs.
    /// </summary>
    internal class SimulationCountSetter : FSharpFunc<int, Unit>
    {
      public FSharpRef<int> simulations;

      internal SimulationCountSetter(FSharpRef<int> simulations)
      {
        this.simulations = simulations;
      }

      public override Unit Invoke(int i)
      {
        simulations.contents = i;
        return null;
      }
    }

    /// <summary>
    /// Turns a simulator name into a settings update. Each name is accepted either capitalised or
    /// all lowercase. The Stiff variants pass true in the `deterministic_sim` second field, and the
    /// other deterministic and CME variants pass false. The update is put at the head of the list,
    /// where `Gui_of_file` applies it last.
    /// </summary>
    internal class SimulatorModeParser : FSharpFunc<string, Unit>
    {
      public FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates;

      internal SimulatorModeParser(FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates)
      {
        this.settings_updates = settings_updates;
      }

      public override Unit Invoke(string mode)
      {
        SettingsConstants.sim_mode sim_mode;
        switch (mode)
        {
          case "Stochastic":
          case "stochastic":
            sim_mode = SettingsConstants.sim_mode.NewStochastic(new SettingsConstants.stochastic_sim(SettingsConstants.stoch_alg.SSA));
            break;
          case "Deterministic":
          case "deterministic":
            sim_mode = SettingsConstants.sim_mode.NewDeterministic(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Oslo, false));
            break;
          case "DeterministicStiff":
          case "deterministicstiff":
            sim_mode = SettingsConstants.sim_mode.NewDeterministic(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Oslo, true));
            break;
          case "JIT":
          case "jit":
            sim_mode = SettingsConstants.sim_mode.NewStochastic(new SettingsConstants.stochastic_sim(SettingsConstants.stoch_alg.JIT));
            break;
          case "Sundials":
          case "sundials":
            sim_mode = SettingsConstants.sim_mode.NewDeterministic(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Sundials, false));
            break;
          case "SundialsStiff":
          case "sundialsstiff":
            sim_mode = SettingsConstants.sim_mode.NewDeterministic(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Sundials, true));
            break;
          case "Cme":
          case "cme":
            sim_mode = SettingsConstants.sim_mode.NewCmeSim(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Sundials, false));
            break;
          case "CmeStiff":
          case "cmestiff":
            sim_mode = SettingsConstants.sim_mode.NewCmeSim(new SettingsConstants.deterministic_sim(SettingsConstants.det_alg.Sundials, true));
            break;
          default:
            // Any other spelling throws a plain `Exception`, which `main` catches and prints.
            throw new Exception("Error: argument of -simulate must be 'Stochastic', 'Deterministic', 'DeterministicStiff', 'JIT', 'Sundials', 'SundialsStiff' or 'Cme'");
        }
        ParseResult.settings_update<string> update = ParseResult.settings_update<string>.NewSet_sim_mode(sim_mode);
        settings_updates.contents = FSharpList<ParseResult.settings_update<string>>.Cons(update, settings_updates.contents);
        return null;
      }
    }

    /// <summary>
    /// Appends each program file name to the end of the list, so files are processed in
    /// command-line order.
    /// </summary>
    internal class ProgramAppender : FSharpFunc<string, Unit>
    {
      public FSharpRef<FSharpList<string>> programs;

      internal ProgramAppender(FSharpRef<FSharpList<string>> programs)
      {
        this.programs = programs;
      }

      public override Unit Invoke(string s)
      {
        programs.contents = Operators.op_Append<string>(programs.contents, FSharpList<string>.Cons(s, FSharpList<string>.Empty));
        return null;
      }
    }

    /// <summary>
    /// Sequential per-file runner; its values were copied from the refs after parsing, and it runs
    /// with `multicore` false.
    /// </summary>
    internal class RunFileAction : FSharpFunc<string, Unit>
    {
      public Main.exports exports;
      public int simulations;
      public bool profile;
      public double step;
      public FileIo.Options.t opts;
      public FSharpList<ParseResult.settings_update<string>> settings_updates;

      internal RunFileAction(Main.exports exports, int simulations, bool profile, double step, FileIo.Options.t opts, FSharpList<ParseResult.settings_update<string>> settings_updates)
      {
        this.exports = exports;
        this.simulations = simulations;
        this.profile = profile;
        this.step = step;
        this.opts = opts;
        this.settings_updates = settings_updates;
      }

      public override Unit Invoke(string s)
      {
        Main.run<FileIo.Options.t>(false, simulations, profile, this.exports, step, opts, settings_updates, s);
        return null;
      }
    }

    /// <summary>
    /// Async body for one file. It reads the ref cells only when the async runs, by which time
    /// parsing is complete, and calls `run` with `multicore` true.
    /// </summary>
    internal class RunFileAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpRef<FileIo.Options.t> opts;
      public FSharpRef<double> step;
      public FSharpRef<bool> profile;
      public FSharpRef<int> simulations;
      public Main.exports exports;
      public FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates;
      public string p;

      internal RunFileAsync(FSharpRef<FileIo.Options.t> opts, FSharpRef<double> step, FSharpRef<bool> profile, FSharpRef<int> simulations, Main.exports exports, FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates, string p)
      {
        this.opts = opts;
        this.step = step;
        this.profile = profile;
        this.simulations = simulations;
        this.exports = exports;
        this.settings_updates = settings_updates;
        this.p = p;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        Main.run<FileIo.Options.t>(true, simulations.contents, profile.contents, this.exports, step.contents, opts.contents, settings_updates.contents, p);
        return builder.Return<Unit>(null);
      }
    }

    /// <summary>
    /// Maps a file name to a delayed async, so no file starts running until `Parallel` schedules
    /// it.
    /// </summary>
    internal class RunFileAsyncFactory : FSharpFunc<string, FSharpAsync<Unit>>
    {
      public FSharpRef<FileIo.Options.t> opts;
      public FSharpRef<double> step;
      public FSharpRef<bool> profile;
      public FSharpRef<int> simulations;
      public Main.exports exports;
      public FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates;

      internal RunFileAsyncFactory(FSharpRef<FileIo.Options.t> opts, FSharpRef<double> step, FSharpRef<bool> profile, FSharpRef<int> simulations, Main.exports exports, FSharpRef<FSharpList<ParseResult.settings_update<string>>> settings_updates)
      {
        this.opts = opts;
        this.step = step;
        this.profile = profile;
        this.simulations = simulations;
        this.exports = exports;
        this.settings_updates = settings_updates;
      }

      public override FSharpAsync<Unit> Invoke(string p)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new RunFileAsync(opts, step, profile, simulations, this.exports, settings_updates, p));
      }
    }

    /// <summary>
    /// Runs `do_inference` for one program file with the options captured after parsing.
    /// </summary>
    internal class InferenceFileAction : FSharpFunc<string, Unit>
    {
      public bool multicore;
      public double step;
      public FileIo.Options.t opts;
      public FSharpList<ParseResult.settings_update<string>> settings_updates;
      public string dataDir;

      internal InferenceFileAction(bool multicore, double step, FileIo.Options.t opts, FSharpList<ParseResult.settings_update<string>> settings_updates, string dataDir)
      {
        this.multicore = multicore;
        this.step = step;
        this.opts = opts;
        this.settings_updates = settings_updates;
        this.dataDir = dataDir;
      }

      public override Unit Invoke(string programFilename)
      {
        Main.do_inference(multicore, step, opts, settings_updates, dataDir, programFilename);
        return null;
      }
    }
  }

}
