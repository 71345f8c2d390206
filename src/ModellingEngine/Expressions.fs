namespace Microsoft.Research.ModellingEngine

module Expressions =
  module Expressions =
    type t<'s> =
      | Float of float
      | Key of 's
      | Neg of t<'s>
      | Op of char * t<'s> * t<'s>

  module Value =
    let rec eval (env: 's -> float) e =
      match e with
      | Expressions.Float f -> f
      | Expressions.Key k -> env k
      | Expressions.Neg a -> -(eval env a)
      | Expressions.Op (o, a, b) ->
        let x, y = eval env a, eval env b
        match o with
        | '+' -> x + y
        | '-' -> x - y
        | '*' -> x * y
        | '/' -> x / y
        | _ -> x ** y

module Plottable =
  open Expressions.Expressions

  let to_string (f: 's -> string) (e: t<'s>) =
    let precedence o = match o with '+' | '-' -> 1 | '*' | '/' -> 2 | _ -> 3
    let rec show outer e =
      let s, p =
        match e with
        | Float x -> Lib.display_float x, 4
        | Key k -> f k, 4
        | Neg a -> "-" + show 3 a, 3
        | Op (o, a, b) ->
          let p = precedence o
          show p a + (if o = '^' then "^" else sprintf " %c " o) + show (p + 1) b, p
      if p < outer then "(" + s + ")" else s
    show 0 e
