using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmevia.Remoting {
	/// <summary>
	/// One TCP connection, the same at both ends: after the handshake, every message is encrypted. Either end
	/// calls methods of the other's objects; a call that comes in while an end waits for a result is served
	/// on another thread. Strings and primitives go by value; other arguments go by reference, as proxies
	/// that call back over this connection.
	/// </summary>
	internal sealed class RemotingConnection : IDisposable {
		/// <summary>
		/// The object id that asks the server for a new implementation of a registered interface.
		/// </summary>
		internal const long ServiceObjectId = -1;

		/// <summary>
		/// The first byte of every decrypted message is one of these kinds.
		/// </summary>
		private const byte CallMessage = 1, ResultMessage = 2, ErrorMessage = 3;
		// Value tags beside the TypeCodes: an object of the writing end, or one of the reading end.
		private const byte WriterObject = 100, ReaderObject = 101;

		private readonly TcpClient fTcpClient;
		private readonly Stream fStream;
		private readonly BinaryReader fReader;
		private readonly Func<string, object> fCreateService;
		/// <summary>
		/// A frame is written under this lock so frames from different threads never interleave on
		/// the stream.
		/// </summary>
		private readonly object fWriteLock = new object();
		// Set by the handshake, then only used through CreateEncryptor and CreateDecryptor with explicit key and IV.
		private SymmetricAlgorithm fAlgorithm;

		// Guarded by fPendingCalls: the calls waiting for their result, and whether the connection is closed.
		private readonly Dictionary<int, TaskCompletionSource<BinaryReader>> fPendingCalls = new Dictionary<int, TaskCompletionSource<BinaryReader>>();
		/// <summary>
		/// Incremented only under the fPendingCalls lock, so each call waiting at one time has its
		/// own id.
		/// </summary>
		private int fLastCallId;
		/// <summary>
		/// Volatile because p_Send reads it under fWriteLock, not under the fPendingCalls lock.
		/// </summary>
		private volatile bool fIsDisposed;

		// Guarded by fExports: this end's objects known to the other end, and the proxies of the other end's objects.
		private readonly Dictionary<long, object> fExports = new Dictionary<long, object>();
		/// <summary>
		/// Uses reference equality, so two value-equal objects are still exported under different
		/// ids.
		/// </summary>
		private readonly Dictionary<object, long> fExportIds = new Dictionary<object, long>(ReferenceEqualityComparer.Instance);
		private readonly Dictionary<long, object> fProxies = new Dictionary<long, object>();
		/// <summary>
		/// Export ids start at 1 and only grow, so they never equal ServiceObjectId.
		/// </summary>
		private long fLastExportId;

		internal RemotingConnection(TcpClient tcpClient, Func<string, object> createService) {
			fTcpClient = tcpClient;
			fStream = tcpClient.GetStream();
			fReader = new BinaryReader(fStream);
			fCreateService = createService;
		}

		/// <summary>
		/// The server's side: sends its public key and the accepted algorithms, reads the client's key and choice.
		/// </summary>
		internal void AcceptHandshake(IList<Type> acceptedCryptographies) {
			using (var diffieHellman = ECDiffieHellman.Create()) {
				p_Write(writer => {
					// Handshake frames are not encrypted, because fAlgorithm stays null until
					// p_AgreeKey. The handshake must finish before ReadMessages or any Call.
					p_WriteBytes(writer, diffieHellman.PublicKey.ExportSubjectPublicKeyInfo());
					writer.Write(acceptedCryptographies.Count);
					foreach (var cryptography in acceptedCryptographies) writer.Write(cryptography.AssemblyQualifiedName);
				});
				var otherKey = p_ReadBytes();
				var chosen = fReader.ReadString();
				// If the client's choice is not in the offered list, First throws
				// InvalidOperationException.
				p_AgreeKey(diffieHellman, otherKey, acceptedCryptographies.First(cryptography => cryptography.AssemblyQualifiedName == chosen));
			}
		}

		/// <summary>
		/// The client's side: reads the server's key and algorithms, chooses one, sends its own key and choice.
		/// </summary>
		internal void ConnectHandshake(Type preferredCryptography) {
			using (var diffieHellman = ECDiffieHellman.Create()) {
				var otherKey = p_ReadBytes();
				var offered = new string[fReader.ReadInt32()];
				for (int i = 0; i < offered.Length; i++) offered[i] = fReader.ReadString();

				// The server's first accepted algorithm is the default when the preferred one is
				// not offered.
				var chosen = offered[0];
				if (preferredCryptography != null && offered.Contains(preferredCryptography.AssemblyQualifiedName)) chosen = preferredCryptography.AssemblyQualifiedName;
				p_Write(writer => {
					p_WriteBytes(writer, diffieHellman.PublicKey.ExportSubjectPublicKeyInfo());
					writer.Write(chosen);
				});
				// Throws if the chosen type cannot be loaded at this end.
				p_AgreeKey(diffieHellman, otherKey, Type.GetType(chosen, true));
			}
		}

		private void p_AgreeKey(ECDiffieHellman diffieHellman, byte[] otherKey, Type cryptography) {
			using (var other = ECDiffieHellman.Create()) {
				other.ImportSubjectPublicKeyInfo(otherKey, out _);
				var key = diffieHellman.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
				// The type must be a concrete SymmetricAlgorithm with a public parameterless
				// constructor.
				var algorithm = (SymmetricAlgorithm)Activator.CreateInstance(cryptography);
				// The SHA-256 derivation gives 32 bytes, and both ends derive the same ones. A
				// KeySize of 128 takes the first 16 bytes, and 256 takes all 32.
				algorithm.Key = key.Take(algorithm.KeySize / 8).ToArray();
				fAlgorithm = algorithm;
			}
		}

		/// <summary>
		/// Reads messages until the connection closes, then disposes it.
		/// </summary>
		internal void ReadMessages() {
			try {
				while (true) {
					// Each frame is an IV of BlockSize / 8 bytes (16 for AES), followed by the
					// length-prefixed ciphertext.
					var iv = fReader.ReadBytes(fAlgorithm.BlockSize / 8);
					var encrypted = p_ReadBytes();
					var message = fAlgorithm.CreateDecryptor(fAlgorithm.Key, iv).TransformFinalBlock(encrypted, 0, encrypted.Length);

					var reader = new BinaryReader(new MemoryStream(message));
					var kind = reader.ReadByte();
					if (kind == CallMessage) {
						// Calls are served on the thread pool so this loop keeps reading results.
						// A served method that calls back to the other end can then get its
						// answer.
						ThreadPool.QueueUserWorkItem(p_Serve, reader, false);
						continue;
					}

					TaskCompletionSource<BinaryReader> pendingCall;
					// The entry is removed under the same lock Dispose uses, so a call is
					// completed only once. An unknown id leaves pendingCall null, and the
					// resulting exception ends the loop.
					lock (fPendingCalls) fPendingCalls.Remove(reader.ReadInt32(), out pendingCall);
					if (kind == ResultMessage) pendingCall.SetResult(reader);
					else pendingCall.SetException(new InvalidOperationException(reader.ReadString()));
				}
			} catch (Exception) {
				// Any failure, including the end of the stream or a bad decryption, closes the
				// connection and fails the waiting calls.
				Dispose();
			}
		}

		/// <summary>
		/// Calls a method of an object of the other end and returns its result.
		/// </summary>
		internal object Call(long objectId, string interfaceName, string methodName, object[] arguments, Type returnType) {
			// Continuations run asynchronously, so setting the result never runs the caller's code
			// on the reader thread.
			var pendingCall = new TaskCompletionSource<BinaryReader>(TaskCreationOptions.RunContinuationsAsynchronously);
			int callId;
			lock (fPendingCalls) {
				// Checked under the lock Dispose takes, so a call is either refused here or failed
				// by Dispose, never left waiting.
				if (fIsDisposed) throw new ObjectDisposedException(GetType().FullName);
				callId = ++fLastCallId;
				fPendingCalls.Add(callId, pendingCall);
			}

			p_Send(CallMessage, callId, writer => {
				writer.Write(objectId);
				writer.Write(interfaceName);
				writer.Write(methodName);
				// No argument count is sent, so the serving end reads one value for each parameter
				// of the method it finds. Null arguments send none.
				foreach (var argument in arguments ?? Array.Empty<object>()) p_WriteValue(writer, argument);
			});
			// Blocks until a result, an error or Dispose arrives.
			return p_ReadValue(pendingCall.Task.GetAwaiter().GetResult(), returnType);
		}

		private void p_Serve(BinaryReader reader) {
			// Read before the try so that an error reply can still name the call.
			var callId = reader.ReadInt32();
			try {
				var objectId = reader.ReadInt64();
				var interfaceName = reader.ReadString();
				var methodName = reader.ReadString();
				object result;
				if (objectId == ServiceObjectId) {
					// A service request carries no arguments, and its method name is not used.
					result = fCreateService(interfaceName);
				} else {
					object target;
					lock (fExports) target = fExports[objectId];
					// Methods are matched by name only, so an overloaded name throws
					// AmbiguousMatchException, which is sent back as an error.
					var method = target.GetType().GetInterfaces().First(type => type.FullName == interfaceName).GetMethod(methodName);
					var arguments = method.GetParameters().Select(parameter => p_ReadValue(reader, parameter.ParameterType)).ToArray();
					// DoNotWrapExceptions makes the error reply name the method's own exception
					// rather than TargetInvocationException.
					result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
				}
				p_Send(ResultMessage, callId, writer => p_WriteValue(writer, result));
			} catch (Exception exception) {
				try {
					// Only the exception's type name and message cross; the caller receives
					// InvalidOperationException.
					p_Send(ErrorMessage, callId, writer => writer.Write(exception.GetType().FullName + ": " + exception.Message));
				} catch (ObjectDisposedException) {
					// The caller has gone away.
				}
			}
		}

		private void p_WriteValue(BinaryWriter writer, object value) {
			// Strings, primitives, decimal and DateTime go by value. Any other type has
			// TypeCode.Object and goes by reference.
			var typeCode = value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
			if (typeCode != TypeCode.Object) {
				// TypeCode values stay below the tags 100 and 101, so one byte tells the kinds
				// apart.
				writer.Write((byte)typeCode);
				// An enum goes as its number, a date with its fractions of a second and its kind.
				if (value is Enum) value = Convert.ChangeType(value, typeCode);
				if (value is DateTime dateTime) value = dateTime.ToString("o", CultureInfo.InvariantCulture);
				// A null is written as its tag alone.
				if (value != null) writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
				return;
			}

			var proxy = value as RemoteProxy;
			// A proxy of this connection goes back as the other end's own id. A proxy of another
			// connection is exported as an object of this end.
			if (proxy != null && proxy.fConnection == this) {
				writer.Write(ReaderObject);
				writer.Write(proxy.fObjectId);
				return;
			}

			writer.Write(WriterObject);
			lock (fExports) {
				long id;
				// Exports are added here and never removed while the connection lives.
				if (!fExportIds.TryGetValue(value, out id)) {
					id = ++fLastExportId;
					fExportIds.Add(value, id);
					fExports.Add(id, value);
				}
				writer.Write(id);
			}
		}

		private object p_ReadValue(BinaryReader reader, Type type) {
			var tag = reader.ReadByte();
			switch (tag) {
				case (byte)TypeCode.Empty:
					return null;
				case ReaderObject:
					lock (fExports) return fExports[reader.ReadInt64()];
				case WriterObject:
					var id = reader.ReadInt64();
					lock (fExports) {
						object proxy;
						if (!fProxies.TryGetValue(id, out proxy)) {
							// One proxy is made per id, and the first expected type fixes its
							// interface. DispatchProxy.Create needs that type to be an interface.
							proxy = DispatchProxy.Create(type, typeof(RemoteProxy));
							((RemoteProxy)proxy).fConnection = this;
							((RemoteProxy)proxy).fObjectId = id;
							fProxies.Add(id, proxy);
						}
						return proxy;
					}
				case (byte)TypeCode.DateTime:
					// RoundtripKind restores the DateTimeKind that the "o" format kept.
					return DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				default:
					var value = Convert.ChangeType(reader.ReadString(), (TypeCode)tag, CultureInfo.InvariantCulture);
					// An enum parameter gets its value rebuilt from the number sent for it.
					return type.IsEnum ? Enum.ToObject(type, value) : value;
			}
		}

		private void p_Send(byte kind, int callId, Action<BinaryWriter> writeBody) {
			var message = new MemoryStream();
			var writer = new BinaryWriter(message);
			writer.Write(kind);
			writer.Write(callId);
			writeBody(writer);

			// A fresh random IV is used for every message.
			var iv = RandomNumberGenerator.GetBytes(fAlgorithm.BlockSize / 8);
			// GetBuffer can be longer than the data, so only Length bytes are encrypted.
			var encrypted = fAlgorithm.CreateEncryptor(fAlgorithm.Key, iv).TransformFinalBlock(message.GetBuffer(), 0, (int)message.Length);
			// Encryption happens outside the lock; only the disposal check and the frame write are
			// serialized.
			lock (fWriteLock) {
				if (fIsDisposed) throw new ObjectDisposedException(GetType().FullName);
				try {
					p_Write(frame => {
						frame.Write(iv);
						p_WriteBytes(frame, encrypted);
					});
				} catch (IOException) {
					// A write failure closes the connection, and the caller sees the same
					// exception as on a closed one.
					Dispose();
					throw new ObjectDisposedException(GetType().FullName);
				}
			}
		}

		private void p_Write(Action<BinaryWriter> writeFrame) {
			var frame = new MemoryStream();
			writeFrame(new BinaryWriter(frame));
			// The frame is built in memory and written in one call, so under fWriteLock it reaches
			// the stream whole.
			fStream.Write(frame.GetBuffer(), 0, (int)frame.Length);
		}

		private static void p_WriteBytes(BinaryWriter writer, byte[] bytes) {
			// The length goes first as a 4-byte little-endian int.
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		private byte[] p_ReadBytes() {
			var length = fReader.ReadInt32();
			var bytes = fReader.ReadBytes(length);
			// ReadBytes returns fewer bytes at the end of the stream, so a cut frame fails here.
			if (bytes.Length != length) throw new EndOfStreamException();
			return bytes;
		}

		/// <summary>
		/// Closes the connection; the calls waiting for a result, and every later call, fail with ObjectDisposedException.
		/// </summary>
		public void Dispose() {
			List<TaskCompletionSource<BinaryReader>> pendingCalls;
			lock (fPendingCalls) {
				// A second Dispose returns at once.
				if (fIsDisposed) return;
				fIsDisposed = true;
				pendingCalls = fPendingCalls.Values.ToList();
				fPendingCalls.Clear();
			}
			fTcpClient.Dispose();
			// The calls are failed outside the lock, after the socket is closed.
			foreach (var pendingCall in pendingCalls) pendingCall.TrySetException(new ObjectDisposedException(GetType().FullName));
		}
	}

	/// <summary>
	/// Stands for an object of the other end: its interface methods are calls over the connection.
	/// </summary>
	internal class RemoteProxy : DispatchProxy {
		internal RemotingConnection fConnection;
		internal long fObjectId;

		protected override object Invoke(MethodInfo targetMethod, object[] args) {
			// The serving end matches this name against the interfaces of its exported object.
			return fConnection.Call(fObjectId, targetMethod.DeclaringType.FullName, targetMethod.Name, args, targetMethod.ReturnType);
		}
	}
}
