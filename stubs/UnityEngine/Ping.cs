// A stand-in for the Unity engine: an ICMP echo to the address; isDone and time once the reply is back.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class Ping
    {
        CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        volatile int roundTrip = -1;

        public Ping(string address)
        {
            Task.Run(() => Send(address));
        }

        public bool isDone { get { return done; } }
        // Round trip in milliseconds, -1 until a reply
        public int time { get { return roundTrip; } }

        async Task Send(string address)
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = await ping.SendPingAsync(IPAddress.Parse(address), TimeSpan.FromSeconds(5), null, null, cancel.Token);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        roundTrip = (int)reply.RoundtripTime;
                        done = true;
                    }
                }
            }
            catch (Exception)
            {
                // no reply: stays not done
            }
        }

        public void DestroyPing()
        {
            cancel.Cancel();
        }
    }
}
