// Small working stand-in for Microsoft Research's Oslo ODE library (served by no package registry
// here), written from what the modelling engine needs: an adaptive explicit Runge-Kutta method
// (Dormand-Prince 5(4)) for non-stiff systems and an adaptive Rosenbrock method (ROS2, linearly
// implicit, numerical Jacobian) for stiff ones. Systems are autonomous: dx/dt = f x.
module Oslo.Ode

let private rtol, atol = 1e-6, 1e-8

let private axpy (y: float[]) (terms: (float * float[]) list) =
  Array.init y.Length (fun i -> y.[i] + List.sumBy (fun (c, (k: float[])) -> c * k.[i]) terms)

// Runs from time 0 and hands out the state at each of the (increasing) times;
// step h y gives the new state and its error estimate.
let private drive order (step: float -> float[] -> float[] * float[]) (x0: float[]) (times: float list) out =
  let mutable y, t, h = Array.copy x0, 0.0, 1e-4
  for tout in times do
    while t < tout do
      let hs = min h (tout - t)
      let y1, e = step hs y
      let err =
        if y.Length = 0 then 0.0
        else sqrt (Array.average (Array.init y.Length (fun i -> (e.[i] / (atol + rtol * max (abs y.[i]) (abs y1.[i]))) ** 2.0)))
      if err <= 1.0 then
        t <- (if hs = tout - t then tout else t + hs)
        y <- y1
      h <- hs * min 5.0 (max 0.2 (0.9 * err ** (-1.0 / order)))
    out tout (Array.copy y)

let private a =
  [ []
    [ 1.0 / 5.0 ]
    [ 3.0 / 40.0; 9.0 / 40.0 ]
    [ 44.0 / 45.0; -56.0 / 15.0; 32.0 / 9.0 ]
    [ 19372.0 / 6561.0; -25360.0 / 2187.0; 64448.0 / 6561.0; -212.0 / 729.0 ]
    [ 9017.0 / 3168.0; -355.0 / 33.0; 46732.0 / 5247.0; 49.0 / 176.0; -5103.0 / 18656.0 ]
    [ 35.0 / 384.0; 0.0; 500.0 / 1113.0; 125.0 / 192.0; -2187.0 / 6784.0; 11.0 / 84.0 ] ]
let private e = [ 71.0 / 57600.0; 0.0; -71.0 / 16695.0; 71.0 / 1920.0; -17253.0 / 339200.0; 22.0 / 525.0; -1.0 / 40.0 ]

let private dopri (f: float[] -> float[]) h y =
  let ks = List.fold (fun ks row -> ks @ [ f (axpy y (List.map2 (fun c k -> h * c, k) row ks)) ]) [] a
  let y1 = axpy y (List.map2 (fun c k -> h * c, k) (List.last a) (List.take 6 ks))
  y1, axpy (Array.zeroCreate y.Length) (List.map2 (fun c k -> h * c, k) e ks)

// Solves m z = b by Gaussian elimination with partial pivoting.
let private solve (m: float[,]) (b: float[]) =
  let n = b.Length
  let m, z = Array2D.copy m, Array.copy b
  for c in 0 .. n - 1 do
    let p = seq { c .. n - 1 } |> Seq.maxBy (fun r -> abs m.[r, c])
    for j in 0 .. n - 1 do let s = m.[c, j] in m.[c, j] <- m.[p, j]; m.[p, j] <- s
    let s = z.[c] in z.[c] <- z.[p]; z.[p] <- s
    for r in c + 1 .. n - 1 do
      let l = m.[r, c] / m.[c, c]
      for j in c .. n - 1 do m.[r, j] <- m.[r, j] - l * m.[c, j]
      z.[r] <- z.[r] - l * z.[c]
  for r in n - 1 .. -1 .. 0 do
    z.[r] <- (z.[r] - Seq.sum (seq { for j in r + 1 .. n - 1 -> m.[r, j] * z.[j] })) / m.[r, r]
  z

let private ros2 (f: float[] -> float[]) h (y: float[]) =
  let g = 1.0 + 1.0 / sqrt 2.0
  let n, fy = y.Length, f y
  let m = Array2D.zeroCreate n n
  for j in 0 .. n - 1 do
    let d = 1e-7 * max 1.0 (abs y.[j])
    let fj = f (Array.mapi (fun i v -> if i = j then v + d else v) y)
    for i in 0 .. n - 1 do m.[i, j] <- (if i = j then 1.0 else 0.0) - g * h * (fj.[i] - fy.[i]) / d
  let k1 = solve m fy
  let k2 = solve m (axpy (f (axpy y [ h, k1 ])) [ -2.0, k1 ])
  axpy y [ 1.5 * h, k1; 0.5 * h, k2 ], axpy (Array.zeroCreate n) [ 0.5 * h, k1; 0.5 * h, k2 ]

/// Integrates dx/dt = f x from x0 at time 0 and calls out with each time and the state there.
let solve_ode (stiff: bool) (f: float[] -> float[]) (x0: float[]) (times: float list) (out: float -> float[] -> unit) =
  if stiff then drive 2.0 (ros2 f) x0 times out else drive 5.0 (dopri f) x0 times out
