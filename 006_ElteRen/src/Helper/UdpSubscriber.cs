/*
 * Listens on a UDP endpoint in a background task, decodes each datagram as ASCII JSON into a
 * UdpPublisher.Payload and raises OnPayloadArrived with it.
 */
using ElteRen.Models;
using ElraBex.Helper;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElteRen.Helper;

public class UdpSubscriber
{
    private UdpClient UdpClient { get; }
    public event EventHandler<UdpPayloadEventArgs> OnPayloadArrived;
    private ManualResetEvent ResetEvent { get; } = new(false);

    public UdpSubscriber(IPAddress host, int port)
    {
        UdpClient = new UdpClient(new IPEndPoint(host, port));
        Task.Run(async () =>
        {
            // WaitOne(0) only polls the event, and the loop otherwise waits in ReceiveAsync.
            // Datagrams that deserialize to null raise no event.
            while (!ResetEvent.WaitOne(0))
            {
                var result = await UdpClient.ReceiveAsync();
                var payload = JsonHelper.ToObject<UdpPublisher.Payload>(Encoding.ASCII.GetString(result.Buffer, 0, result.Buffer.Length));
                if (payload != null)
                {
                    OnPayloadArrived?.Invoke(this, new UdpPayloadEventArgs(payload));
                }
            }
        });
    }
}
