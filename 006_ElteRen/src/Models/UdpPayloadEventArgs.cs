/*
 * Carries one received UdpPublisher payload to OnPayloadArrived handlers.
 */
using ElteRen.Helper;
using System;

namespace ElteRen.Models;

public class UdpPayloadEventArgs : EventArgs
{
    public UdpPublisher.Payload Payload { get; }

    public UdpPayloadEventArgs(UdpPublisher.Payload payload)
    {
        Payload = payload;
    }
}
