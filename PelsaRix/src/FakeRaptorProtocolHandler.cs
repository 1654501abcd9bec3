using System.Linq;
using System.Collections.Generic;
using System;

using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class FakeRaptorProtocolHandler : RaptorProtocolHandler
    {
        // Remove a packet from the chamber. This should cause a failure on the client's side and initiate
        // a round of selective ACK recovery.
        public void RemovePacket(int packetIdx)
        {
            // Test helper: drops a stored packet and clears its NACK bit so that packet is
            // requested again.
            var toRemove = packetResponses.FirstOrDefault(p => p.PacketNumber == packetIdx);
            if (toRemove != null)
            {
                Console.WriteLine($"Removing packet {packetIdx}!");
                packetResponses.Remove(toRemove);
                nackBits[packetIdx] = false;
            }
            else
            {
                Console.WriteLine($"WARNING: Could not find packet index {packetIdx}");
            }
        }
    }
}
