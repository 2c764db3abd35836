using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace TalriVia {
  /// <summary>
  /// Answers the string requests of SIMPLE_STR_IPC_CLIENT on a named pipe, one at a time, on a
  /// background thread; each request is handed to the delegate and its result sent back.
  /// </summary>
  class SIMPLE_STR_IPC_SERVER {
    private string pipe_name;
    private SIMPLE_STR_DELEGATE callout;
    private Thread thread;
    private volatile bool closing;

    public void open(string name, SIMPLE_STR_DELEGATE callout, bool global) {
      pipe_name = name;
      this.callout = callout;
      // The first instance is made here, so a client can connect as soon as open returns.
      var pipe = new_pipe();
      thread = new Thread(() => serve(pipe));
      thread.IsBackground = true;
      thread.Start();
    }

    public void close() {
      if (thread != null) {
        closing = true;
        // A connection wakes the thread waiting for one, so it sees closing and ends.
        try {
          using (var wake = new NamedPipeClientStream(".", pipe_name, PipeDirection.InOut)) {
            wake.Connect(1000);
          }
        } catch { }
        thread.Join(2000);
        thread = null;
      }
    }

    private NamedPipeServerStream new_pipe() {
      return new NamedPipeServerStream(pipe_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    }

    private void serve(NamedPipeServerStream pipe) {
      while (true) {
        try {
          pipe.WaitForConnection();
        } catch {
          pipe.Dispose();
          return;
        }
        if (closing) {
          pipe.Dispose();
          return;
        }
        // The next instance waits before this request is answered, so no client finds the name
        // unserved.
        var next = new_pipe();
        try {
          var reader = new BinaryReader(pipe);
          var writer = new BinaryWriter(pipe);
          writer.Write(callout(reader.ReadString()) ?? string.Empty);
          writer.Flush();
        } catch (Exception ex) {
          Program.log_write("IPC server: " + ex.Message);
        }
        pipe.Dispose();
        pipe = next;
      }
    }
  }

  /// <summary>
  /// Sends a string to the SIMPLE_STR_IPC_SERVER of the same name and returns its answer.
  /// </summary>
  class SIMPLE_STR_IPC_CLIENT {
    private NamedPipeClientStream pipe;

    /// <summary>
    /// Throws when no server answers within timeout milliseconds.
    /// </summary>
    public void open(string name, uint timeout, bool global) {
      pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
      try {
        pipe.Connect((int)timeout);
      } catch {
        pipe.Dispose();
        pipe = null;
        throw;
      }
    }

    public string process_xml(string input_xml_string, uint timeout) {
      new BinaryWriter(pipe).Write(input_xml_string);
      var answer = Task.Run(() => new BinaryReader(pipe).ReadString());
      if (!answer.Wait((int)timeout)) {
        throw new TimeoutException("No answer from IPC server");
      }
      return answer.Result;
    }

    public void close() {
      if (pipe != null) {
        pipe.Dispose();
        pipe = null;
      }
    }
  }
}
