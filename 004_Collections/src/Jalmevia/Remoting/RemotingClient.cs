using System;
using System.Net.Sockets;
using System.Threading;

namespace Jalmevia.Remoting {
	/// <summary>
	/// The client end of a RemotingServer connection. Objects that it passes as interface arguments are
	/// called back by the server over the same connection.
	/// </summary>
	public sealed class RemotingClient : IDisposable {
		private readonly RemotingConnection fConnection;

		/// <summary>
		/// Connects and agrees the key; preferredCryptography is chosen when the server accepts it, else the
		/// first algorithm the server offers.
		/// </summary>
		public RemotingClient(string host, int port, Type preferredCryptography = null) {
			fConnection = new RemotingConnection(new TcpClient(host, port), null);
			try {
				fConnection.ConnectHandshake(preferredCryptography);
			} catch (Exception) {
				fConnection.Dispose();
				throw;
			}
			new Thread(fConnection.ReadMessages) { IsBackground = true, Name = "Remoting connection" }.Start();
		}

		/// <summary>
		/// Gets a new implementation, on the server, of the registered interface T.
		/// </summary>
		public T GetService<T>() where T : class {
			return (T)fConnection.Call(RemotingConnection.ServiceObjectId, typeof(T).FullName, "", null, typeof(T));
		}

		public void Dispose() {
			fConnection.Dispose();
		}
	}
}
