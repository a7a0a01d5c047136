/*
 * Sends each command given after the IP and port as an action over one HttpSocket connection,
 * prints the status and body of each response, and waits up to five seconds for the answers. Main
 * checks the argument count, parses the port and hands everything to Run. Run counts the answers
 * down on a CountdownEvent that the response handler signals.
 */
namespace HttpSocketLibrary.Example
{
    using System;
    using System.Threading;

    public class Program
    {
        #region Public Methods

        public static void Main(string[] args)
        {
            // The program needs an IP, a port and at least one command; with fewer it prints the
            // usage and returns, and the exit code stays 0.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example.exe <ip> <port> <command> [<command> ...]");
                return;
            }

            try
            {
                // Only ArgumentException is caught and turned into a message and exit code 1. The
                // tests expect HttpSocket's constructor to throw ArgumentException for a bad IP,
                // and ArgumentOutOfRangeException, a subclass, for a bad port.
                Run(args[0], int.Parse(args[1]), args);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine(ex.Message);
                Environment.ExitCode = 1;
            }
        }

        #endregion Public Methods

        #region Private Methods

        private static void Run(string ip, int port, string[] args)
        {
            var pending = new CountdownEvent(args.Length - 2);

            using (IHttpSocket socket = new HttpSocket(ip, port, Guid.NewGuid().ToString()))
            {
                socket.MobileName = "Example";
                socket.MobileVersion = "1.0";
                // The handler is attached before Connect and SendAction, so it is already in place
                // for answers that arrive as soon as the connection opens.
                socket.OnHttpResponse += response =>
                {
                    Console.WriteLine(
                        "{0} {1}: {2}",
                        response.Header.HttpStatus,
                        response.Header.HttpStatusName,
                        response.Body);
                    pending.Signal();
                };

                socket.Connect();
                for (var i = 2; i < args.Length; i++)
                {
                    socket.SendAction(args[i]);
                }

                // Wait returns false if counts remain after five seconds, and CurrentCount is then
                // the number of commands still unanswered.
                if (!pending.Wait(TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine("No answer to {0} of the commands.", pending.CurrentCount);
                }
            }
        }

        #endregion Private Methods
    }
}
