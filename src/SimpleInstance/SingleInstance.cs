/*
 * Allows one running instance per user through a named pipe called "<unique>-<user name>". A
 * launch first tries to connect as a pipe client for 500 ms. If that succeeds, it writes its
 * command-line arguments one per line and returns false, and the caller is expected to exit. If
 * connecting or writing throws, the launch becomes the first instance: it stores the handler and
 * starts a background listener. For each client, the listener reads every line, passes the lines
 * to the handler, and then opens a new pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace SimpleInstance
{
    /// <summary>
    /// Keeps one instance per user: the first one listens on a named pipe named after the unique
    /// string, a later one hands its command line over that pipe and ends.
    /// </summary>
    public static class SingleInstance
    {
        /// <summary>
        /// Shared between the listener thread and SetHandler. While it is null, arguments that
        /// arrive are read and dropped.
        /// </summary>
        private static ISingleInstanceHandler handler = null;

        public static bool InitializeAsFirstInstance(string unique, ISingleInstanceHandler _handler)
        {
            string pipeName = unique + "-" + Environment.UserName;
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(500);
                    using (StreamWriter writer = new StreamWriter(client))
                    {
                        string[] args = Environment.GetCommandLineArgs();
                        // Index 0 is the program path, so only the real arguments are sent.
                        for (int i = 1; i < args.Length; i++)
                            writer.WriteLine(args[i]);
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Nobody listens: this is the first instance.
            }

            handler = _handler;
            Thread listener = new Thread(() => listen(pipeName));
            listener.IsBackground = true;
            listener.Start();
            return true;
        }

        public static void SetHandler(ISingleInstanceHandler _handler)
        {
            handler = _handler;
        }

        private static void listen(string pipeName)
        {
            while (true)
            {
                try
                {
                    // Only one server instance exists at a time. A new one is created for the next
                    // client after the current client disconnects.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        List<string> args = new List<string>();
                        using (StreamReader reader = new StreamReader(server))
                        {
                            string line;
                            // Reading ends when the client closes its writer, which marks the end
                            // of its arguments.
                            while ((line = reader.ReadLine()) != null)
                                args.Add(line);
                        }
                        if (handler != null)
                            handler.SignalExternalCommandLineArgs(args);
                    }
                }
                catch (Exception)
                {
                    // The pause keeps a failure that repeats, such as a name already in use, from
                    // turning into a busy loop.
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
