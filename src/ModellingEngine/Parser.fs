namespace Microsoft.Research.ModellingEngine

open System
open System.Text.RegularExpressions
open Expressions
open Expressions.Expressions
open SettingsConstants
open Settings

/// The LBS program text: directives, then statements joined by '|'.
module internal Parser =
  let default_settings: settings<string> =
    { sim_mode = Deterministic { det_alg = Oslo; stiff = false }
      endtime = Float 100.0
      intervals = 100
      printspecies = []
      seed = None
      parameters = []
      filzparams = []
      sweeps = []
      data = []
      inference = { burnin = 200; samples = 500; thin = 5; noise = 1.0 }
      spatial = { dimensions = 1; nx = 21; xmax = 1.0 }
      diffusion = [] }

  let rec keys e =
    match e with
    | Key k -> [ k ]
    | Neg a -> keys a
    | Op (_, a, b) -> keys a @ keys b
    | Float _ -> []

  let parse (text: string) (options: 'm) : Term.t<string, 'm> =
    let tokens =
      ref
        [ for line, s in Array.indexed (text.Split '\n') do
            let s = match s.IndexOf "//" with -1 -> s | i -> s.Substring (0, i)
            for m in Regex.Matches (s, @"\d+(\.\d*)?([eE][-+]?\d+)?|\w+|<->|->|\S") -> m.Value, line + 1 ]
    let peek () = match tokens.Value with (t, _) :: _ -> t | [] -> ""
    let fail message =
      match tokens.Value with
      | (t, line) :: _ -> failwithf "%s at line %d, near '%s'" message line t
      | [] -> failwithf "%s at the end of the program" message
    let next () =
      match tokens.Value with
      | (t, _) :: rest -> tokens.Value <- rest; t
      | [] -> fail "Unexpected end"
    let expect s = if peek () <> s then fail (sprintf "Syntax error: expected '%s'" s) else next () |> ignore
    let is_name (t: string) = t <> "" && (Char.IsLetter t.[0] || t.[0] = '_')
    let name () = if is_name (peek ()) then next () else fail "Syntax error: expected a name"
    let rec list separator item = let x = item () in if peek () = separator then (next () |> ignore; x :: list separator item) else [ x ]
    let levels = [| "+-"; "*/"; "^" |]
    let rec expr level =
      let mutable e = if level = 3 then atom () else expr (level + 1)
      while level < 3 && peek().Length = 1 && levels.[level].Contains (peek ()) do
        let o = (next ()).[0]
        e <- Op (o, e, expr (if o = '^' then level else level + 1))
      e
    and atom () =
      match peek () with
      | "-" -> next () |> ignore; Neg (expr 2)
      | "(" -> next () |> ignore; let e = expr 0 in expect ")"; e
      | t when t <> "" && Char.IsDigit t.[0] -> next () |> ignore; Float (float t)
      | _ -> Key (name ())
    let number () = Value.eval (fun k -> fail ("Unknown parameter " + k)) (expr 0)
    let integer () = int (number ())
    let record () =
      expect "{"
      let fields = list ";" (fun () -> let k = name () in expect "="; k, number ())
      expect "}"
      fun key fallback -> defaultArg (List.tryFind (fst >> (=) key) fields |> Option.map snd) fallback
    let current = ref default_settings
    // Parameter names with their lines, checked once every directive is read.
    let used = ref []
    let parameter_expr () =
      let line = match tokens.Value with (_, l) :: _ -> l | [] -> 0
      let e = expr 0
      used.Value <- used.Value @ [ for k in keys e -> k, line ]
      e
    while peek () = "directive" do
      next () |> ignore
      let st = current.Value
      current.Value <-
        match name () with
        | "sample" ->
          let e = parameter_expr ()
          { st with endtime = e; intervals = (if peek () <> "" && Char.IsDigit (peek ()).[0] then integer () else st.intervals) }
        | "simulation" ->
          let word = peek ()
          match List.tryFind (fst >> (=) word) sim_modes with
          | Some (_, mode) -> next () |> ignore; { st with sim_mode = mode }
          | None -> fail ("Unknown simulation " + word)
        | "plot" -> { st with printspecies = list ";" (fun () -> expr 0) }
        | "seed" -> { st with seed = Some (integer ()) }
        | "parameters" ->
          expect "["
          let ps =
            list ";" (fun () ->
              let p = name ()
              expect "="
              let v = number ()
              if peek () = "," then
                next () |> ignore; expect "("
                let lower = number ()
                expect ","
                let upper = number ()
                expect ")"
                (p, v), Some { name = p; lower = lower; upper = upper; initial = v }
              else (p, v), None)
          expect "]"
          { st with parameters = st.parameters @ List.map fst ps; filzparams = st.filzparams @ List.choose snd ps }
        | "sweep" ->
          let n = name ()
          expect "="
          expect "{"
          let assignments =
            list ";" (fun () ->
              let p = match parameter_expr () with Key p -> p | _ -> fail "Syntax error: expected a parameter"
              expect "="
              expect "["
              let vs = list "," number
              expect "]"
              p, vs)
          expect "}"
          { st with sweeps = st.sweeps @ [ n, assignments ] }
        | "data" -> expect "["; let ds = list ";" name in expect "]"; { st with data = ds }
        | "inference" ->
          let field = record ()
          let i = st.inference
          { st with
              inference =
                { burnin = int (field "burnin" (float i.burnin)); samples = int (field "samples" (float i.samples))
                  thin = int (field "thin" (float i.thin)); noise = field "noise" i.noise } }
        | "spatial" ->
          let field = record ()
          let s = st.spatial
          { st with spatial = { dimensions = int (field "dimensions" (float s.dimensions)); nx = int (field "nx" (float s.nx)); xmax = field "xmax" s.xmax } }
        | "diffusion" -> let s = name () in { st with diffusion = st.diffusion @ [ s, number () ] }
        | d -> fail ("Unknown directive " + d)
    let side () =
      let term () =
        let n = if peek () <> "" && Char.IsDigit (peek ()).[0] then integer () else 1
        name (), n
      if is_name (peek ()) || (peek () <> "" && Char.IsDigit (peek ()).[0]) then list "+" term else []
    let mutable init, reactions = [], []
    while peek () <> "" do
      if peek () = "init" then
        next () |> ignore
        let s = name ()
        init <- init @ [ s, parameter_expr () ]
      else
        let reactants = side ()
        let arrow = next ()
        if arrow <> "->" && arrow <> "<->" then fail "Syntax error: expected '->' or '<->'"
        let rate () = expect "{"; let e = parameter_expr () in expect "}"; e
        let forward = rate ()
        let backward = if arrow = "<->" then Some (rate ()) else None
        let products = side ()
        reactions <- reactions @ [ { Term.reactants = reactants; Term.products = products; Term.rate = forward } ]
        match backward with
        | Some b -> reactions <- reactions @ [ { Term.reactants = products; Term.products = reactants; Term.rate = b } ]
        | None -> ()
      if peek () = "|" then next () |> ignore
      elif peek () <> "" then fail "Syntax error: expected '|'"
    let st = current.Value
    for k, line in used.Value do
      if not (List.exists (fst >> (=) k) st.parameters) then failwithf "Unknown parameter %s at line %d" k line
    let species = List.distinct (List.map fst init @ [ for r in reactions do for s, _ in r.reactants @ r.products -> s ])
    let st = match st.sim_mode with Spatial _ -> { st with sim_mode = Spatial st.spatial } | _ -> st
    { settings = st; species = species; reactions = reactions; init = init; options = options }

  /// Completes and checks a parsed term: default plots, and every species given an initial
  /// amount unless typing is weak.
  let solve (t: Term.t<string, FileIo.Options.t>) =
    if not t.options.weak_typing then
      for s in t.species do
        if not (List.exists (fst >> (=) s) t.init) then failwithf "Species %s has no init line (weak typing is off)" s
    for p in t.settings.printspecies do
      for k in keys p do
        if not (List.contains k t.species) then failwithf "Unknown species %s in directive plot" k
    match t.settings.printspecies with
    | [] -> { t with settings = { t.settings with printspecies = List.map Key t.species } }
    | _ -> t
