// Small working replacement of the F# PowerPack members that CliLBS calls (the PowerPack is
// served by no package registry here): command-line arguments and OCaml-style channels.
namespace Microsoft.FSharp.Text

type ArgType =
  private | Arg of takes_value: bool * set: (string -> unit)
  static member Unit (f: unit -> unit) = Arg (false, fun _ -> f ())
  static member Int (f: int -> unit) = Arg (true, int >> f)
  static member Float (f: float -> unit) = Arg (true, float >> f)
  static member String (f: string -> unit) = Arg (true, f)
  member internal a.Apply (name: string, value: string) =
    let (Arg (_, set)) = a
    try set value with :? System.FormatException -> failwithf "wrong argument '%s'; option '%s' expects a number" value name
  member internal a.TakesValue = let (Arg (v, _)) = a in v

namespace Microsoft.FSharp.Compatibility.OCaml

open System
open System.IO
open Microsoft.FSharp.Text

module ArgModule =
  let usage (specs: (string * ArgType * string) list) (message: string) =
    Console.WriteLine message
    for name, _, doc in specs do Console.WriteLine("\t{0}: {1}", name, doc)

  let parse (specs: (string * ArgType * string) list) (anonymous: string -> unit) (message: string) =
    let rec go args =
      match args with
      | (a: string) :: rest when a.StartsWith "-" ->
        match List.tryFind (fun (n, _, _) -> n = a) specs with
        | None -> failwithf "unknown option '%s'" a
        | Some (_, t, _) when t.TakesValue ->
          match rest with
          | v :: rest -> t.Apply (a, v); go rest
          | [] -> failwithf "option '%s' needs an argument" a
        | Some (_, t, _) -> t.Apply (a, ""); go rest
      | a :: rest -> anonymous a; go rest
      | [] -> ()
    go (List.tail (List.ofArray (Environment.GetCommandLineArgs ())))

module PervasivesModule =
  type open_flag = Open_wronly | Open_append | Open_nonblock

  let open_out_gen (flags: open_flag list) (_: int) (name: string) : TextWriter =
    new StreamWriter(name, List.contains Open_append flags)
  let open_out name = open_out_gen [ Open_wronly ] 0o644 name
  let open_in (name: string) : TextReader = new StreamReader(name)
  let input_line (channel: TextReader) =
    match channel.ReadLine () with
    | null -> raise (EndOfStreamException ())
    | line -> line
  let output_string (channel: TextWriter) (s: string) = channel.Write s
  let flush (channel: TextWriter) = channel.Flush ()
  let close_out (channel: TextWriter) = channel.Dispose ()
  let close_in (channel: TextReader) = channel.Dispose ()
  let print_newline () = Console.Out.WriteLine (); Console.Out.Flush ()

module PrintexcModule =
  let to_string (e: exn) = e.Message

module SysModule =
  let time () = Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds
