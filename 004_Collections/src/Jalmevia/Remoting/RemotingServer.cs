using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Jalmevia.Remoting {
	/// <summary>
	/// How the two ends of a connection agree the key of their cryptography.
	/// </summary>
	public enum CryptographyMode {
		/// <summary>
		/// A Diffie-Hellman key agreement, then every message is encrypted with one of the accepted algorithms.
		/// </summary>
		DiffieHellmanBased
	}

	/// <summary>
	/// Serves registered interfaces over TCP. A client asks for a registered interface and calls its methods
	/// on an implementation the server creates.
	/// </summary>
	public sealed class RemotingServer : IDisposable {
		private readonly List<Type> fAcceptedCryptographies = new List<Type>();
		private readonly Dictionary<string, Type> fImplementations = new Dictionary<string, Type>();
		private readonly List<RemotingConnection> fConnections = new List<RemotingConnection>();
		private TcpListener fListener;
		private volatile bool fIsDisposed;

		public CryptographyMode CryptographyMode { get; set; } = CryptographyMode.DiffieHellmanBased;

		/// <summary>
		/// Accepts T as the algorithm that encrypts a connection's messages; the client chooses one of them.
		/// </summary>
		public void RegisterAcceptedCryptography<T>() where T : SymmetricAlgorithm, new() {
			fAcceptedCryptographies.Add(typeof(T));
		}

		/// <summary>
		/// A client that asks for interfaceType gets a new implementationType.
		/// </summary>
		public void Register(Type interfaceType, Type implementationType) {
			fImplementations.Add(interfaceType.FullName, implementationType);
		}

		/// <summary>
		/// Accepts clients on the port until the server is disposed, then throws ObjectDisposedException.
		/// </summary>
		public void Run(int port) {
			lock (fConnections) {
				if (fIsDisposed) throw new ObjectDisposedException(GetType().FullName);
				fListener = new TcpListener(IPAddress.Any, port);
				fListener.Start();
			}

			try {
				while (true) {
					var tcpClient = fListener.AcceptTcpClient();
					new Thread(() => p_Serve(tcpClient)) { IsBackground = true, Name = "Remoting connection" }.Start();
				}
			} catch (Exception) when (fIsDisposed) {
				throw new ObjectDisposedException(GetType().FullName);
			}
		}

		private void p_Serve(TcpClient tcpClient) {
			var connection = new RemotingConnection(tcpClient, interfaceName => Activator.CreateInstance(fImplementations[interfaceName]));
			lock (fConnections) {
				if (fIsDisposed) {
					connection.Dispose();
					return;
				}
				fConnections.Add(connection);
			}

			try {
				connection.AcceptHandshake(fAcceptedCryptographies);
				connection.ReadMessages();
			} catch (Exception) {
				// A client that fails the handshake is let go.
				connection.Dispose();
			}
			lock (fConnections) fConnections.Remove(connection);
		}

		public void Dispose() {
			lock (fConnections) {
				fIsDisposed = true;
				if (fListener != null) fListener.Stop();
				foreach (var connection in fConnections) connection.Dispose();
			}
		}
	}
}
