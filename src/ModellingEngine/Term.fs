namespace Microsoft.Research.ModellingEngine

open Expressions

module Term =
  type reaction<'s> = { reactants: ('s * int) list; products: ('s * int) list; rate: Expressions.t<string> }
  type t<'s, 'm> =
    { settings: Settings.settings<'s>
      species: 's list
      reactions: reaction<'s> list
      init: ('s * Expressions.t<string>) list
      options: 'm }

  let compute_all_printspecies (t: t<'s, 'm>) = t.settings.printspecies

/// What a simulator hands the outputter at one time point: the values of one plot.
module Output =
  type t<'s> = { plot: Expressions.t<'s>; values: float list }

/// A term's reactions with its species as indices and its rates evaluated: rate k, reactant
/// stoichiometry r and net change v of each species.
module internal Crn =
  type reaction = { k: float; r: int[]; v: int[] }
  type t = { x0: float[]; reactions: reaction list }

  let index (t: Term.t<'s, 'm>) =
    let d = dict (List.mapi (fun i s -> s, i) t.species)
    fun s -> d.[s]

  let compile (t: Term.t<'s, 'm>) (env: string -> float) =
    let index = index t
    let count side = Array.init t.species.Length (fun i -> List.sumBy (fun (s, n) -> if index s = i then n else 0) side)
    let x0 = Array.zeroCreate t.species.Length
    for s, e in t.init do x0.[index s] <- x0.[index s] + Value.eval env e
    { x0 = x0
      reactions =
        [ for r in t.reactions ->
            let reactants = count r.reactants
            { k = Value.eval env r.rate; r = reactants; v = Array.map2 (-) (count r.products) reactants } ] }

  /// Mass-action rate of a reaction in state x.
  let rate (x: float[]) c = Array.fold2 (fun a xi n -> a * pown xi n) c.k x c.r
  /// Propensity of a reaction in state x (falling factorials of whole amounts).
  let propensity (x: float[]) c = Array.fold2 (fun a xi n -> Seq.fold (fun a j -> a * (xi - float j)) a (seq { 0 .. n - 1 })) c.k x c.r
  let fire (x: float[]) c = Array.map2 (fun xi d -> xi + float d) x c.v
  let drift crn (x: float[]) =
    let d = Array.zeroCreate x.Length
    for c in crn.reactions do
      let a = rate x c
      for i in 0 .. x.Length - 1 do d.[i] <- d.[i] + a * float c.v.[i]
    d
  /// The transitions of the chain out of state x: one per reaction that can fire.
  let transitions crn (x: float[]) = [ for c in crn.reactions do let a = propensity x c in if a > 0.0 then a, fire x c ]
  let plot index (p: Expressions.t<'s>) (x: float[]) = Value.eval (fun s -> x.[index s]) p
