namespace Microsoft.Research.ModellingEngine

open System.Collections.Generic

/// The continuous-time Markov chain of a term, explored from its initial whole-number amounts:
/// each state's transitions (rate, target state) are computed once, when first asked for.
module StatespaceJIT =
  type state_info<'s, 'm> = { state: float[]; mutable transitions: (float * int) list option }
  type state_space<'s, 'm> =
    { next: float[] -> (float * float[]) list
      states: ResizeArray<state_info<'s, 'm>>
      index: Dictionary<float[], int> }

  let internal create (t: Term.t<'s, 'm>) env =
    let crn = Crn.compile t env
    let x0 = Array.map round crn.x0
    { next = Crn.transitions crn
      states = ResizeArray [ { state = x0; transitions = None } ]
      index = Dictionary (dict [ x0, 0 ], HashIdentity.Structural) }

  let internal state_index ss x =
    match ss.index.TryGetValue x with
    | true, i -> i
    | _ ->
      ss.states.Add { state = x; transitions = None }
      ss.index.[x] <- ss.states.Count - 1
      ss.states.Count - 1

  let internal transitions ss i =
    let info = ss.states.[i]
    match info.transitions with
    | Some ts -> ts
    | None ->
      let ts = [ for a, x in ss.next info.state -> a, state_index ss x ]
      info.transitions <- Some ts
      ts

  /// Explores every state reachable from the initial one.
  let internal explore ss =
    let mutable i = 0
    while i < ss.states.Count do
      transitions ss i |> ignore
      i <- i + 1
    ss

  let get_state_list (ss: state_space<'s, 'm>) = List.ofSeq ss.states

  /// Number of states, of terminal states (nothing can fire) and of transitions.
  let get_state_space_statistics (l: state_info<'s, 'm> list) =
    let counts = List.map (fun s -> List.length (defaultArg s.transitions [])) l
    l.Length, List.filter ((=) 0) counts |> List.length, List.sum counts
