/*
 * Starts a RemotingServer on a free loopback port for each test, registering the chat sample's
 * IServer and a local IEcho service. Clients connect with RijndaelManaged, TripleDES or a null
 * cryptography type. ChatClient registers itself with the server as an IClient and queues each
 * message the server calls back with, so tests can wait for it. The tests check that client
 * objects keep their identity across the connection, that sending still works after another client
 * has closed, that a null message is refused, and that enums and UTC times cross unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Jalmevia.Remoting;
using RemotingArticleSamples.Common;
using Xunit;

namespace Jalmevia.Tests.Remoting {
	public sealed class ChatServerTests : IDisposable {
		public interface IEcho {
			DayOfWeek Next(DayOfWeek day);
			DateTime Same(DateTime time);
		}

		public sealed class Echo : IEcho {
			public DayOfWeek Next(DayOfWeek day) { return day + 1; }
			public DateTime Same(DateTime time) { return time; }
		}

		private sealed class ChatClient : IClient, IDisposable {
			/// <summary>
			/// The BlockingCollection hands callback messages to Next, which waits at most ten
			/// seconds for one.
			/// </summary>
			public readonly BlockingCollection<Tuple<IClient, string>> Received = new BlockingCollection<Tuple<IClient, string>>();
			public readonly RemotingClient Connection;
			public readonly IServer Server;

			public ChatClient(int port, Type cryptography) {
				Connection = new RemotingClient("localhost", port, cryptography);
				Server = Connection.GetService<IServer>();
				// Passing this hands the server the client object itself, so the server can call
				// its MessageReceived back over the connection.
				Server.AddClient(this);
			}

			public void MessageReceived(IClient sender, string message) {
				Received.Add(Tuple.Create(sender, message));
			}

			public Tuple<IClient, string> Next() {
				Tuple<IClient, string> item;
				Assert.True(Received.TryTake(out item, TimeSpan.FromSeconds(10)), "no message came");
				return item;
			}

			public void Dispose() {
				Connection.Dispose();
			}
		}

		private readonly RemotingServer fServer = new RemotingServer();
		private readonly int fPort;
		private readonly Thread fServerThread;

		public ChatServerTests() {
			// Port 0 lets the system pick a free port. The listener is stopped at once so the
			// server can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			fPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			// The calls of Program.p_Server, on a free port.
			fServer.CryptographyMode = CryptographyMode.DiffieHellmanBased;
			fServer.RegisterAcceptedCryptography<RijndaelManaged>();
			fServer.RegisterAcceptedCryptography<TripleDESCryptoServiceProvider>();
			fServer.Register(typeof(IServer), typeof(RemotingArticleSamples.Server.Server));
			fServer.Register(typeof(IEcho), typeof(Echo));
			// Run blocks on this thread until fServer is disposed, and is then expected to end
			// with ObjectDisposedException.
			fServerThread = new Thread(() => Assert.Throws<ObjectDisposedException>(() => fServer.Run(fPort)));
			fServerThread.Start();
		}

		public void Dispose() {
			fServer.Dispose();
			// Disposing the server is what makes Run end, so Join bounds the shutdown to ten
			// seconds.
			Assert.True(fServerThread.Join(TimeSpan.FromSeconds(10)), "Run did not end");
		}

		private ChatClient Connect(Type cryptography) {
			// The server thread may not be listening yet, so a SocketException is retried every
			// 100 ms. Once attempt reaches 50 the filter is false and the exception propagates,
			// after 51 tries.
			for (int attempt = 0; ; attempt++) {
				try {
					return new ChatClient(fPort, cryptography);
				} catch (SocketException) when (attempt < 50) {
					Thread.Sleep(100);
				}
			}
		}

		[Fact]
		public void EveryAddedClientGetsTheMessageWithItsSender() {
			using (var first = Connect(typeof(RijndaelManaged)))
			using (var second = Connect(typeof(TripleDESCryptoServiceProvider))) {
				first.Server.SendMessage(first, "hello");

				var toFirst = first.Next();
				// The sender comes back as first itself, because first passed its own object.
				Assert.Same(first, toFirst.Item1);
				Assert.Equal("hello", toFirst.Item2);
				var toSecond = second.Next();
				// second sees the sender as some other object standing for first, and gets that
				// same object again on the next message.
				Assert.NotSame(second, toSecond.Item1);
				Assert.Equal("hello", toSecond.Item2);

				first.Server.SendMessage(first, "again");
				Assert.Same(toSecond.Item1, second.Next().Item1);

				// Passing that object back as the sender makes first receive its own object again.
				second.Server.SendMessage(toSecond.Item1, "as first");
				Assert.Same(first, first.Next().Item1);
			}
		}

		[Fact]
		public void AClientThatWentAwayIsDroppedAndANullMessageIsRefused() {
			using (var first = Connect(null)) {
				var gone = Connect(null);
				gone.Dispose();

				first.Server.SendMessage(first, "still here");
				Assert.Equal("still here", first.Next().Item2);

				// Only the error text is checked, for the word message, not the exception type.
				var error = Assert.ThrowsAny<Exception>(() => first.Server.SendMessage(first, null));
				Assert.Contains("message", error.Message);

				first.Server.SendMessage(first, "goes on");
				Assert.Equal("goes on", first.Next().Item2);
			}
		}

		[Fact]
		public void EnumsAndDatesCrossTheConnectionWhole() {
			using (var client = Connect(null)) {
				var echo = client.Connection.GetService<IEcho>();
				Assert.Equal(DayOfWeek.Tuesday, echo.Next(DayOfWeek.Monday));

				var time = new DateTime(2026, 12, 11, 22, 8, 36, 123, DateTimeKind.Utc);
				var back = echo.Same(time);
				Assert.Equal(time, back);
				// Kind is checked separately, since DateTime equality compares ticks and ignores
				// Kind.
				Assert.Equal(DateTimeKind.Utc, back.Kind);
			}
		}
	}
}
