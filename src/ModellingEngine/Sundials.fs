namespace Microsoft.Research.ModellingEngine

open System
open System.Runtime.InteropServices

/// CVODE from SUNDIALS (Debian's libsundials-cvode6), called by P/Invoke.
module internal Sundials =
  [<Literal>]
  let private lib = "libsundials_cvode.so.6"

  type Rhs = delegate of float * nativeint * nativeint * nativeint -> int

  [<DllImport(lib)>] extern int SUNContext_Create(nativeint comm, nativeint& ctx)
  [<DllImport(lib)>] extern int SUNContext_Free(nativeint& ctx)
  [<DllImport(lib)>] extern nativeint N_VNew_Serial(int64 length, nativeint ctx)
  [<DllImport(lib)>] extern nativeint N_VGetArrayPointer(nativeint v)
  [<DllImport(lib)>] extern void N_VDestroy(nativeint v)
  [<DllImport(lib)>] extern nativeint CVodeCreate(int lmm, nativeint ctx)
  [<DllImport(lib)>] extern int CVodeInit(nativeint mem, Rhs f, float t0, nativeint y0)
  [<DllImport(lib)>] extern int CVodeSStolerances(nativeint mem, float reltol, float abstol)
  [<DllImport(lib)>] extern int CVodeSetMaxNumSteps(nativeint mem, int64 steps)
  [<DllImport(lib)>] extern nativeint SUNDenseMatrix(int64 rows, int64 columns, nativeint ctx)
  [<DllImport(lib)>] extern void SUNMatDestroy(nativeint a)
  [<DllImport(lib)>] extern nativeint SUNLinSol_Dense(nativeint y, nativeint a, nativeint ctx)
  [<DllImport(lib)>] extern int SUNLinSolFree(nativeint ls)
  [<DllImport(lib)>] extern int CVodeSetLinearSolver(nativeint mem, nativeint ls, nativeint a)
  [<DllImport(lib)>] extern nativeint SUNNonlinSol_FixedPoint(nativeint y, int m, nativeint ctx)
  [<DllImport(lib)>] extern int SUNNonlinSolFree(nativeint nls)
  [<DllImport(lib)>] extern int CVodeSetNonlinearSolver(nativeint mem, nativeint nls)
  [<DllImport(lib)>] extern int CVode(nativeint mem, float tout, nativeint yout, float& tret, int itask)
  [<DllImport(lib)>] extern void CVodeFree(nativeint& mem)

  let private check flag = if flag < 0 then failwithf "CVODE failed with flag %d" flag

  /// Integrates dx/dt = f x from x0 at time 0; non-stiff: Adams with fixed-point iteration,
  /// stiff: BDF with Newton iteration and the dense linear solver.
  let solve_ode stiff (f: float[] -> float[]) (x0: float[]) (times: float list) (out: float -> float[] -> unit) =
    let n = x0.Length
    let read v = let x: float[] = Array.zeroCreate n in Marshal.Copy (N_VGetArrayPointer v, x, 0, n); x
    let rhs = Rhs (fun _ y ydot _ -> Marshal.Copy (f (read y), 0, N_VGetArrayPointer ydot, n); 0)
    let mutable ctx = 0n
    check (SUNContext_Create (0n, &ctx))
    let y = N_VNew_Serial (int64 n, ctx)
    Marshal.Copy (x0, 0, N_VGetArrayPointer y, n)
    let mutable mem = CVodeCreate ((if stiff then 2 else 1), ctx)
    let a = if stiff then SUNDenseMatrix (int64 n, int64 n, ctx) else 0n
    let ls = if stiff then SUNLinSol_Dense (y, a, ctx) else 0n
    let nls = if stiff then 0n else SUNNonlinSol_FixedPoint (y, 0, ctx)
    try
      check (CVodeInit (mem, rhs, 0.0, y))
      check (CVodeSStolerances (mem, 1e-6, 1e-8))
      check (CVodeSetMaxNumSteps (mem, 1000000L))
      check (if stiff then CVodeSetLinearSolver (mem, ls, a) else CVodeSetNonlinearSolver (mem, nls))
      for tout in times do
        let mutable t = 0.0
        if tout > 0.0 then check (CVode (mem, tout, y, &t, 1))
        out tout (read y)
    finally
      CVodeFree &mem
      if stiff then SUNLinSolFree ls |> ignore; SUNMatDestroy a else SUNNonlinSolFree nls |> ignore
      N_VDestroy y
      SUNContext_Free &ctx |> ignore
      GC.KeepAlive rhs

  /// Integrates with the solver that a deterministic_sim names.
  let integrate (d: SettingsConstants.deterministic_sim) =
    match d.det_alg with
    | SettingsConstants.Oslo -> Oslo.Ode.solve_ode d.stiff
    | SettingsConstants.Sundials -> solve_ode d.stiff
