namespace Microsoft.Research.ModellingEngine

open System
open System.Collections.Generic
open Expressions
open SettingsConstants

module SimulatorBase =
  /// An outputter that appends the row time :: values to pointstores.[key].
  let pointstore_outputter (pointstores: Dictionary<string, float list list ref>) (key: string) =
    let store = ref []
    pointstores.[key] <- store
    fun (time: float) (_: Settings.settings<'s>) (_: string -> float) (outputs: Output.t<'s> list) ->
      store.Value <- store.Value @ [ time :: List.collect (fun (o: Output.t<'s>) -> o.values) outputs ]

module Simulator =
  type sim<'s, 'm> =
    | SSA of int
    | Jit of int
    | Ode of deterministic_sim
    | CME of SimulatorCme.t<'s, 'm>
    | Reaction_diffusion of spatial_sim
    | Lna of deterministic_sim
  type t<'s, 'm> =
    { simulator: sim<'s, 'm>
      term: Term.t<'s, 'm>
      outputter: string -> float -> Settings.settings<'s> -> (string -> float) -> Output.t<'s> list -> unit }

  let get_term (t: t<'s, 'm>) = t.term

  /// The simulator of the term's mode; a stochastic one without `directive seed` draws its seed.
  let internal create (term: Term.t<'s, 'm>) outputter =
    let st = term.settings
    let seed = defaultArg st.seed (Random().Next ())
    let term = match st.sim_mode with Stochastic _ -> { term with settings = { st with seed = Some seed } } | _ -> term
    let sim =
      match st.sim_mode with
      | Stochastic { stoch_alg = SettingsConstants.JIT } -> Jit seed
      | Stochastic _ -> SSA seed
      | Deterministic d -> Ode d
      | CmeSim _ -> CME { times = []; probabilities = []; states = [||]; term = term }
      | Spatial s -> Reaction_diffusion s
      | Hybrid d -> Lna d
    { simulator = sim; term = term; outputter = outputter }

  /// The sweep keys ("output", else "name|k1=0.5,k2=1") with the parameter values of each.
  let internal sweep_combinations (st: Settings.settings<'s>) =
    match st.sweeps with
    | [] -> [ "output", [] ]
    | sweeps ->
      [ for name, assignments in sweeps do
          for combination in List.foldBack (fun (p, vs) rest -> [ for v in vs do for r in rest -> (p, v) :: r ]) assignments [ [] ] ->
            name + "|" + String.concat "," [ for p, v in combination -> p + "=" + Lib.display_float v ], combination ]

  /// Gillespie's direct method over a chain given by its transitions; out gets the state at each time.
  let private gillespie (rng: Random) (x0: 'x) (transitions: 'x -> (float * 'x) list) times out =
    let mutable x, t = x0, 0.0
    for tout in times do
      let mutable running = true
      while running do
        let ts = transitions x
        let a0 = List.sumBy fst ts
        let tau = -log (rng.NextDouble ()) / a0
        if t + tau > tout then
          running <- false
          t <- tout
        else
          t <- t + tau
          let r = rng.NextDouble () * a0
          let rec pick acc ts =
            match ts with
            | (a, y) :: rest when rest.IsEmpty || r < acc + a -> y
            | (a, _) :: rest -> pick (acc + a) rest
            | [] -> failwith "no transition"
          x <- pick 0.0 ts
      out tout x

  let private bump (x: float[]) j =
    let e = 1e-6 * max 1.0 (abs x.[j])
    Array.mapi (fun i v -> if i = j then v + e else v) x, e

  let private run sim (term: Term.t<'s, 'm>) env emit =
    let st = term.settings
    let endtime = Value.eval env st.endtime
    let times = List.init (st.intervals + 1) (fun i -> endtime * float i / float st.intervals)
    let crn = Crn.compile term env
    let index = Crn.index term
    let output p values = { Output.plot = p; Output.values = values }
    let plots x = [ for p in st.printspecies -> output p [ Crn.plot index p x ] ]
    match sim with
    | SSA seed -> gillespie (Random seed) (Array.map round crn.x0) (Crn.transitions crn) times (fun time x -> emit time (plots x))
    | Jit seed ->
      let ss = StatespaceJIT.create term env
      gillespie (Random seed) 0 (StatespaceJIT.transitions ss) times (fun time i -> emit time (plots ss.states.[i].state))
    | Ode d -> Sundials.integrate d (Crn.drift crn) crn.x0 times (fun time x -> emit time (plots x))
    | CME _ -> ()
    | Reaction_diffusion s ->
      let n, points = crn.x0.Length, pown s.nx s.dimensions
      let h = s.xmax / float (s.nx - 1)
      let rates = [| for sp in term.species -> List.sumBy (fun (d, r) -> if d = sp then r else 0.0) st.diffusion |]
      let neighbours =
        Array.init points (fun p ->
          [ for k in 0 .. s.dimensions - 1 do
              let stride = pown s.nx k
              let c = p / stride % s.nx
              if c > 0 then p - stride
              if c < s.nx - 1 then p + stride ])
      let f (u: float[]) =
        let du = Array.zeroCreate u.Length
        for p in 0 .. points - 1 do
          let r = Crn.drift crn (Array.sub u (p * n) n)
          for i in 0 .. n - 1 do
            du.[p * n + i] <- r.[i] + rates.[i] / (h * h) * List.sumBy (fun q -> u.[q * n + i] - u.[p * n + i]) neighbours.[p]
        du
      let centre = List.sumBy (fun k -> s.nx / 2 * pown s.nx k) [ 0 .. s.dimensions - 1 ]
      let u0 = Array.zeroCreate (points * n)
      Array.blit crn.x0 0 u0 (centre * n) n
      let first = List.head st.printspecies
      Oslo.Ode.solve_ode false f u0 times (fun time u ->
        emit time [ output first [ for p in 0 .. points - 1 -> Crn.plot index first (Array.sub u (p * n) n) ] ])
    | Lna d ->
      let n = crn.x0.Length
      // State: the mean x, then the covariance S row by row; dS/dt = J S + S J' + N diag(a) N'.
      let f (z: float[]) =
        let x, s = z.[.. n - 1], z.[n ..]
        let dx = Crn.drift crn x
        let jacobian = Array.init n (fun l -> let y, e = bump x l in Array.map2 (fun a b -> (a - b) / e) (Crn.drift crn y) dx)
        let noise = [ for c in crn.reactions -> Crn.rate x c, c.v ]
        let ds i j =
          List.sumBy (fun l -> jacobian.[l].[i] * s.[l * n + j] + s.[i * n + l] * jacobian.[l].[j]) [ 0 .. n - 1 ]
          + List.sumBy (fun (a, v: int[]) -> a * float (v.[i] * v.[j])) noise
        Array.append dx (Array.init (n * n) (fun k -> ds (k / n) (k % n)))
      Sundials.integrate d f (Array.append crn.x0 (Array.zeroCreate (n * n))) times (fun time z ->
        let x, s = z.[.. n - 1], z.[n ..]
        let std p =
          let g = Array.init n (fun i -> let y, e = bump x i in (Crn.plot index p y - Crn.plot index p x) / e)
          sqrt (max 0.0 (Seq.sum (seq { for i in 0 .. n - 1 do for j in 0 .. n - 1 -> g.[i] * s.[i * n + j] * g.[j] })))
        emit time (plots x @ [ for p in st.printspecies -> output p [ std p ] ]))
    match sim, st.sim_mode with
    | CME _, CmeSim d ->
      CME (SimulatorCme.run d term env times (fun time values -> emit time (List.map2 (fun p v -> output p [ v ]) st.printspecies values)))
    | _ -> sim

  /// Runs the simulation once per sweep key, with that key's parameter values, and hands each
  /// result to the writer.
  let simulate_sweep (sim: t<'s, 'm>) (cancel: bool ref) (writer: string -> t<'s, 'm> -> unit) =
    for key, combination in sweep_combinations sim.term.settings do
      if not cancel.Value then
        let st = { sim.term.settings with parameters = sim.term.settings.parameters @ combination }
        let term = { sim.term with settings = st }
        let env = Settings.get_param_env st
        let out = sim.outputter key
        writer key { sim with simulator = run sim.simulator term env (fun time outputs -> out time st env outputs); term = term }
