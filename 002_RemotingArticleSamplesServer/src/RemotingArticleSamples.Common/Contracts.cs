namespace RemotingArticleSamples.Common
{
	// What the chat server offers to its clients.
	public interface IServer
	{
		void AddClient(IClient client);
		void SendMessage(IClient sender, string message);
	}

	// What a chat client offers to the server, which calls it for every message sent.
	public interface IClient
	{
		void MessageReceived(IClient sender, string message);
	}
}
