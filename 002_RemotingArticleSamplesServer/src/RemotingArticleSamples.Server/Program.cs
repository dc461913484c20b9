using System;
using System.Security.Cryptography;
using Jalmevia.Remoting;
using RemotingArticleSamples.Common;

namespace RemotingArticleSamples.Server
{
	// Example of RemotingServer
	
	internal class Program
	{
		private static void Main(string[] args)
		{
			// Creates the server
			
			// Creates a new server.
			using (var server = new RemotingServer())
			{
				// Configures it to run in another thread and listen until we want to stop it.
				
				// Create a new thread
				var serverThread = new System.Threading.Thread(p_Server);
				// The thread is not a background thread, so the process only exits once Run
				// returns or throws.
				serverThread.Name = "Listener server thread";
				// And start it, sending our server object because it's our way to close it
				serverThread.Start(server);
				
				// Waits for the user to press enter to exit
				Console.WriteLine("Press ENTER to close the program.");
				// After ENTER, leaving the using block disposes the server, which is how the
				// listener thread's Run is ended.
				Console.ReadLine();
			}
		}
		
		/// <summary>
		/// Takes object because Thread.Start passes its argument untyped; it must be the
		/// RemotingServer.
		/// </summary>
		private static void p_Server(object serverObject)
		{
			try
			{
				var server = (RemotingServer)serverObject;
				
				// CryptographyMode (below) should be configured before we register
				// the accepted cryptographies (even if it's default).
				server.CryptographyMode = CryptographyMode.DiffieHellmanBased;
				
				// Indicates we accept Rijndael Manager for connnection
				server.RegisterAcceptedCryptography<RijndaelManaged>();
				// Indicates we accept TripleDES Service Provider for connnection
				server.RegisterAcceptedCryptography<TripleDESCryptoServiceProvider>();
				
				// Indicates the server support IServer to be called.
				server.Register(typeof(Common.IServer), typeof(Server));
				
				// Run while the server receives
				server.Run(658);
			}
			catch (ObjectDisposedException)
			{
				// This occurs when the server is closing (server disposing).
				// It's ok
			}
		}
	}
}
