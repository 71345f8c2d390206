/*
 * Text-file helpers built on the OCaml-compatible channel functions of the F# PowerPack, for
 * appending, overwriting and reading whole files and for echoing lines to the console. println
 * writes to standard output and also appends the line to a file named "log" in the working
 * directory. write_file reports failures through println, so they also land in that log. Both
 * write helpers return false rather than throwing.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Compatibility.OCaml;
using Microsoft.FSharp.Core;
using Microsoft.Research.ModellingEngine;
using FileIo;

namespace FileIo
{
  public static class Io
  {

    public static bool append_file(string file_name, string file_contents)
    {
      bool result;
      try
      {
        var channel = PervasivesModule.open_out_gen( FSharpList<PervasivesModule.open_flag>.Cons(PervasivesModule.open_flag.Open_wronly,
          FSharpList<PervasivesModule.open_flag>.Cons(PervasivesModule.open_flag.Open_append,
            FSharpList<PervasivesModule.open_flag>.Cons(PervasivesModule.open_flag.Open_nonblock, FSharpList<PervasivesModule.open_flag>.Empty))),
                                    755,
                                    file_name);
        PervasivesModule.output_string(channel, file_contents);
        PervasivesModule.flush(channel);
        PervasivesModule.close_out(channel);
        result = true;
      }
      catch (Exception)
      {
        // Nothing is reported here, so a failed log append inside println does not recurse back
        // into println.
        result = false;
      }

      return result;
    }
    public static void println(string s)
    {
      PervasivesModule.output_string(Console.Out, s);
      PervasivesModule.print_newline();
      append_file("log", s + Microsoft.Research.ModellingEngine.Lib.newline);
    }

    public static bool write_file(string file_name, string file_contents)
    {
      bool result;
      try
      {
        var channel = PervasivesModule.open_out(file_name);
        PervasivesModule.output_string(channel, file_contents);
        PervasivesModule.flush(channel);
        PervasivesModule.close_out(channel);
        result = true;
      }
      catch(Exception ex)
      {
        println(PrintexcModule.to_string(ex));
        result = false;
      }
      
      return result;
    }

    public static string read_file(string file_name)
    {
      // Opened outside the try, so a missing or unreadable file throws straight to the caller.
      var channel = PervasivesModule.open_in(file_name);
      var fileContents = "";
      try
      {
        while (true)
        {
          // input_line drops the line terminator, so each line gets "\n" back; "a" and "a\n" both
          // read as "a\n", and an empty file yields "".
          fileContents += PervasivesModule.input_line(channel) + "\n";
        }
      }
      catch(Exception e)
      {
        // The loop only ends through the end-of-file exception, which is turned into the normal
        // return here.
        if (e is System.IO.EndOfStreamException)
        {
          PervasivesModule.close_in(channel);
          return fileContents;
        }
        else
        {
          throw;
        }
      }
    }
  }

}
