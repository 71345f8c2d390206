namespace Microsoft.Research.ModellingEngine

open Expressions

module SettingsConstants =
  type stoch_alg = SSA | JIT
  type det_alg = Oslo | Sundials
  type stochastic_sim = { stoch_alg: stoch_alg }
  type deterministic_sim = { det_alg: det_alg; stiff: bool }
  type spatial_sim = { dimensions: int; nx: int; xmax: float }
  type filzparam = { name: string; lower: float; upper: float; initial: float }
  type sim_mode =
    | Stochastic of stochastic_sim
    | Deterministic of deterministic_sim
    | CmeSim of deterministic_sim
    | Spatial of spatial_sim
    | Hybrid of deterministic_sim

module Settings =
  open SettingsConstants

  type inference = { burnin: int; samples: int; thin: int; noise: float }
  type settings<'s> =
    { sim_mode: sim_mode
      endtime: Expressions.t<string>
      intervals: int
      printspecies: Expressions.t<'s> list
      seed: int option
      parameters: (string * float) list
      filzparams: filzparam list
      sweeps: (string * (string * float list) list) list
      data: string list
      inference: inference
      spatial: spatial_sim
      diffusion: ('s * float) list }

  /// The words of `directive simulation`, each with the mode it selects.
  let sim_modes =
    let det alg stiff = { det_alg = alg; stiff = stiff }
    [ "stochastic", Stochastic { stoch_alg = SSA }
      "jit", Stochastic { stoch_alg = JIT }
      "deterministic", Deterministic (det Oslo false)
      "deterministicstiff", Deterministic (det Oslo true)
      "sundials", Deterministic (det Sundials false)
      "sundialsstiff", Deterministic (det Sundials true)
      "cme", CmeSim (det Sundials false)
      "cmestiff", CmeSim (det Sundials true)
      "hybrid", Hybrid (det Oslo false)
      "spatial", Spatial { dimensions = 1; nx = 21; xmax = 1.0 } ]

  let string_of_sim_mode mode =
    match mode with
    | Spatial _ -> "spatial"
    | Hybrid _ -> "hybrid"
    | CmeSim d -> if d.stiff then "cmestiff" else "cme"
    | _ -> fst (List.find (snd >> (=) mode) sim_modes)

  let get_sim_mode (s: settings<'s>) = s.sim_mode
  let get_xmax (s: settings<'s>) = s.spatial.xmax
  let get_nx (s: settings<'s>) = s.spatial.nx
  let jit_mode (s: settings<'s>) = s.sim_mode = Stochastic { stoch_alg = JIT }
  let get_printspecies (s: settings<'s>) = s.printspecies
  let get_seed (s: settings<'s>) = s.seed
  let get_param_env (s: settings<'s>) =
    let values = Map.ofList s.parameters
    fun name -> values.[name]
  let get_endtime (s: settings<'s>) = s.endtime
  let get_printinterval (s: settings<'s>) = Expressions.Op ('/', s.endtime, Expressions.Float (float s.intervals))

module ParseResult =
  type settings_update<'s> = Set_sim_mode of SettingsConstants.sim_mode

  let apply_settings_update (update: settings_update<'s>) (s: Settings.settings<'s>) =
    match update with
    | Set_sim_mode mode -> { s with sim_mode = mode }
