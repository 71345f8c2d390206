namespace Microsoft.Research.ModellingEngine

open System.Collections.Generic

module Lib =
  let newline = System.Environment.NewLine
  let display_float (f: float) = string f
  let split_string (separator: char) (s: string) =
    match s.IndexOf separator with
    | -1 -> "output", ""
    | i -> s.Substring (0, i), s.Substring (i + 1)
  let cartesian (xs: 'a list) (ys: 'b list) = [ for x in xs do for y in ys -> x, y ]
  let repeat n (f: unit -> 'a) = for _ in 1 .. n do f () |> ignore
  let string_of_list (f: 'a -> string) (separator: string) (l: 'a list) = String.concat separator (List.map f l)

module Hashtable =
  let empty<'k, 'v when 'k : equality> () = Dictionary<'k, 'v> ()
  let tryFind (h: Dictionary<'k, 'v>) k =
    match h.TryGetValue k with
    | true, v -> Some v
    | _ -> None
  let iter (f: 'k -> 'v -> unit) (h: Dictionary<'k, 'v>) = for kv in h do f kv.Key kv.Value
