namespace Microsoft.Research.ModellingEngine

/// The chemical master equation over the states reachable from the initial whole-number amounts.
module SimulatorCme =
  type t<'s, 'm> =
    { times: float list
      probabilities: float[] list
      states: float[][]
      term: Term.t<'s, 'm> }

  /// Integrates the master equation and calls out with the expected value of each plot.
  let internal run (d: SettingsConstants.deterministic_sim) (term: Term.t<'s, 'm>) env times out =
    let ss = StatespaceJIT.explore (StatespaceJIT.create term env)
    let states = [| for s in ss.states -> s.state |]
    let flows = Array.init states.Length (StatespaceJIT.transitions ss)
    let f (p: float[]) =
      let dp = Array.zeroCreate p.Length
      flows |> Array.iteri (fun i ts ->
        for a, j in ts do
          dp.[i] <- dp.[i] - a * p.[i]
          dp.[j] <- dp.[j] + a * p.[i])
      dp
    let p0 = Array.init states.Length (fun i -> if i = 0 then 1.0 else 0.0)
    let index = Crn.index term
    let result = ref { times = []; probabilities = []; states = states; term = term }
    Sundials.integrate d f p0 times (fun time p ->
      result.Value <- { result.Value with times = time :: result.Value.times; probabilities = p :: result.Value.probabilities }
      out time [ for plot in term.settings.printspecies -> Array.fold2 (fun e pi x -> e + pi * Crn.plot index plot x) 0.0 p states ])
    result.Value

  let private plot_named (sim: t<'s, 'm>) name =
    List.find (fun p -> Plottable.to_string string p = name) sim.term.settings.printspecies

  /// The plot's value in each state, its largest and its smallest value.
  let get_bounds (sim: t<'s, 'm>) (name: string) =
    let index = Crn.index sim.term
    let values = Array.map (fun x -> round (Crn.plot index (plot_named sim name) x)) sim.states
    values, int (Array.max values), int (Array.min values)

  /// The probability of each value of the plot (smallest first) at each time (oldest first).
  let probability_map (sim: t<'s, 'm>) (name: string) =
    let values, max, min = get_bounds sim name
    [ for p in List.rev sim.probabilities ->
        let m = Array.zeroCreate (max - min + 1)
        Array.iteri (fun i v -> m.[int v - min] <- m.[int v - min] + p.[i]) values
        m ]
