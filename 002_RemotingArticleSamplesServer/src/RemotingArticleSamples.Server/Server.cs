using System;
using System.Collections.Generic;
using System.Linq;
using RemotingArticleSamples.Common;
using Jalmevia.Remoting;

namespace RemotingArticleSamples.Server
{
	// This is our server interface that the client will call
	internal sealed class Server : IServer
	{
		// Stores the list of clients
		private static HashSet<IClient> fClients = new HashSet<IClient>();
		
		// Client will call that to add him/her to the list
		public void AddClient(IClient client)
		{
			// The set is static, so every Server instance shares it; adding a client twice keeps
			// one entry.
			lock (fClients)
			{
				fClients.Add(client);
			}
		}
		
		// Client sends a message which will be forwarded to all other clients
		public void SendMessage(IClient sender, string message)
		{
			if (sender == null) throw new ArgumentNullException("sender");
			if (message == null) throw new ArgumentNullException("message");
			
			// Copy the list of clients in a local variable (for concurrency)
			List<IClient> clientsLocal;
			lock (fClients)
			{
				// Snapshot under the lock so remote calls run unlocked, and removals during the
				// loop don't alter the collection being enumerated. The sender is included, so it
				// also gets its own message.
				clientsLocal = fClients.ToList();
			}
			// Does a loop over all these copied clients
			foreach (var client in clientsLocal)
				try
				{
					// Sends a message to this client
					client.MessageReceived(sender, message);
				}
				catch (ObjectDisposedException)
				{
					// This error occurs when the client closed his side of the connection
					
					// But we should keep the server running, without exceptions, we should just remove the client.
					lock (fClients)
					{
						// Remove the client that no longer exists.
						fClients.Remove(client);
					}
				}
		}
	}
}
