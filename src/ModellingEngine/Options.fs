namespace FileIo

module Options =
  type t = { weak_typing: bool }
  let default_options = { weak_typing = false }
