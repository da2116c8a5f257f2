/*
 * Serializes objects to JSON and sends each one as a UDP datagram to two endpoints on the same
 * host.
 */
using System.Net.Sockets;
using System.Text;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
namespace ElteRen.Helper;

public class UdpPublisher
{
	private UdpClient UdpClient { get; } = new();
	private UdpClient ClpsUdpClient { get; } = new();

	public UdpPublisher(string host, int port)
	{
		UdpClient.Connect(host, port);
		// The second client always targets port 59195, whatever port was given.
		ClpsUdpClient.Connect(host, 59195);
	}

	public void Send(object data)
	{
		// Data is serialized, then wrapped with its runtime type and serialized again, so the
		// receiver gets a JSON string nested inside JSON.
		var payload = JsonHelper.Stringify(new Payload(data.GetType(), JsonHelper.Stringify(data)));
		LogHelper.Logger.LogInformation("Sending UDP data: {json}", payload);
		var sendBytes = Encoding.ASCII.GetBytes(payload);
		UdpClient.Send(sendBytes, sendBytes.Length);
		ClpsUdpClient.Send(sendBytes, sendBytes.Length);
	}

	public class Payload
	{
		public Type Type { get; set; }
		public string Data { get; set; }
		public Payload(Type type, string data)
		{
			Type = type;
			Data = data;
		}
	}
}
