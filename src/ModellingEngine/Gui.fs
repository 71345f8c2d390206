namespace Microsoft.Research.ModellingEngine

open FileIo

module Gui =
  type t = Program of Term.t<string, Options.t>
  type sim = Sim of Simulator.t<string, Options.t>
  type state_space = Space of StatespaceJIT.state_space<string, Options.t>

  let empty = Program (Parser.parse "" Options.default_options)
  let setWeakTypingOption (weak: bool) (Program t) = Program { t with options = { Options.weak_typing = weak } }
  let setLBSProgramText (text: string) (Program t) = Program (Parser.parse text t.options)
  let solve (_: bool ref) (Program t) = Program (Parser.solve t)
  let setSimSettings (settings: Settings.settings<string>) (Program t) = Program { t with settings = settings }
  let setSimulatorMode (mode: SettingsConstants.sim_mode) (Program t) = Program { t with settings = { t.settings with sim_mode = mode } }
  let analyse (_: bool ref) (Program t) = Space (StatespaceJIT.explore (StatespaceJIT.create t (Settings.get_param_env t.settings)))
  let initialise_simulator (Program t) outputter = Sim (Simulator.create t outputter)
