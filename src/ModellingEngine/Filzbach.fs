namespace Microsoft.Research.ModellingEngine

open System
open System.IO
open SettingsConstants

/// Parameter inference: a Metropolis-Hastings chain over the parameters given a range, fitting
/// deterministic simulations to data sets.
module Filzbach =
  type display_report = Sample of int * float[]
  type sim_report<'s> = { sweep_name: string; sim_data: float list list }
  type improvement_report<'s> = { iteration: int; likelihood: float; sim_reports: sim_report<'s> list }
  type run<'s> =
    { report_progress: float -> unit
      cancel_req: bool ref
      display: display_report -> unit
      improvement: improvement_report<'s> -> unit
      log: string -> unit
      posterior: ResizeArray<float[]> * seq<filzparam> -> unit }

  let default_run () : run<'s> =
    { report_progress = ignore; cancel_req = ref false; display = ignore; improvement = ignore; log = ignore; posterior = ignore }

  let string_of_improvement_report (ir: improvement_report<'s>) =
    sprintf "Iteration %d: log-likelihood %s%s" ir.iteration (Lib.display_float ir.likelihood) Lib.newline

  /// A data file: a header "Time" and column names, then rows of numbers, tab-separated.
  let private read_data (stream: Stream) =
    use reader = new StreamReader (stream)
    let lines = reader.ReadToEnd().Split ('\n', StringSplitOptions.RemoveEmptyEntries ||| StringSplitOptions.TrimEntries)
    lines.[0].Split '\t' |> Array.tail |> Array.map (fun c -> c.Trim ()),
    [ for l in lines.[1..] -> l.Split ([| '\t'; ' ' |], StringSplitOptions.RemoveEmptyEntries) |> Array.map float ]

  let private run_chain in_parallel (term: Term.t<'s, 'm>) (data: string -> Stream) (run: run<'s>) =
    let st = term.settings
    let det = match st.sim_mode with Deterministic d -> d | _ -> { det_alg = Oslo; stiff = false }
    let combinations = Simulator.sweep_combinations st
    let index = Crn.index term
    let datasets =
      [| for i, d in List.indexed st.data ->
           let columns, rows = read_data (data d)
           let key, combination = if st.sweeps.IsEmpty then combinations.[0] else combinations.[i]
           let plot c =
             match List.tryFind (fun p -> Plottable.to_string string p = c) (st.printspecies @ List.map Expressions.Expressions.Key term.species) with
             | Some p -> p
             | None -> failwithf "Column %s of data %s is neither a plot nor a species" c d
           fst (Lib.split_string '|' key), combination, Array.map plot columns, rows |]
    let ps = Array.ofList st.filzparams
    if ps.Length = 0 then failwith "No parameter to infer: give one a range in directive parameters"
    let simulate (theta: float[]) (name, combination, plots, rows: float[] list) =
      let values = Array.map2 (fun p v -> p.name, v) ps theta |> List.ofArray
      let env = Settings.get_param_env { st with parameters = st.parameters @ values @ combination }
      let crn = Crn.compile term env
      let sim = ResizeArray ()
      Sundials.integrate det (Crn.drift crn) crn.x0 [ for r in rows -> r.[0] ] (fun t x ->
        sim.Add (t :: [ for p in plots -> Crn.plot index p x ]))
      let ll =
        Seq.sum (Seq.map2 (fun (r: float[]) s -> Seq.sum (Seq.map2 (fun o v -> -((o - v) ** 2.0) / (2.0 * st.inference.noise ** 2.0)) r.[1..] (List.tail s))) rows sim)
      { sweep_name = name; sim_data = List.ofSeq sim }, ll
    let evaluate theta =
      let results = (if in_parallel then Array.Parallel.map else Array.map) (simulate theta) datasets
      Array.sumBy snd results, List.ofArray (Array.map fst results)
    let rng = match st.seed with Some s -> Random s | None -> Random ()
    let gaussian () = sqrt (-2.0 * log (1.0 - rng.NextDouble ())) * cos (2.0 * Math.PI * rng.NextDouble ())
    let inference = st.inference
    let mutable theta = Array.map (fun p -> p.initial) ps
    let start, reports = evaluate theta
    let mutable ll, best, best_theta = start, start, theta
    run.improvement { iteration = 0; likelihood = ll; sim_reports = reports }
    let sd = Array.map (fun p -> (p.upper - p.lower) / 10.0) ps
    let accepted, tried = Array.zeroCreate ps.Length, Array.zeroCreate ps.Length
    let samples = ResizeArray ()
    let mutable i = 0
    while samples.Count < inference.samples && not run.cancel_req.Value do
      i <- i + 1
      let j = rng.Next ps.Length
      let v = theta.[j] + sd.[j] * gaussian ()
      tried.[j] <- tried.[j] + 1
      if v >= ps.[j].lower && v <= ps.[j].upper then
        let proposal = Array.copy theta
        proposal.[j] <- v
        let proposed, reports = evaluate proposal
        if log (rng.NextDouble ()) < proposed - ll then
          theta <- proposal
          ll <- proposed
          accepted.[j] <- accepted.[j] + 1
          if ll > best then
            best <- ll
            best_theta <- theta
            run.improvement { iteration = i; likelihood = ll; sim_reports = reports }
      if i <= inference.burnin then
        // Adapt the step toward 25-50% acceptance.
        if tried.[j] = 20 then
          let rate = float accepted.[j] / 20.0
          if rate < 0.25 then sd.[j] <- sd.[j] * 0.7
          elif rate > 0.5 then sd.[j] <- sd.[j] * 1.4
          accepted.[j] <- 0
          tried.[j] <- 0
      elif (i - inference.burnin) % inference.thin = 0 then
        samples.Add (Array.append [| float i; ll |] theta)
        run.display (Sample (i, theta))
        run.report_progress (float samples.Count / float inference.samples)
    run.posterior (samples, Seq.ofArray ps)
    run.log (
      String.concat Lib.newline
        [ yield "Parameter\tbest\tmean\tsd"
          for k, p in Array.indexed ps ->
            let xs = [ for s in samples -> s.[k + 2] ]
            let mean = List.average xs
            let sd = sqrt (List.averageBy (fun x -> (x - mean) ** 2.0) xs)
            String.concat "\t" (p.name :: List.map Lib.display_float [ best_theta.[k]; mean; sd ])
          yield "Best log-likelihood: " + Lib.display_float best ])

  let run_term (term: Term.t<'s, 'm>) (data: string -> Stream) (run: run<'s>) = run_chain false term data run
  let run_term_parallel (term: Term.t<'s, 'm>) (data: string -> Stream) (run: run<'s>) = run_chain true term data run
